using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Engineering.Employee;
using Xunit;

/// <summary>
/// Finance receipts of a stock document: the warehouse submits it, finance receives and checks it.
/// The stock document is written into the host's state while the host is stopped.
/// </summary>
public class ReceiptTests : IClassFixture<Host> {
 readonly Host host;
 public ReceiptTests(Host host){this.host=host;}

 /// <summary>
 /// Stops the host, adds an entry document of the first project to its state file and starts it again.
 /// </summary>
 string StockDocument(string number){
  var id=Guid.NewGuid().ToString("N");
  host.Restart(state=>{
   var documents=Api.Obj(Api.Obj(Api.Arr(state["projects"])[0])["data"]);
   documents["stockDocuments"]=Api.Arr(documents["stockDocuments"]).Concat(new object[]{new Dictionary<string,object>{{"id",id},{"number",number},{"type","in"},{"date","2026-12-14"},{"status","posted"},
    {"items",new object[]{new Dictionary<string,object>{{"name","钢筋"},{"spec","HRB400 12mm"},{"quantity",2500},{"unit","t"}}}},{"files",new object[0]},{"history",new object[0]}}}).ToArray();
  });
  return id;
 }

 /// <summary>Chooses the first row of the form's combo box whose data names the document.</summary>
 static void Pick(Form form,string document){var box=Client.All<ComboBox>(form).First();box.SelectedItem=box.Items.Cast<Row>().First(r=>Api.Str(r.Data,"id")==document||Api.Str(r.Data,"source")==document);}

 [Fact] public void FinanceReceivesAndChecksTheSubmittedVersion(){
  var document=StockDocument("RK-2026-001");
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   client.When("选择提交财务的库存单据",f=>{Pick(f,document);Client.Click(f,"确定");});client.When("提交财务接收",f=>{Client.Type(f,0,"本月钢筋进场");Client.Click(f,"确认提交财务接收");});
   client.Call("SubmitReceiptFulfillmentAsync");
  }
  using(var client=new Client(host).SignIn("li","Employee-Pass-2")){
   client.When("库存单据接收与核对",f=>{Pick(f,document);Client.Choose(f,1,1);Client.Click(f,"确定");});client.When("接收当前库存来源版本",f=>Client.Click(f,"确认接收当前来源"));
   client.Call("FinanceReceiptActionAsync");
   client.When("库存单据接收与核对",f=>{Pick(f,document);Client.Choose(f,1,2);Client.Click(f,"确定");});client.When("库存单据核对",f=>{Client.Type(f,0,"数量相符");Client.Click(f,"确认核对通过");});
   client.Call("FinanceReceiptActionAsync");
   var receipt=Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])["financeReceipts"]).Single(r=>Api.Str(r,"source")==document);
   Assert.Equal("checked",Api.Str(receipt,"status"));Assert.Equal("RK-2026-001",Api.Str(Api.Obj(Api.Arr(Api.Obj(receipt)["versions"]).Single())["source"],"number"));
  }
 }

 /// <summary>
 /// Submitting an unchanged document again adds no version; once its source changes, the next
 /// submission adds version 2 and a received receipt becomes source-changed, to be received again.
 /// </summary>
 [Fact] public void AChangedSourceAddsAVersionAndNeedsReceivingAgain(){
  var document=StockDocument("RK-2026-002");
  Api zhang=host.SignIn("zhang","Employee-Pass-1"),li=host.SignIn("li","Employee-Pass-2");var pid=TaskTests.ProjectId(zhang);
  TaskTests.Send(zhang,"receipt.submit",new{source=document,note="首次提交"});TaskTests.Send(zhang,"receipt.submit_finance",new{document,note="重复提交"});
  TaskTests.Send(li,"receipt.receive",new{document});
  var revision=Convert.ToString(Api.Obj(TaskTests.Detail(zhang))["revision"]);
  System.Threading.Tasks.Task.Run(()=>zhang.Bytes("/api/projects/"+pid+"/files?kind=stock&record="+document+"&revision="+revision+"&name=scan.pdf","POST",new byte[]{1,2,3},"application/octet-stream",revision)).Wait();
  TaskTests.Send(zhang,"receipt.submit",new{source=document,note="补充原件"});
  var receipt=Api.Arr(Api.Obj(Api.Obj(TaskTests.Detail(li))["data"])["financeReceipts"]).Single(r=>Api.Str(r,"source")==document);
  Assert.Equal(2,Api.Arr(Api.Obj(receipt)["versions"]).Length);Assert.Equal("source-changed",Api.Str(receipt,"status"));
  var refusal=Assert.Throws<ApiFailure>(()=>TaskTests.Send(li,"receipt.check",new{document,passed=true,note="核对"}));
  Assert.Equal(409,refusal.StatusCode);
 }
}
