// Warehouse tests: each job through the client's own dialogs against the stand-in host, then the
// host's balance rules through its commands.
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Engineering.Employee;
using Xunit;

/// <summary>
/// Each test runs against one shared host. Warehouses and specs are made unique so that records
/// from other tests never match a lookup.
/// </summary>
public class WarehouseTests : IClassFixture<Host> {
 readonly Host host;
 readonly Api api;
 readonly string project;
 /// <summary>
 /// xUnit builds a new instance per test, so each test signs in afresh and resolves the current
 /// project from /api/projects.
 /// </summary>
 public WarehouseTests(Host host){this.host=host;api=host.SignIn("zhang","Employee-Pass-1");project=Api.Str(Api.Obj(Get("/api/projects"))["project"],"id");}

 /// <summary>
 /// A host call waited for off the test thread: once a client ran there, its awaits would come back to it.
 /// </summary>
 object Get(string path){return Host.Call(api,path);}
 object Send(string action,object payload){return Host.Send(api,project,action,payload);}
 /// <summary>
 /// Returns the id from the command's response.
 /// </summary>
 string Create(string action,object payload){return Api.Str(Send(action,payload),"id");}
 /// <summary>
 /// Asserts the command throws ApiFailure and returns it so the test can check its message.
 /// </summary>
 ApiFailure Refused(string action,object payload){return Assert.Throws<ApiFailure>(()=>Send(action,payload));}
 /// <summary>
 /// Re-reads the whole project on every call, so results reflect the latest command.
 /// </summary>
 object Record(string collection,string id){return Api.Arr(Api.Obj(Api.Obj(Get("/api/projects/"+project))["data"])[collection]).First(r=>Api.Str(r,"id")==id);}
 /// <summary>
 /// Balances are held as thousandths; for example, a stored 5750 becomes 5.75.
 /// </summary>
 decimal Balance(string material){return Convert.ToDecimal(Api.Obj(Record("materials",material))["balance"])/1000m;}
 /// <summary>
 /// Uses the first eight hex digits of a new GUID, with no hyphens in format N.
 /// </summary>
 static string Unique(string prefix){return prefix+Guid.NewGuid().ToString("N").Substring(0,8);}
 string Warehouse(){return Create("stock.warehouse.create",new{name=Unique("库房")});}
 /// <summary>
 /// Every material is named the same, so the unique spec is what identifies it.
 /// </summary>
 string Material(string warehouse){return Create("material.create",new{name="水泥",spec=Unique("P.O"),unit="吨",warehouse});}
 /// <summary>
 /// Sends one line, dated today; returnOf is set only for a return against an issue.
 /// </summary>
 string Stock(string type,string warehouse,string material,string quantity,string returnOf=null){return Create("stock.create",new{type,warehouse,date=DateTime.Today.ToString("yyyy-MM-dd"),handler="王库管",confirmer="赵材料员",items=new[]{new{material,quantity}},returnOf});}
 /// <summary>
 /// Clicks once the answering handler has returned, so a window the click opens can be answered too.
 /// </summary>
 static void Press(Form form,string button){form.BeginInvoke((Action)(()=>Client.Click(form,button)));}
 /// <summary>
 /// Answers the stock entry dialog: the two names, the quantity of its first line (a material is
 /// added when it has none), then the confirmation before sending.
 /// </summary>
 static void Entry(Client client,string material,string quantity){
  // Row count below two means the grid holds only its new-row line, so one line for the material
  // is added. The quantity always goes into the first row's second cell.
  client.When("四类登记",f=>{Client.Type(f,0,"王库管");Client.Type(f,1,"赵材料员");var grid=Client.All<DataGridView>(f).First();if(grid.Rows.Count<2)grid.Rows.Add(material,"","");grid.Rows[0].Cells[1].Value=quantity;Press(f,"核对并确认登记");});
  client.When("提交前核对",f=>Client.Click(f,"OK"));
 }
 /// <summary>
 /// Opens the warehouse settings and, on the named warehouse's row, presses the button.
 /// </summary>
 static void Settings(Client client,string warehouse,string button){
  // Clearing the selection first leaves only the named warehouse's row selected when the button
  // acts.
  client.When("库房设置与导出范围",f=>{var grid=Client.All<DataGridView>(f).First();grid.ClearSelection();grid.Rows.Cast<DataGridViewRow>().First(r=>Api.Str(r.Tag,"name")==warehouse).Selected=true;Press(f,button);});
  client.Call("ModuleWarehouseSettings");
 }

