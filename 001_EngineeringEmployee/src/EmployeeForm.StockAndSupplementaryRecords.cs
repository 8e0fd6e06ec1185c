/*
 * This partial form code sizes the main window, sidebar and a library split to the DPI scale and
 * the current width. It also renders the stock page, switches between the project and finance
 * subsystems, shows published finance summaries, and lists people files and acceptance requests.
 * Each page reads its filters from form fields, so an apply or switch stores new values and calls
 * RenderReferencePage to rebuild the page. Creation dialogs capture a scope guard when they open
 * and check it before sending. The guard blocks a send if the account, service, project or
 * revision has changed since then.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Engineering.Employee {
public partial class EmployeeForm:Form{
// ── Window scaling ────────────────────────────────────────────────────────
void AttachResponsiveLayout(Panel sidebar,Panel main,TableLayoutPanel top){adaptiveWindowLayout=new ResponsiveWindowLayout(this);bool changing=false;Action fit=delegate{if(changing||IsDisposed)return;changing=true;try{float s=ScreenScale();bool narrow=ClientSize.Width<1100*s;
// A window is narrow when it is under 1100 scaled pixels wide. At scale 1.5 that means under 1650
// px, and the sidebar is then 176×1.5=264 px. The changing flag stops nested calls while these
// sizes are set.
int width=(int)((narrow?176:232)*s);if(sidebar.Width!=width)sidebar.Width=width;
int pad=(int)((narrow?16:32)*s);main.Padding=new Padding(pad,(int)(20*s),pad,(int)(16*s));
// Button width is the sidebar's inner width minus its padding and a scaled 18 px margin. It never
// drops below 110 unscaled pixels.
foreach(var b in navButtons.Values)b.Width=Math.Max(110,sidebar.ClientSize.Width-sidebar.Padding.Horizontal-(int)(18*s));
// Clamped to 1 so a collapsed or over-padded main panel still gives a positive width.
int available=Math.Max(1,main.ClientSize.Width-main.Padding.Horizontal);
// The first header column gets 40% of the available width, held between 170 and 340 scaled pixels.
// At scale 1, 1000 px gives 400, capped at 340. 300 px gives 120, raised to 170.
top.ColumnStyles[0].Width=Math.Min(340*s,Math.Max(170*s,available*.40f));
// The page action buttons are re-fitted only when the title sits directly in a Panel header.
if(pageTitle.Parent is Panel header)RequestFitPageActions(header);
}finally{changing=false;}};SizeChanged+=delegate(object s,EventArgs e){fit();};Shown+=delegate(object s,EventArgs e){fit();};fit();}
/// <summary>
/// The window's DPI scale; Mono's WinForms has no DeviceDpi (MissingMethodException), so there the
/// screen's DPI stands in.
/// </summary>
float ScreenScale(){try{return DeviceScale();}catch(MissingMethodException){using(var g=CreateGraphics())return g.DpiX/96f;}}
/// <summary>
/// NoInlining keeps the DeviceDpi access in its own method. A missing member then fails when this
/// method is compiled at the call, inside ScreenScale's try, and not while ScreenScale itself is
/// compiled.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]float DeviceScale(){return DeviceDpi/96f;}
/// <summary>
/// Sizes a library split container from its width and re-runs on resize and on handle creation.
/// </summary>
void FitLibrarySplit(SplitContainer split){
split.Panel1MinSize=100;split.Panel2MinSize=120;
// Widths under 224 are skipped. Under 600 the left panel is collapsed and nothing else is set.
Action fit=delegate{if(split.IsDisposed||split.ClientSize.Width<224)return;int total=split.ClientSize.Width;split.Panel1Collapsed=total<600;if(split.Panel1Collapsed)return;
// The wanted left width is a quarter of the total, held between 150 and 260. 800 gives 200, 1200
// gives 260 and 600 gives 150. The maximum leaves room for the splitter and the right panel's 120
// px minimum.
int desired=Math.Min(260,Math.Max(150,total/4));int maximum=total-split.SplitterWidth-split.Panel2MinSize;
// The distance is only assigned when it meets the left minimum and differs from the current value.
// This keeps it inside both panel minimums and avoids needless relayouts.
int target=Math.Min(maximum,desired);if(target>=split.Panel1MinSize&&split.SplitterDistance!=target)split.SplitterDistance=target;};
// Runs once now and again whenever the size or the handle changes.
split.SizeChanged+=delegate(object s,EventArgs e){fit();};split.HandleCreated+=delegate(object s,EventArgs e){fit();};fit();}

/// <summary>
/// Case-insensitive ordinal substring test. An empty query matches every value.
/// </summary>
static bool ContainsText(string value,string query){return value.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0;}
#region Warehouse/material scope
/// <summary>
/// Builds the stock page from the stored filter fields stockView, stockWarehouse, stockQuery,
/// stockHandler, stockFrom and stockTo. The view combo's positions map one-to-one onto keys, so
/// both arrays must keep the same order. The warehouse list starts on "all" at index 0, then moves
/// to the entry whose id matches the stored warehouse.
/// </summary>
void RenderStockViews(){Panel root=new Panel{Dock=DockStyle.Fill};FlowLayoutPanel filters=new FlowLayoutPanel{Dock=DockStyle.Top,Height=135,AutoScroll=true};ComboBox view=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=155};string[] keys={"material","all","in","out"};view.Items.AddRange(new object[]{"当前库存","全部出入库记录","入库记录","出库记录"});view.SelectedIndex=Array.IndexOf(keys,stockView);ComboBox warehouse=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=150};warehouse.Items.Add(new Row{Data="all",Label="全部仓库"});foreach(object item in Records("warehouses"))warehouse.Items.Add(new Row{Data=Id(item),Label=Api.Str(item,"name")});warehouse.SelectedIndex=0;for(int i=0;i<warehouse.Items.Count;i++)if(Convert.ToString(((Row)warehouse.Items[i]).Data)==stockWarehouse)warehouse.SelectedIndex=i;
// Text boxes start with the last applied values, so filters survive each re-render.
TextBox query=new TextBox{Width=150,Text=stockQuery,AccessibleName="物资规格或单据"},handler=new TextBox{Width=120,Text=stockHandler,AccessibleName="经办人"},from=new TextBox{Width=115,Text=stockFrom,AccessibleName="开始日期 YYYY-MM-DD"},to=new TextBox{Width=115,Text=stockTo,AccessibleName="结束日期 YYYY-MM-DD"};
// Apply checks every non-empty date against exact yyyy-MM-dd. It compares from and to as strings,
// which works because that fixed format sorts the same as the dates. It then stores the filters
// and rebuilds the whole page, and the filtering itself happens during that render.
foreach(Control control in new Control[]{view,warehouse,new Label{Text="物资/单据",AutoSize=true},query,new Label{Text="经办人",AutoSize=true},handler,new Label{Text="起止日期 YYYY-MM-DD（留空为全部）",AutoSize=true},from,to})filters.Controls.Add(control);filters.Controls.Add(PlainButton("应用筛选",delegate{foreach(string text in new[]{from.Text.Trim(),to.Text.Trim()})if(text!=""&&!DateTime.TryParseExact(text,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out DateTime ignored))throw new Exception("日期请填写 YYYY-MM-DD 或留空。");if(from.Text.Trim()!=""&&to.Text.Trim()!=""&&string.CompareOrdinal(from.Text.Trim(),to.Text.Trim())>0)throw new Exception("开始日期不能晚于结束日期。");stockView=keys[view.SelectedIndex];stockWarehouse=Convert.ToString(((Row)warehouse.SelectedItem).Data);stockQuery=query.Text.Trim();stockHandler=handler.Text.Trim();stockFrom=from.Text.Trim();stockTo=to.Text.Trim();RenderReferencePage();return Task.FromResult(0);}));
var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,BackgroundColor=Color.White,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.AllCells};
// Current-stock view: materials are filtered by warehouse id and by the query against "name spec".
// The warehouse id is swapped for its name, or kept when no warehouse matches. Balance is shown
// divided by 1000, so 12500 shows as 12.5. The ledger view in the else branch keeps "in" documents
// for the in view, and both "out" and "labor" for the out view. Both date bounds are inclusive and
// the handler filter tests the document. The query is tested per item, and each matching item
// becomes its own row.
if(stockView=="material"){foreach(string name in new[]{"仓库","物资","规格","单位","当前余量"})grid.Columns.Add(name,name);foreach(object material in Records("materials")){if(stockWarehouse!="all"&&Api.Str(material,"warehouse")!=stockWarehouse)continue;string label=Api.Str(material,"name")+" "+Api.Str(material,"spec");if(!ContainsText(label,stockQuery))continue;string sourceWarehouse=Api.Str(material,"warehouse");foreach(object candidate in Records("warehouses"))if(Id(candidate)==sourceWarehouse){sourceWarehouse=Api.Str(candidate,"name");break;}grid.Rows.Add(sourceWarehouse,Api.Str(material,"name"),Api.Str(material,"spec"),Api.Str(material,"unit"),Convert.ToDecimal(Api.Obj(material)["balance"])/1000m);}}
else {foreach(string name in new[]{"日期","单据号","方向","仓库","物资","规格","单位","数量","经办人","来源/去向","关联事项","备注","冲销关联"})grid.Columns.Add(name,name);foreach(object document in Records("stockDocuments")){string type=Api.Str(document,"type"),date=Api.Str(document,"date");if(stockView=="in"&&type!="in")continue;if(stockView=="out"&&type!="out"&&type!="labor")continue;if(stockWarehouse!="all"&&Api.Str(document,"warehouse")!=stockWarehouse)continue;if(stockFrom!=""&&string.CompareOrdinal(date,stockFrom)<0)continue;if(stockTo!=""&&string.CompareOrdinal(date,stockTo)>0)continue;if(!ContainsText(Api.Str(document,"handler"),stockHandler))continue;foreach(object item in Api.Arr(Api.Obj(document)["items"])){string label=Api.Str(document,"number")+" "+Api.Str(document,"handler")+" "+Api.Str(document,"confirmer")+" "+Api.Str(item,"name")+" "+Api.Str(item,"spec");if(ContainsText(label,stockQuery))grid.Rows.Add(date,Api.Str(document,"number"),type=="in"?"入库":type=="labor"?"出库（劳保）":"出库",Api.Str(document,"warehouseName"),Api.Str(item,"name"),Api.Str(item,"spec"),Api.Str(item,"unit"),Convert.ToDecimal(Api.Obj(item)["quantity"])/1000m,Api.Str(document,"handler"),Api.Str(document,"sourceOrDestination"),Api.Str(document,"task"),Api.Str(document,"note"),Api.Str(document,"reversalOf")+" "+Api.Str(document,"reversedBy"));}}}
// The grid is added before the filter bar so the Top-docked filters claim their strip first and
// the Fill grid takes the rest. Only warehouse or manager roles get the submit button.
root.Controls.Add(grid);root.Controls.Add(filters);pageBody.Controls.Add(root);pageActions.Controls.Add(PlainButton("导出全部筛选结果",ExportStock));if(HasRole("warehouse")||HasRole("manager"))pageActions.Controls.Add(PlainButton("提交财务接收",SubmitReceiptFulfillmentAsync));pageIntro.Text="先应用筛选再导出；当前库存不按日期/经办人筛选。历史原单与冲销单保留。";}
#endregion
// ── Clear project/finance separation ──────────────────────────────────────
void BuildSubsystemHeader(){FlowLayoutPanel header=new FlowLayoutPanel{Dock=DockStyle.Top,Height=64,BackColor=navColor,Padding=new Padding(18,6,12,6),WrapContents=false};header.Controls.Add(new PictureBox{Image=BrandImage(),SizeMode=PictureBoxSizeMode.Zoom,Width=44,Height=46});header.Controls.Add(new Label{ForeColor=Color.White,Text="工程协同",AutoSize=false,Width=250,Height=46,Font=new Font(Font.FontFamily,15F,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft});projectSubsystemButton=PlainButton("项目管理",delegate{return SwitchSubsystem(false);});financeSubsystemButton=PlainButton("财务管理",delegate{return SwitchSubsystem(true);});header.Controls.Add(projectSubsystemButton);header.Controls.Add(financeSubsystemButton);Controls.Add(header);ApplySubsystem();}System.Threading.Tasks.Task SwitchSubsystem(bool finance){if(OwnedForms.Length>0)throw new Exception("请先保存或取消当前编辑窗口，再切换子系统。");financeSubsystem=finance;currentPage=finance?"财务核算":"项目看板";ApplySubsystem();RenderReferencePage();return Task.FromResult(0);}void ApplySubsystem(){foreach(var item in navButtons)item.Value.Visible=financeSubsystem?item.Key=="财务核算":item.Key!="财务核算";if(projectSubsystemButton!=null){projectSubsystemButton.BackColor=financeSubsystem?Color.White:blue;projectSubsystemButton.ForeColor=financeSubsystem?ink:Color.White;financeSubsystemButton.BackColor=financeSubsystem?blue:Color.White;financeSubsystemButton.ForeColor=financeSubsystem?Color.White:ink;}}void ShowPublishedSummary(){if(project==null){EmptyCard("请先登录并选择项目。");return;}var data=Api.Obj(Api.Obj(project)["data"]);object[] publications=data.ContainsKey("financePublications")?Api.Arr(data["financePublications"]):new object[0];if(publications.Length==0){EmptyCard("尚未向当前账号发布财务摘要。未发布不代表金额为零。");return;}StringBuilder text=new StringBuilder();for(int i=publications.Length-1;i>=0;i--){var pub=Api.Obj(publications[i]);var summary=Api.Obj(pub["summary"]);var period=Api.Obj(summary["projectPeriod"]);var publisher=Api.Obj(pub["publisher"]);text.AppendLine("已发布项目财务摘要 V"+Api.Str(pub,"version")+" · "+Api.Str(project,"name"));text.AppendLine("统计期间："+Api.Str(period,"start")+" 至 "+Api.Str(period,"end"));text.AppendLine("数据截至："+Api.Str(summary,"dataAsOf"));text.AppendLine("核算口径："+Api.Str(summary,"accountingBasis")+"\r\n发布人："+Api.Str(publisher,"name")+" · "+Api.Str(pub,"at"));string[] keys={"income","cost","profit"};foreach(string key in keys)text.AppendLine((key=="income"?"合同分摊额":key=="cost"?"成本合计":"管理收益")+"："+(summary.ContainsKey(key)?(Convert.ToDecimal(summary[key])/100m).ToString("0.00"):"结果不完整"));text.AppendLine("发布说明："+Api.Str(pub,"note")+"\r\n");}pageBody.Controls.Add(new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Text=text.ToString(),BackColor=Color.White});pageIntro.Text="只读发布内容；不提供完整账目、发票或其他未授权资料入口。";}
/// <summary>
/// Maps a status code to its display label. Any unknown code, including an empty one, shows the
/// fallback text.
/// </summary>
static string SupplementaryState(string state){var names=new Dictionary<string,string>{{"pending","待执行／待办理"},{"working","进行中"},{"internal_review","待内部复核"},{"client_ready","待提交甲方"},{"client_review","甲方办理中"},{"closed","已闭环"},{"draft","草稿"},{"returned","已退回"},{"review","待审核"},{"archived","已归档"},{"confirmed","已确认"},{"approved","已批准／登记"}};string result;return names.TryGetValue(state,out result)?result:"状态待核对";}
/// <summary>
/// SupplementaryRoles is true when any listed role is held, and false for no roles.
/// SupplementaryScope records the API instance, certificate pin, origin, user id, project id and
/// revision at call time. The delegate it returns throws if any of these no longer match or the
/// module has become read-only. The revisions are compared as 64-bit integers.
/// </summary>
bool SupplementaryRoles(params string[] roles){return roles.Any(HasRole);}TextBox SupplementaryNotes(string text){var box=Notes();box.Text=text;return box;}Action SupplementaryScope(){var originalApi=api;string pin=api.Profile==null?"":api.Profile.certificateSha256,origin=api.Profile==null?"":api.Profile.origin;string user=Api.Str(signedInUser,"id"),pid=Id(project);object revision=Map(project)["revision"];return delegate{if(!ReferenceEquals(api,originalApi)||api.Profile==null||api.Profile.certificateSha256!=pin||api.Profile.origin!=origin||Api.Str(signedInUser,"id")!=user||project==null||Id(project)!=pid||Convert.ToInt64(Map(project)["revision"])!=Convert.ToInt64(revision))throw new Exception("原账号、服务、项目或页面版本已变化，尚未发送。请重新打开记录。");if(ModuleReadOnly())throw new Exception("当前项目不可写，尚未发送。");};}
/// <summary>
/// Personal mode lists people files and needs the safety role. Otherwise it lists acceptance
/// requests.
/// </summary>
void RenderSupplementaryRecords(bool personal){if(project==null){EmptyCard("请先登录并选择项目。");return;}if(personal&&!HasRole("safety")){EmptyCard("未获安全档案权限。");return;}
// Saved filters belong to this account, project and collection.
string collection=personal?"people":"acceptances",pid=Id(project);var selected=SupplementaryFiltersFor(collection);
// Acceptance mode gets a button back to the client page, which sets currentPage and re-renders.
if(!personal)pageActions.Controls.Add(PlainButton("返回甲方协同",delegate{currentPage="甲方协同";RenderReferencePage();return Task.FromResult(0);}));pageIntro.Text=personal?"先新建人员档案，再选择档案上传、预览或下载附件；列表筛选不改变记录。":"独立验收申请关联已闭环事项；内部复核不代替甲方验收。";
// The create button appears only on writable projects: safety for people, manager or executor for
// acceptances. The guard is captured when the button is clicked, so a change while the dialog is
// open blocks the later send.
if(!ModuleReadOnly()){if(personal?HasRole("safety"):SupplementaryRoles("manager","executor"))pageActions.Controls.Add(PlainButton(personal?"新建人员档案":"新建独立验收申请",delegate{Action guard=SupplementaryScope();
// Two-column dialog with a fixed 160 px label column and an input column that takes the remaining
// width.
Form recordForm=new Form{Text=personal?"新建人员档案":"新建独立验收申请",Width=1040,Height=760,StartPosition=FormStartPosition.CenterParent,Font=Font};TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,AutoScroll=true,Padding=new Padding(12)};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
TextBox recordName=new TextBox{MaxLength=2000},recordLevel=new TextBox{MaxLength=200},recordNotes=SupplementaryNotes("");ComboBox recordDiscipline=Options(new[]{"土建","矿建","机电","通用"});
// People files get one text box per field key, in key order. The same keys become the row labels,
// and on save they become the dictionary keys. Acceptances get no extra fields.
string[] fieldKeys=personal?new[]{"credentialSerial","trainAssessResult","issuingAuthority","validUntil","belongingUnitDept","note","providedBy","recipient"}:new string[0];List<TextBox> fields=fieldKeys.Select(delegate(string key){return new TextBox{MaxLength=2000};}).ToList();
// Snapshot of closed tasks. Checked-list positions match indices into this list, and the save step
// uses them to map checks back to task ids.
List<object> closed=personal?new List<object>():Records("tasks").Where(delegate(object item){return Api.Str(item,"status")=="closed";}).ToList();CheckedListBox linked=new CheckedListBox{Height=160,CheckOnClick=true};foreach(object item in closed)linked.Items.Add(Api.Str(item,"title"));
// Each call adds a label and then its input, which fills one row of the two-column table.
Action<string,Control> addRow=delegate(string label,Control input){layout.Controls.Add(new Label{Text=label,AutoSize=true,Margin=new Padding(3,8,3,3)});input.Dock=DockStyle.Fill;layout.Controls.Add(input);};
addRow(personal?"人员姓名":"名称",recordName);addRow("专业",recordDiscipline);if(!personal)addRow("层级",recordLevel);for(int i=0;i<fields.Count;i++)addRow(fieldKeys[i],fields[i]);if(!personal)addRow("关联已闭环事项",linked);addRow(personal?"备注":"验收范围和依据",recordNotes);
// Right-to-left flow puts the first-added cancel button at the far right.
FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,FlowDirection=FlowDirection.RightToLeft};buttons.Controls.Add(PlainButton("不创建",delegate{recordForm.Close();return Task.FromResult(0);}));
// The scope guard runs before any validation. The discipline index is shifted by one because the
// shared code array starts with the "all" entry used by the list filter. Choosing the first
// discipline, or having no selection, gives supplementaryDisciplines[1].
buttons.Controls.Add(PlainButton(personal?"新建人员档案":"新建独立验收申请",async delegate{guard();if(recordName.Text.Trim().Length==0)throw new Exception(personal?"请填写人员姓名。":"请填写验收申请名称。");string disciplineCode=supplementaryDisciplines[Math.Max(0,recordDiscipline.SelectedIndex)+1];
// Field values are trimmed. Each click sends a new GUID as actionKeys. Acceptances need at least
// one checked task, sent as the ids of the matching snapshot entries.
if(personal){var values=new Dictionary<string,object>();for(int i=0;i<fieldKeys.Length;i++)values[fieldKeys[i]]=fields[i].Text.Trim();await RunAndCloseIfRevised(recordForm,()=>SendProjectCommand("person.create",new{projectId=pid,name=recordName.Text.Trim(),discipline=disciplineCode,fields=values,note=recordNotes.Text.Trim(),actionKeys=Guid.NewGuid().ToString()}));}
else{if(linked.CheckedIndices.Count==0)throw new Exception("请选择至少一项已闭环事项。");await RunAndCloseIfRevised(recordForm,()=>SendProjectCommand("acceptance.create",new{projectId=pid,name=recordName.Text.Trim(),discipline=disciplineCode,level=recordLevel.Text.Trim(),description=recordNotes.Text.Trim(),tasks=linked.CheckedIndices.Cast<int>().Select(delegate(int index){return Id(closed[index]);}).ToArray(),actionKeys=Guid.NewGuid().ToString()}));}}));
// The dialog is shown modeless with this form as owner. That makes OwnedForms non-empty, which
// SwitchSubsystem checks before switching.
recordForm.Controls.Add(layout);recordForm.Controls.Add(buttons);recordForm.Show(this);return Task.FromResult(0);}));}
// Restore is always offered, and export of the project zip only when the module is writable.
pageActions.Controls.Add(PlainButton("恢复已删除记录",RestoreDeletedRecord));if(!ModuleReadOnly())pageActions.Controls.Add(PlainButton("导出授权记录及文件",delegate{return Export("project",null,"zip","");}));
Panel root=new Panel{Dock=DockStyle.Fill};FlowLayoutPanel filters=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(6),BackColor=Color.White},actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,WrapContents=true};
// Filter controls start from the saved selection, and unknown saved codes fall back to index 0.
// Refill writes the control values back into that selection before filtering, so the filters
// persist for this account, project and collection. The resetting flag stops change events from
// starting a nested refill.
TextBox query=new TextBox{Width=220,MaxLength=2000,Text=selected.Query};ComboBox discipline=Options(new[]{"全部专业","土建","矿建","机电","通用"}),state=Options(supplementaryStatusCodes.Select(delegate(string s){return s=="all"?"全部状态":SupplementaryState(s);}).ToArray());discipline.SelectedIndex=Math.Max(0,Array.IndexOf(supplementaryDisciplines,selected.Discipline));state.SelectedIndex=Math.Max(0,Array.IndexOf(supplementaryStatusCodes,selected.Status));AddModuleFilter(filters,"查找",query);AddModuleFilter(filters,"专业",discipline);AddModuleFilter(filters,"状态",state);Label count=new Label{AutoSize=true,Margin=new Padding(12,16,4,4)};var grid=personal?ModuleGrid("人员姓名","专业","记录人","附件"):ModuleGrid("名称","层级","记录人","状态");grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=false;Label empty=new Label{Dock=DockStyle.Fill,Padding=new Padding(24),ForeColor=muted,Text=personal?"暂无符合筛选的人员档案。请先新建档案，再选择人员上传培训、体检或证书附件；已有附件可在详情预览或下载。":"暂无符合当前筛选的验收申请。"};bool resetting=false;Action refill=delegate{resetting=true;try{selected.Query=query.Text;selected.Discipline=supplementaryDisciplines[Math.Max(0,discipline.SelectedIndex)];selected.Status=supplementaryStatusCodes[Math.Max(0,state.SelectedIndex)];grid.Rows.Clear();
// Names are matched against the trimmed query. Discipline is tested only when a specific one is
// chosen, and status unless it is "all". People rows show their file count. Each row's Tag holds
// its record for the detail, upload and deletion actions.
foreach(object item in Records(collection)){if(!ContainsText(Api.Str(item,"name"),selected.Query.Trim()))continue;if(discipline.SelectedIndex>0&&Api.Str(item,"discipline")!=selected.Discipline)continue;if(selected.Status!="all"&&Api.Str(item,"status")!=selected.Status)continue;int rowIndex=personal?grid.Rows.Add(Api.Str(item,"name"),Api.Str(item,"discipline"),Api.Str(item,"creatorName"),Values(Map(item),"files").Length):grid.Rows.Add(Api.Str(item,"name"),Api.Str(item,"level"),Api.Str(item,"creatorName"),SupplementaryState(Api.Str(item,"status")));grid.Rows[rowIndex].Tag=item;}
// The empty-state label is visible only when no row passed the filters.
count.Text="共 "+grid.Rows.Count+" 条";empty.Visible=grid.Rows.Count==0;}finally{resetting=false;}};
// Clear resets each control, and those changes may already refill. The final explicit refill still
// runs when nothing actually changed.
query.TextChanged+=delegate{if(!resetting)refill();};discipline.SelectedIndexChanged+=delegate{if(!resetting)refill();};state.SelectedIndexChanged+=delegate{if(!resetting)refill();};filters.Controls.Add(PlainButton("清空筛选",delegate{query.Clear();discipline.SelectedIndex=state.SelectedIndex=0;refill();return Task.FromResult(0);}));filters.Controls.Add(count);
// Double-click opens the selected row's record, and the deletion column reads records from row
// Tags.
grid.CellDoubleClick+=delegate{if(grid.SelectedRows.Count>0&&grid.SelectedRows[0].Tag!=null)ShowSupplementaryRecord(personal,grid.SelectedRows[0].Tag);};AddRecordDeletionColumn(grid,collection,r=>r.Tag,false);
// Upload is offered only to the safety role on writable people pages and needs a selected record.
// The last refill populates the grid for the first time.
actions.Controls.Add(PlainButton(personal?"查看档案 / 预览附件":"查看验收详情",delegate{if(grid.SelectedRows.Count==0||grid.SelectedRows[0].Tag==null)throw new Exception(personal?"请选择一份人员档案。":"请选择一项独立验收申请。");ShowSupplementaryRecord(personal,grid.SelectedRows[0].Tag);return Task.FromResult(0);}));if(personal&&!ModuleReadOnly()&&HasRole("safety"))actions.Controls.Add(PlainButton("上传档案附件",delegate{if(grid.SelectedRows.Count==0||grid.SelectedRows[0].Tag==null)throw new Exception("请先新建或选择人员档案，再上传附件。");return UploadAttachment("person",grid.SelectedRows[0].Tag);}));root.Controls.Add(grid);root.Controls.Add(empty);root.Controls.Add(actions);root.Controls.Add(filters);pageBody.Controls.Add(root);refill();}
/// <summary>
/// Editing people files needs only safety. Editing acceptances needs manager or executor, the
/// record must be the account's own, and its state must be draft or returned. Everything requires a
/// writable module.
/// </summary>
void ShowSupplementaryRecord(bool personal,object record){RequireProject();if(record==null)return;string collection=personal?"people":"acceptances",kind=personal?"person":"acceptance",title=Api.Str(record,"name"),state=Api.Str(record,"status");bool own=AccountResponsible(record),edit=!ModuleReadOnly()&&(personal?HasRole("safety"):SupplementaryRoles("manager","executor")&&own&&(state=="draft"||state=="returned"));
// People files list their fields in dictionary order. Acceptance task ids are looked up among the
// loaded tasks, and a task that isn't found shows a not-visible line.
StringBuilder body=new StringBuilder().AppendLine((personal?"人员姓名：":"名称：")+title).AppendLine((personal?"专业：":"层级：")+Api.Str(record,personal?"discipline":"level")).AppendLine("记录人："+Api.Str(record,"creatorName"));if(personal){IReadOnlyDictionary<string,object> map=Map(record).ContainsKey("fields")?Map(Map(record)["fields"]):new Dictionary<string,object>();foreach(KeyValuePair<string,object> pair in map)body.AppendLine(pair.Key+"："+Scalar(pair.Value));}else{body.AppendLine("状态："+SupplementaryState(state)).AppendLine("验收范围和依据："+Api.Str(record,"description")).AppendLine("关联已闭环事项：");foreach(object id in Values(Map(record),"tasks")){object linked=Records("tasks").FirstOrDefault(delegate(object item){return Id(item)==Convert.ToString(id);});body.AppendLine(linked==null?"关联事项当前不可见":Api.Str(linked,"title"));}}
// Preview expects a list box named attachmentSheet inside the detail window. Edit, submit and
// review close the detail window before opening their own step. Review needs review state, another
// account's record, and manager or reviewer. Client submission needs approved state and manager or
// executor.
ShowRecordDetail(collection,record,delegate(FlowLayoutPanel toolbar,Form window){if(personal){toolbar.Controls.Add(PlainButton("预览附件",delegate{PreviewVersion((ListBox)window.Controls.Find("attachmentSheet",true)[0],window);return Task.FromResult(0);}));}if(edit)toolbar.Controls.Add(PlainButton(personal?"编辑人员档案":"编辑验收申请",delegate{window.Close();return EditSupplementaryRecord(personal,record);}));if(edit&&!personal)toolbar.Controls.Add(PlainButton("提交验收申请",delegate{window.Close();return SubmitAcceptanceForReview(record);}));if(!personal&&!ModuleReadOnly()&&state=="review"&&!own&&SupplementaryRoles("manager","reviewer"))toolbar.Controls.Add(PlainButton("复核验收申请",delegate{window.Close();return ReviewAcceptance(record);}));if(!personal&&!ModuleReadOnly()&&state=="approved"&&SupplementaryRoles("manager","executor"))toolbar.Controls.Add(PlainButton("提交甲方验收",delegate{window.Close();return SubmitClientAcceptance(record);}));
// Export of the request materials is offered in every mode and state.
toolbar.Controls.Add(PlainButton("导出申请材料",delegate{return ExportSupplementaryRecord(collection,record);}));},body.ToString());}
}
}
