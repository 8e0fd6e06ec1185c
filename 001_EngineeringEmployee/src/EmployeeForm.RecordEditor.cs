/*
 * Builds the modal editor for document, template and library records, plus the stock and warehouse
 * actions beside it. EditLedger fills a dialog from a record's stored fields and collects the grid
 * into a field map on save. It hands the payload to SendCollectionCommandIdempotent, which posts
 * one command envelope to the project's command endpoint and retries unknown outcomes under the
 * same request id. Three flags shared by the save handler and the closing handler (pending,
 * uncertain, committed) decide whether the window may close. The stock and warehouse methods each
 * check a precondition locally, then pass labelled prompts and a command callback to SubmitText or
 * SubmitFields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Engineering.ClientUi;

namespace Engineering.Employee {
 public partial class EmployeeForm : Form {
  /// <summary>
  /// Creating a document goes through CreateFromPublishedTemplate and never opens this dialog. For
  /// an existing template, fields are read from its draft object rather than from the record
  /// itself.
  /// </summary>
  async Task EditLedger(string collection,object record){RequireProject();string prefix=collection=="documents"?"document":collection=="templates"?"template":"library";bool creating=record==null;if(collection=="documents"&&creating)await CreateFromPublishedTemplate();if(collection=="documents"&&creating)return;var current=creating?new Dictionary<string,object>():Map(collection=="templates"?Map(record)["draft"]:record);object raw=current.ContainsKey("fields")?current["fields"]:null;var storedFields=Map(raw);var form=new ResponsiveForm{Text=creating?(collection=="templates"?"新建模板草稿":"新增专业资料记录"):"继续填写 · "+Api.Str(record,"name"),Size=new Size(860,690),MinimumSize=new Size(700,520),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=canvas};var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,AutoScroll=true,Padding=new Padding(20)};var name=new TextBox{Text=creating?"":Api.Str(record,"name"),MaxLength=160,Dock=DockStyle.Top};var discipline=Options(new[]{"土建","矿建","机电","通用"});var purpose=new TextBox{MaxLength=2000,Dock=DockStyle.Top};
   // The three pickers cascade: groups() refills the group list from the chosen domain, then calls
   // categories(), which refills categories from the chosen group. Setting SelectedIndex to 0 also
   // raises the change event, so categories may run twice; each run clears the list first, so no
   // entry is added twice. An empty tree stops creation before the dialog opens.
   var createDomain=Options(LibraryTree().Keys.ToArray());var createGroup=Options(new string[0]);var createCategory=Options(new string[0]);if(creating&&collection=="library"){if(createDomain.Items.Count==0)throw new Exception("主机未提供可用分类，未创建。");Action categories=delegate{createCategory.Items.Clear();if(createGroup.Items.Count==0)return;var group=Map(LibraryTree()[createDomain.Text])[createGroup.Text];foreach(var category in (System.Collections.IEnumerable)group)createCategory.Items.Add(Scalar(category));if(createCategory.Items.Count>0)createCategory.SelectedIndex=0;};Action groups=delegate{var entries=Map(LibraryTree()[createDomain.Text]);createGroup.Items.Clear();foreach(KeyValuePair<string,object> p in entries)createGroup.Items.Add(p.Key);if(createGroup.Items.Count>0)createGroup.SelectedIndex=0;categories();};createDomain.SelectedIndexChanged+=delegate{groups();};createGroup.SelectedIndexChanged+=delegate{categories();};groups();}
   // Name, discipline, pickers and purpose are shown only when creating; when editing, name keeps
   // the record's name and is sent back unchanged.
   if(creating){
    layout.Controls.Add(new Label{Text="资料名称",AutoSize=true});layout.Controls.Add(name);
    layout.Controls.Add(new Label{Text="专业",AutoSize=true});layout.Controls.Add(discipline);
    if(collection=="library"){
     layout.Controls.Add(new Label{Text="资料库 / 业务组 / 分类（现有三级分类）",AutoSize=true});layout.Controls.Add(createDomain);layout.Controls.Add(createGroup);layout.Controls.Add(createCategory);
    }
    if(collection=="templates"){layout.Controls.Add(new Label{Text="模板用途",AutoSize=true});layout.Controls.Add(purpose);}
   }
   layout.Controls.Add(new Label{Text="结构化填写内容（最多 30 个字段）",AutoSize=true,Font=new Font(Font.FontFamily,12,FontStyle.Bold),Margin=new Padding(0,16,0,8)});
   var grid=new DataGridView{Height=300,Dock=DockStyle.Top,AllowUserToAddRows=true,AllowUserToDeleteRows=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White};grid.Columns.Add("key","字段名称");grid.Columns.Add("value","填写内容");
   // Stored fields prefill the grid one row per key, so on save a row with the same key overrides
   // the stored value.
   foreach(KeyValuePair<string,object> f in storedFields)grid.Rows.Add(f.Key,Scalar(f.Value));layout.Controls.Add(grid);layout.Controls.Add(ModuleHint(collection=="library"?"保存后可继续上传原件、调整分类。合同保存不等于财务记账。":"结构化内容与 Word 原件分别保存；不支持在此编辑 Word 原件排版。模板/资料固定版本与操作历史保留。",false));
   var msg=new Label{Height=70,Dock=DockStyle.Top,ForeColor=muted};layout.Controls.Add(msg);
   var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,Padding=new Padding(12)};var save=new Button{Text="保存并关闭",AutoSize=true,BackColor=blue,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,MinimumSize=new Size(130,40)};var cancel=new Button{Text="取消",AutoSize=true,MinimumSize=new Size(90,40)};buttons.Controls.Add(save);buttons.Controls.Add(cancel);form.Controls.Add(layout);form.Controls.Add(buttons);cancel.Click+=delegate{form.Close();};
   // revision is read once, when the dialog opens, and goes out as expectedRevision. pending
   // blocks a second click while a save runs; uncertain and committed are read by the closing
   // handler. Each click makes a fresh key, such as record-save- followed by 32 hex digits, so
   // only the retries inside one send share a key.
   bool pending=false,uncertain=false,committed=false;var pid=Id(project);var user=ModuleUser();var revision=Map(project)["revision"];save.Click+=async delegate{if(pending)return;pending=true;bool closing=false;save.Enabled=false;var saveKey=ModuleKey("record.save");msg.ForeColor=muted;msg.Text="正在保存记录…保存中窗口不能关闭，以免丢失正在提交的资料。";try{
    // Fully blank rows, including the grid's empty new row, are skipped. Keys are trimmed before
    // the duplicate check, so ' 高度' and '高度' collide and the save stops.
    grid.EndEdit();if(name.Text.Trim().Length==0)throw new Exception(prefix=="template"?"请填写模板名称。":"请填写资料名称。");var additions=new Dictionary<string,object>();for(int r=0;r<grid.Rows.Count;r++){var k=Convert.ToString(grid.Rows[r].Cells[0].Value);var v=grid.Rows[r].Cells[1].Value;if(String.IsNullOrWhiteSpace(k)&&(v==null||String.IsNullOrWhiteSpace(Convert.ToString(v))))continue;k=(k??"").Trim();StructuredField.Check(k,v);if(additions.ContainsKey(k))throw new Exception("字段名称重复："+k);additions[k]=Scalar(v);}
    if(additions.Count==0)throw new Exception("请至少填写一个结构化字段，避免保存空记录。");
    // When editing, merging starts from the stored fields, so a row deleted from the grid does not
    // remove that stored field. The limit counts the merged set: 25 stored plus 6 new keys gives
    // 31 and is refused, while 6 rows of which 2 reuse stored keys give 29 and pass.
    Dictionary<string,object> merged=creating?new Dictionary<string,object>():new Dictionary<string,object>(storedFields);foreach(var kv in additions)merged[kv.Key]=kv.Value;if(merged.Count>30)throw new Exception("保存后不能超过 30 个结构化字段。");
    // The template payload sends a draft with a single entry keyed by the name; the grid fields go
    // only into the non-template payload.
    var payload=collection=="templates"?(object)new{draft=new{projectId=pid,discipline=discipline.Text,name=name.Text,category="流程表单",purpose=purpose.Text,responsible=Api.Str(signedInUser,"name"),entries=new[]{new{key=name.Text,value="模板草稿",type="文本",stage="模板草稿",required=true,path=""}}}}:new{projectId=pid,discipline=discipline.Text,fields=merged,name=name.Text,category="专业资料",responsible=Api.Str(signedInUser,"name")};
    // Any formKind other than 知识 uses the fixed domain 专业资料 and a group picked by kind, for
    // example 合同 or 签证 to 工程组织, and an unlisted kind to 过程资料; only the category comes from the
    // picker. 知识 takes domain, group and category from the three pickers.
    if(creating&&collection=="library"){Action buildLibraryPayload=formKind!="知识"?delegate{Dictionary<string,List<string>> groups=new Dictionary<string,List<string>>();var domain="专业资料";groups[formKind=="方法"?"方法与流程":(formKind=="流程"?"方案审批与交底":(formKind=="模板"?"评价表单":(formKind=="附录"?"附录资料":(formKind=="合同"?"工程组织":(formKind=="签证"?"工程组织":"过程资料")))))]=new List<string>{Scalar(createCategory.SelectedItem)};payload=new{projectId=Id(project),discipline=discipline.Text,fields=merged,name=name.Text,domain=domain,selections=groups,responsible=Api.Str(signedInUser,"name")};}:new Action(delegate{Dictionary<string,List<string>> groups=new Dictionary<string,List<string>>();var domain=Scalar(createDomain.SelectedItem);groups[Scalar(createGroup.SelectedItem)]=new List<string>{Scalar(createCategory.SelectedItem)};payload=new{projectId=Id(project),discipline=discipline.Text,fields=merged,name=name.Text,domain=domain,selections=groups,responsible=Api.Str(signedInUser,"name")};});buildLibraryPayload();}
    object uncertainError=null,result;try{
    // Every failure from the send is reported as unconfirmed. uncertainError is set only when the
    // uncertainty callback fired, which selects the longer message.
    result=await SendCollectionCommandIdempotent(prefix+".save",new{expectedRevision=revision,payload=payload,id=record==null?null:Id(record),uploadToServer=false,uploadToProject=false,longTermPath="",originPath="",requestId=saveKey},saveKey,false,x=>{uncertainError=x;uncertain=true;committed=false;msg.ForeColor=caution;msg.Text="提交结果未确认，已自动查询两次。请保持窗口打开并安排检查网络；不要关闭后重复新建。";});}catch(Exception e){throw new Exception((uncertainError!=null?"提交结果未确认，请保持窗口打开并安排检查网络；不要关闭后重复新建。返回结果未传入客户端。\r\n":"提交结果未确认，请保持窗口打开并安排检查网络；不要关闭后重复新建。\r\n")+e.Message);}
    // Only a library creation whose saved domain is 现场资料简易编辑器 is titled as a simple record; other
    // library creations show the caution colour as awaiting handling.
    committed=true;var savedRecord=Map(result)["record"];var title=(creating&&collection=="library")?(Api.Str(savedRecord,"domain")=="现场资料简易编辑器"?"已保存为简易记录":"已保存，待处理"):"记录已保存";msg.ForeColor=title.StartsWith("已保存，")?caution:green;msg.Text=title+(Api.Str(savedRecord,"domain")=="现场资料简易编辑器"?"，未模拟 Word 版式；请重新保存页面或另存为支持编辑的格式后继续修订。":"");
    // Setting closing keeps the code after the catch from enabling the button again.
    closing=true;
    // This close runs the FormClosing handler with committed already true, so the uncertain check
    // no longer holds the window.
    form.Close();
    // Refresh repaints the owning form after the dialog has been told to close.
    Refresh();
   }catch(Exception ex){save.Enabled=true;if(uncertain||ex.Message.Contains("提交结果未确认"))msg.Text=ex.Message.Contains("重名")?"提交结果未确认，请在资料台刷新确认是否已保存；确认前不要重复新建。":ex.Message;else msg.Text="保存或提交未完成："+ex.Message;}if(!closing)save.Enabled=true;pending=false;};
   // The snapshot serialises name, discipline, purpose and each non-blank row with its row index,
   // using the same blank-row rule as saving. In the prompt, both Yes and Cancel map to
   // UnsavedChoice.Cancel; only No discards and closes.
   Func<string> snap=delegate{grid.EndEdit();var arr=new List<Dictionary<string,object>>();for(int r=0;r<grid.Rows.Count;r++){var k=Convert.ToString(grid.Rows[r].Cells[0].Value);var v=grid.Rows[r].Cells[1].Value;if(String.IsNullOrWhiteSpace(k)&&(v==null||String.IsNullOrWhiteSpace(Convert.ToString(v))))continue;arr.Add(new Dictionary<string,object>{{"row",r},{"key",k??""},{"value",v==null?"":Convert.ToString(v)}});}return Api.Json.Serialize(new Dictionary<string,object>{{"name",name.Text},{"discipline",discipline.Text},{"purpose",purpose.Text},{"fields",arr}});};var dirty=new UnsavedCloseGuard(snap,delegate{var d=MessageBox.Show(this,"当前编辑内容尚未保存。选择“是”返回保存，“否”放弃更改并关闭，“取消”继续停留。","未保存确认",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Warning);return d==DialogResult.Yes?UnsavedChoice.Cancel:(d==DialogResult.No?UnsavedChoice.Discard:UnsavedChoice.Cancel);},delegate{form.Close();});
   // uncertain is never reset once the send reports an unknown outcome, so from then on the window
   // stays open until a later save sets committed.
   form.FormClosing+=delegate(object sender,FormClosingEventArgs e){if(uncertain&&!committed){e.Cancel=true;MessageBox.Show(this,"保存结果未确认，窗口已保留。请确认是否已经保存后再关闭，以免重复提交。","请先确认保存结果",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}if(!dirty.MayClose(pending,uncertain,committed))e.Cancel=true;};
   // ShowDialog blocks until the dialog closes, and the form is disposed right after because it
   // was shown modally.
   form.ShowDialog(this);form.Dispose();}
  /// <summary>
  /// A save key of letters, digits, '-' and '_' only, as the pending journal requires of request ids.
  /// </summary>
  static string ModuleKey(string scope){return scope.Replace('.','-')+"-"+Guid.NewGuid().ToString("N");}
  /// <summary>
  /// Status colours for the save message: caution for unconfirmed or pending results, green for a
  /// confirmed save.
  /// </summary>
  readonly Color caution=Color.FromArgb(138,94,15),green=Color.FromArgb(22,128,61);
  /// <summary>
  /// The kind of library form being filled; 知识 takes domain, group and category from the pickers.
  /// </summary>
  string formKind="知识";
  /// <summary>
  /// Sends one collection command under the key as its request id. A send whose outcome is unknown is
  /// asked again twice under the same key, which the host answers with its first answer; after that
  /// uncertain hears of it and the error goes on. The project reloads after a confirmed answer.
  /// </summary>
  async Task<object> SendCollectionCommandIdempotent(string action,object body,string key,bool module,Action<object> uncertain){
   // The body is passed through JSON to turn the anonymous object into a dictionary. A non-null id
   // is copied into the payload; other top-level members besides expectedRevision, such as
   // uploadToServer, are not put in the envelope.
   var request=Map(Api.Json.DeserializeObject(Api.Json.Serialize(body)));var payload=Map(request["payload"]);if(request["id"]!=null)payload["id"]=request["id"];
   var pid=Id(project);var envelope=new Dictionary<string,object>{{"revision",request["expectedRevision"]},{"action",action},{"payload",payload},{"requestId",key}};
   // Attempts run back to back with no delay. A failure with a status below 500 that is not marked
   // OutcomeUnknown is rethrown at once without retry; other errors retry, and on attempt 3 the
   // callback runs before the rethrow.
   for(int attempt=1;;attempt++){
    // A refresh failure after a confirmed answer only sets the status text; the result is still
    // returned, so the caller treats the save as done.
    try{var result=await api.Call("/api/projects/"+Uri.EscapeDataString(pid)+"/command",envelope);
     try{if(module)await ReloadModuleProject(pid,ModuleUser());else await LoadProject();}catch{status.Text="主机已确认保存，但刷新失败；请核对记录，不要重复提交。";}
     return result;}
    catch(Exception error){var failure=error as ApiFailure;if(failure!=null&&failure.StatusCode<500&&!failure.OutcomeUnknown)throw;if(attempt==3){uncertain(error);throw;}}
   }
  }
  async Task ReverseStockRecord(object record){
   // The note typed into the prompt goes with the command, and the whole record is reversed by id
   // rather than edited.
   await SubmitText("整单冲销，保留原记录","冲销原因（必填）；如需更正，冲销成功后再重新登记。","确认整单冲销",note=>SendModuleCommand("stock.reverse",new{id=Id(record),note=note}));}
  /// <summary>
  /// The record id is sent under source, not id.
  /// </summary>
  async Task SubmitReceipt(object record){await SubmitText("提交财务接收","提交或更正说明（必填）；只提交固定来源快照，不记账、不付款。","确认提交财务接收",note=>SendModuleCommand("receipt.submit",new{source=Id(record),note=note}));}
  async Task AddMaterial() {
   // Only warehouses whose active value is true are offered; with none, the method throws before
   // any prompt opens.
   var wh=RecordChoices("warehouses",x=>Map(x).ContainsKey("active")&&Convert.ToBoolean(Map(x)["active"]));if(wh.Items.Count==0)throw new Exception("暂无启用库房。请先建立或启用库房。");TextBox name=new TextBox(){MaxLength=120},spec=new TextBox(){MaxLength=100},unit=new TextBox(){MaxLength=20};
   // Labels and controls are matched by position, so the four labels must stay in the order of
   // name, spec, unit and warehouse.
   await SubmitFields("建立物资档案","同名物资不同规格、单位和库房分别建档。新档案余额为零，参考表数量不自动计入库存。","确认建立物资档案",new[]{"物资名称","规格型号 / 尺码","计量单位（不填尺码）","库房"},new Control[]{name,spec,unit,wh},()=>SendModuleCommand("material.create",new{name=name.Text,spec=spec.Text,unit=unit.Text,warehouse=Id(Choice(wh))}));
  }
  /// <summary>
  /// The selected row's Tag holds the warehouse record, and its current name prefills the box.
  /// </summary>
  async Task RenameWarehouse(DataGridView grid){if(grid.SelectedRows.Count==0)throw new Exception("请先选择库房。");var wh=grid.SelectedRows[0].Tag;TextBox name=new TextBox(){Text=Api.Str(wh,"name"),MaxLength=80},note=Notes();await SubmitFields("库房改名","历史单据名称保留，须填写调整原因。","确认修改库房名称",new[]{"新名称","调整原因（必填）"},new Control[]{name,note},()=>SendModuleCommand("stock.warehouse.rename",new{id=Id(wh),name=name.Text,note=note.Text}));}
  /// <summary>
  /// active is the flipped current state. Deactivation is refused while any material in this
  /// warehouse has a nonzero balance, negative ones included; reactivation has no such check.
  /// </summary>
  async Task SetWarehouseActive(DataGridView grid){if(grid.SelectedRows.Count==0)throw new Exception("请先选择库房。");var wh=grid.SelectedRows[0].Tag;bool active=!Convert.ToBoolean(Map(wh)["active"]);if(!active&&Records("materials").Any(m=>Api.Str(m,"warehouse")==Id(wh)&&Convert.ToDecimal(Map(m)["balance"])!=0))throw new Exception("该库房仍有库存，不可停用。请先核对并办理实际出入库。");await SubmitText(active?"重新启用库房":"停用库房，历史保留","调整原因（必填）",active?"确认重新启用库房":"确认停用库房",note=>SendModuleCommand("stock.warehouse.active",new{id=Id(wh),active,note}));}
 }
}