 [Fact] public void WarehouseIsAddedRenamedAndDisabled(){
  string name=Unique("一号库"),renamed=Unique("钢材库");
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   client.When("新增库房",f=>{Client.Type(f,0,name);Client.Click(f,"确认创建库房");});
   client.Call("AddWarehouse");
   client.When("库房改名",f=>{Client.Type(f,0,renamed);Client.Type(f,1,"改存钢材");Client.Click(f,"确认修改库房名称");});
   Settings(client,name,"调整名称");
   client.When("停用库房",f=>{Client.Type(f,0,"暂不使用");Client.Click(f,"确认停用库房");});
   Settings(client,renamed,"停用 / 重新启用");
   // The renamed warehouse is inactive and the old name is gone, so the rename replaced the name
   // in place.
   var warehouse=client.Call("Records","warehouses") as object[];
   Assert.False(Convert.ToBoolean(Api.Obj(warehouse.Single(w=>Api.Str(w,"name")==renamed))["active"]));
   Assert.DoesNotContain(warehouse,w=>Api.Str(w,"name")==name);
  }
 }

 [Fact] public void MaterialIsFiledWithAZeroBalance(){
  var warehouse=Warehouse();var spec=Unique("HRB400 ");
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   // The warehouse is chosen by the id in each item's data, not by its position in the list.
   client.When("建立物资档案",f=>{Client.Type(f,0,"钢筋");Client.Type(f,1,spec);Client.Type(f,2,"吨");var box=Client.All<ComboBox>(f).First();box.SelectedItem=box.Items.Cast<Row>().First(r=>Api.Str(r.Data,"id")==warehouse);Client.Click(f,"确认建立物资档案");});
   client.Call("CreateModuleMaterial");
  }
  var material=Api.Arr(Api.Obj(Api.Obj(Get("/api/projects/"+project))["data"])["materials"]).Single(m=>Api.Str(m,"spec")==spec);
  Assert.Equal(warehouse,Api.Str(material,"warehouse"));
  Assert.Equal(0m,Convert.ToDecimal(Api.Obj(material)["balance"]));
 }

 [Fact] public void ReceiptAndIssueMoveTheBalanceTheViewShows(){
  var warehouse=Warehouse();var material=Material(warehouse);
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   Entry(client,material,"10");
   // The receipt is registered from the material record; the issue below starts the same way.
   client.Call("RegisterStock","in",null,client.Call("FindModuleRecord","materials",material));
   Entry(client,material,"4.25");
   client.Call("RegisterStock","out",null,client.Call("FindModuleRecord","materials",material));
   client.Get<System.Collections.Generic.Dictionary<string,Button>>("navButtons")["物资仓库"].PerformClick();
   var row=Client.All<DataGridView>(client.Form).First().Rows.Cast<DataGridViewRow>().Single(r=>Api.Str(r.Tag,"id")==material);
   // 10 received less 4.25 issued is 5.75, shown in the view's fifth column and matched by the
   // host's balance.
   Assert.Equal("5.75",Convert.ToString(row.Cells[4].Value));
  }
  Assert.Equal(5.75m,Balance(material));
 }

 [Fact] public void ReturnAgainstAnIssueGivesStockBack(){
  var warehouse=Warehouse();var material=Material(warehouse);Stock("in",warehouse,material,"10");var issue=Stock("out",warehouse,material,"4");
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   Entry(client,material,"1.5");
   // Registered from the issue document rather than a material. The host links the return to the
   // issue and records its number.
   client.Call("RegisterStock","return",client.Call("FindModuleRecord","stockDocuments",issue),null);
  }
  var returned=Api.Arr(Api.Obj(Api.Obj(Get("/api/projects/"+project))["data"])["stockDocuments"]).Single(d=>Api.Str(d,"returnOf")==issue);
  Assert.Equal(Api.Str(Record("stockDocuments",issue),"number"),Api.Str(returned,"returnOfNumber"));
  // 10 in, 4 out and 1.5 returned leave 7.5.
  Assert.Equal(7.5m,Balance(material));
 }

 [Fact] public void ReversalUndoesTheWholeDocument(){
  var warehouse=Warehouse();var material=Material(warehouse);var receipt=Stock("in",warehouse,material,"8");
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   client.When("整单冲销",f=>{Client.Type(f,0,"数量登记错误");Client.Click(f,"确认整单冲销");});
   client.Call("ReverseStockRecord",client.Call("FindModuleRecord","stockDocuments",receipt));
  }
  var reversal=Api.Str(Record("stockDocuments",receipt),"reversedBy");
  Assert.Equal(receipt,Api.Str(Record("stockDocuments",reversal),"reversalOf"));
  // Reversing the only receipt of 8 brings the balance back to zero, and the two documents point
  // at each other.
  Assert.Equal(0m,Balance(material));
 }

 [Fact] public void StockCsvFollowsTheViewsFilters(){
  var warehouse=Warehouse();var material=Material(warehouse);Stock("in",warehouse,material,"10");Stock("out",warehouse,material,"3");var wrong=Stock("out",warehouse,material,"2");Create("stock.reverse",new{id=wrong,note="重复登记"});
  // Fetches the CSV off the test thread, as Get does, and splits it into CRLF-separated lines
  // without empty ones.
  Func<string,string[]> csv=query=>Encoding.UTF8.GetString(Task.Run(()=>api.Bytes("/api/projects/"+project+"/export?format=csv&"+query)).Result).Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries);
  var lines=csv("kind=stock&type=out&warehouse="+warehouse+"&q=&handler=&from=&to=");
  // The two issues and the reversal of the wrong issue are listed as outgoing lines of this
  // warehouse.
  Assert.Equal(3,lines.Count(l=>l.Contains(",出库,库房")));
  Assert.Contains(lines,l=>l.EndsWith(",冲销单,冲销 "+Api.Str(Record("stockDocuments",wrong),"number")));
  var spec=Api.Str(Record("materials",material),"spec");
  // The last line is the total: 3 plus 2 issued, less the reversed 2, gives 3.
  Assert.Equal("出库,水泥,"+spec+",吨,3",lines.Last());
  Assert.Equal("出库,水泥,"+spec+",吨,5",csv("kind=stock&type=out&warehouse="+warehouse+"&q=&handler=%E7%8E%8B%E5%BA%93%E7%AE%A1&from=&to=").Last());
  // Current stock is 10 received less the 3 still issued, since the 2 were reversed.
  Assert.Equal("当前库存,水泥,"+spec+",吨,7",csv("kind=material&type=all&warehouse="+warehouse+"&q=&handler=&from=&to=").Last());
 }

 [Fact] public void ReturnBeyondTheReturnableAmountIsRefused(){
  var warehouse=Warehouse();var material=Material(warehouse);Stock("in",warehouse,material,"10");var issue=Stock("out",warehouse,material,"4");var first=Stock("return",warehouse,material,"3",issue);
  // After returning 3 of the issued 4, only 1 is returnable, so 1.001 is refused.
  Assert.Contains("剩余可退 1",Refused("stock.create",new{type="return",warehouse,returnOf=issue,date=DateTime.Today.ToString("yyyy-MM-dd"),handler="王",confirmer="赵",items=new[]{new{material,quantity="1.001"}}}).Message);
  Create("stock.reverse",new{id=first,note="退料登记错误"});
  // Reversing the first return frees the full 4 again, and 10 less 4 plus 4 leaves 10.
  Stock("return",warehouse,material,"4",issue);
  Assert.Equal(10m,Balance(material));
 }

 [Fact] public void WarehouseWithStockCannotBeDisabled(){
  var warehouse=Warehouse();var material=Material(warehouse);Stock("in",warehouse,material,"2");
  // Disabling is refused while the balance is 2, then allowed once the issue brings it to zero.
  Assert.Contains("仍有库存",Refused("stock.warehouse.active",new{id=warehouse,active=false,note="停用"}).Message);
  Stock("out",warehouse,material,"2");
  Send("stock.warehouse.active",new{id=warehouse,active=false,note="停用"});
  // A disabled warehouse takes no new material.
  Assert.Contains("已停用",Refused("material.create",new{name="砂",spec="",unit="方",warehouse}).Message);
 }

 [Fact] public void DocumentIsReversedOnlyOnce(){
  var warehouse=Warehouse();var material=Material(warehouse);Stock("in",warehouse,material,"5");var issue=Stock("out",warehouse,material,"5");
  Create("stock.reverse",new{id=issue,note="冲销"});
  Assert.Contains("已冲销",Refused("stock.reverse",new{id=issue,note="再冲销"}).Message);
  // A reversal document cannot be reversed itself, and after the refusals the balance remains the
  // 5 restored by the one reversal.
  Assert.Contains("冲销单不能",Refused("stock.reverse",new{id=Api.Str(Record("stockDocuments",issue),"reversedBy"),note="冲销冲销单"}).Message);
  Assert.Equal(5m,Balance(material));
 }
 [Fact] public void NoDocumentTakesABalanceBelowZero(){
  var warehouse=Warehouse();var material=Material(warehouse);var receipt=Stock("in",warehouse,material,"2");
  // A labor document takes stock out like an issue, so 2.001 against a balance of 2 is refused.
  Assert.Contains("库存不足",Refused("stock.create",new{type="labor",warehouse,date=DateTime.Today.ToString("yyyy-MM-dd"),handler="王",confirmer="赵",items=new[]{new{material,quantity="2.001"}}}).Message);
  Stock("labor",warehouse,material,"1");
  // After 1 is taken, reversing the receipt of 2 would leave -1, so it is refused and the balance
  // stays 1.
  Assert.Contains("冲销后库存为负",Refused("stock.reverse",new{id=receipt,note="入库冲销"}).Message);
  Assert.Equal(1m,Balance(material));
 }
}
