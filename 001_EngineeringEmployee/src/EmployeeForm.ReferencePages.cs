/*
 * Builds the content area of the employee form for whichever navigation page is current.
 * RenderReferencePage first clears the previous page and resets the title, intro and navigation
 * highlight. It then handles the settings page and the no-project case, and after that dispatches
 * on currentPage to a builder for each project page. EmptyCard, ShowRecordList and
 * ShowIndependentMedia add message panels or read-only grids to pageBody, built from the project's
 * nested data objects. FitScrollablePage sizes the scroll area after a page has been filled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Engineering.Employee {
public partial class EmployeeForm : Form {
/// <summary>
/// Rebuilds the connection popup on every call; only the newest menu is kept in connectionMenu, so
/// the previous one is disposed first.
/// </summary>
void ShowConnectionSettings(Control anchor) {
if (this.connectionMenu != null) this.connectionMenu.Dispose();
var menu=new ContextMenuStrip(); this.connectionMenu=menu;
// The private network entry appears only when the form is not running on the local host.
if (!this.localHost) Item(menu, "私人网络设置", this.OpenPrivateNetworkSettings);
if (this.signedInUser==null) Item(menu, "登录", this.Login);
else {
// Disabled item that only shows the signed-in username; it has no action.
menu.Items.Add("当前账号："+Api.Str(this.signedInUser,"username")).Enabled=false;
Item(menu, "切换账号", this.SwitchAccount);
Item(menu, "修改密码", this.ChangePassword);
Item(menu, "退出账号", this.LogoutSession);
}
// Recovery entries appear only on the local host: the forgotten-password entry when signed out,
// and the recovery credential entry for signed-in business admins.
if (this.localHost) {
if (this.signedInUser==null) Item(menu, "业务管理员忘记密码", this.RecoverAccount);
else if (BusinessAdminAccess.Allowed(this.signedInUser)) Item(menu, "保管业务恢复凭据", this.ResetRecovery);
}
Item(menu, "待核对操作（防重复提交）", this.ReviewPendingOperations);
// Opens the menu at the anchor control's top-left corner.
menu.Show(anchor, new Point(0,0));
}
/// <summary>
/// Returns a completed task so it fits the Func&lt;Task&gt; shape used by menu items; the status
/// text only confirms the request, not the VPN state.
/// </summary>
Task OpenPrivateNetworkSettings(){ PrivateNetworkLauncher.Open(AppDomain.CurrentDomain.BaseDirectory); status.Text="已请求打开私人网络设置，请查看新窗口或任务栏；VPN 连接状态以私人网络窗口为准。"; return Task.FromResult(0); }
/// <summary>
/// Adds a fixed 120-pixel message panel at the top of pageBody; BorderStyle is None, so its
/// one-pixel frame is drawn on each Paint in the line colour.
/// </summary>
void EmptyCard(string text){ var p=new Panel {Dock=DockStyle.Top,Height=120,BackColor=Color.White,Padding=new Padding(24),BorderStyle=BorderStyle.None}; p.Paint+=(s,e)=>{using(var pen=new Pen(line)) e.Graphics.DrawRectangle(pen,0,0,p.Width-1,p.Height-1);}; p.Controls.Add(new Label{Text=text,Dock=DockStyle.Fill,ForeColor=muted,TextAlign=System.Drawing.ContentAlignment.MiddleLeft}); this.pageBody.Controls.Add(p); }
/// <summary>
/// Every page change goes through here; a builder that needs to switch pages sets currentPage and
/// calls this again.
/// </summary>
void RenderReferencePage() {
if (pageBody==null) return;
// The internal acceptance page is reached from client collaboration, so while it is open the
// "甲方协同" button stays highlighted. A button's previous font is disposed once it is its own
// font and not the inherited window font.
foreach (var item in navButtons) {item.Value.BackColor=item.Key==currentPage||(currentPage=="内部验收申请"&&item.Key=="甲方协同")?blue:this.navColor;item.Value.ForeColor=Color.White;var oldFont=item.Value.Font;item.Value.Font=new Font(this.Font.FontFamily,11.25f,(item.Key==currentPage||(currentPage=="内部验收申请"&&item.Key=="甲方协同"))?FontStyle.Bold:FontStyle.Regular);if(oldFont!=Font)oldFont.Dispose();}
pageTitle.Text=currentPage;
// tasks, details and files are long-lived controls reused across pages, so they are detached
// first; disposing the old page's containers would otherwise dispose them too.
foreach (var c in new Control[]{this.tasks,this.details,this.files}) if (c.Parent!=null) c.Parent.Controls.Remove(c);
while (pageActions.Controls.Count>0) pageActions.Controls[0].Dispose();
while (pageBody.Controls.Count>0) pageBody.Controls[0].Dispose();
// Default intro text; most branches below overwrite it.
pageIntro.Text="按当前账号权限查看和办理项目业务。";
this.SetThreeModuleHeading();
// The settings page does not need a project, so it is handled before the project check.
if (currentPage=="设置") {
if (this.signedInUser!=null) pageActions.Controls.Add(PlainButton("我的任职与权限", ShowAssignments));
if (this.signedInUser!=null) pageActions.Controls.Add(PlainButton("接收账号移交", ShowAccountTransfers));
if (this.signedInUser!=null && this.project!=null) pageActions.Controls.Add(PlainButton("恢复已删除记录", RestoreDeletedRecord));
pageActions.Controls.Add(PlainButton("检查更新", CheckEmployeeUpdates));
pageActions.Controls.Add(this.LoadCheckSettingsButton());
pageIntro.Text="账号、连接和项目管理；不依赖已有项目。";
pageActions.Controls.Add(PlainButton("登录与连接", ()=>{ ShowConnectionSettings(pageTitle); return Task.FromResult(0);}));
// A signed-out user sees the settings buttons and this card only.
if (this.signedInUser==null){ EmptyCard("尚未登录，请从“登录与连接”使用业务账号登录。"); return;}
bool admin=BusinessAdminAccess.Allowed(this.signedInUser); EmptyCard(this.identity.Text+"\r\n"+(admin?"业务管理员：可以管理账号和项目；项目业务及财务权限仍需明确授权。":"普通员工：项目和财务权限由管理员分别授权。"));
// The admin flag alone does not add account management; CanManageBusinessAccounts must also agree,
// otherwise the intro asks the user to sign in again.
if (admin && this.CanManageBusinessAccounts()) pageActions.Controls.Add(PlainButton("账号与项目管理", ManageAccounts)); else if (admin) this.pageIntro.Text="当前登录身份尚未通过业务管理员权限确认，请重新登录后核对。";
return;
}
// From here on, every page below can rely on a selected project.
if (project==null) {
pageIntro.Text="保留原业务页面；当前没有选中的项目。";
if (this.signedInUser==null) { pageActions.Controls.Add(PlainButton("业务登录", Login)); EmptyCard("尚未登录。登录后按账号权限显示业务内容。"); return; }
// A temporary password blocks all other content until it is changed.
if (Convert.ToBoolean(Api.Obj(this.signedInUser)["mustChange"])) { pageActions.Controls.Add(PlainButton("修改临时密码", ChangePassword)); EmptyCard("账号已登录，请先修改临时密码，再重新登录。"); return; }
bool admin=BusinessAdminAccess.Allowed(this.signedInUser);
if (admin && this.CanManageBusinessAccounts()) pageActions.Controls.Add(PlainButton("账号与项目管理", ManageAccounts));
// Message choice: with projects in the list the user is asked to pick one; with none, admins and
// staff get different guidance.
EmptyCard(currentPage+"："+(this.projects.Items.Count>0?"请在上方选择已获授权的项目。":(admin?"尚无获授权项目。可管理账号和项目；无需创建项目才能使用本界面。":"尚无获授权项目，请联系业务管理员分配项目角色。"))+"\r\n项目权限和财务权限分别核验。");
return;
}
if (currentPage=="项目看板") {this.ShowProjectDashboard(); return;}
if (currentPage=="我的工作"){
pageIntro.Text="按当前账号和权限办理事项、内部复核及甲方提交。"; pageActions.Controls.Add(PlainButton("新建事项", NewTask));
if (this.project==null){EmptyCard("请先登录并选择项目。");return;}
// With no tasks there is no list or action bar, only the empty card.
if (this.tasks.Items.Count==0) {EmptyCard("当前项目没有可展示的事项。");return;}
var detail=new Panel {Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(16)}; var actions=new FlowLayoutPanel {Dock=DockStyle.Top,Height=96,AutoScroll=true};
// Each pair is a button label and its async action; the task.start and task.submit entries go
// through RunTaskAction.
foreach (var item in new[]{
 new KeyValuePair<string,Func<Task>>("开始处理", ()=>this.RunTaskAction("task.start", null)), new KeyValuePair<string,Func<Task>>("补充记录", this.Note),
 new KeyValuePair<string,Func<Task>>("提交内部复核", ()=>this.RunTaskAction("task.submit", null)), new KeyValuePair<string,Func<Task>>("内部复检", this.Review), new KeyValuePair<string,Func<Task>>("负责人转接", this.Transfer), new KeyValuePair<string,Func<Task>>("甲方路径", this.Route), new KeyValuePair<string,Func<Task>>("提交甲方", this.SubmitClient)
}) actions.Controls.Add(PlainButton(item.Key, item.Value));
// Both the detail button and the deletion selector read the selected task; the detail button
// throws a prompt when nothing is selected, and the selector returns null in that case.
actions.Controls.Add(PlainButton("记录详情与删除", ()=>{var s=this.tasks.SelectedItem as Row; if (s==null)throw new Exception("请先选择一条事项。"); this.ShowRecordDetail("tasks",s.Data,null,null); return Task.FromResult(0);}));var deletion=new Button{Text="删除所选事项",AutoSize=true};actions.Controls.Add(deletion);this.AddSelectedRecordDeletion(deletion,"tasks",()=>{var s=this.tasks.SelectedItem as Row; return s==null?null:s.Data;});
// Task list on top, details below with an initial 180-pixel split.
var split=new SplitContainer {Dock=DockStyle.Fill,Orientation=Orientation.Horizontal,Size=new Size(700,400),SplitterDistance=180}; this.tasks.Dock=DockStyle.Fill; this.details.Dock=DockStyle.Fill; split.Panel1.Controls.Add(this.tasks); split.Panel2.Controls.Add(this.details); detail.Controls.Add(split); detail.Controls.Add(actions); pageBody.Controls.Add(detail); return;
}
if (currentPage=="人员安全档案"){ this.RenderSupplementaryRecords(true); return;}
if (currentPage=="内部验收申请"){ this.RenderSupplementaryRecords(false); return;}
// When SupplementaryRoles returns false for the three client roles, a button switches to the
// internal acceptance page. Submissions are listed with their names taken from each record's
// snapshot object.
if (currentPage=="甲方协同"){ if(!this.SupplementaryRoles("client_view","client_review","client_accept")) pageActions.Controls.Add(PlainButton("内部验收申请", ()=>{currentPage="内部验收申请";RenderReferencePage();return Task.FromResult(0);})); pageActions.Controls.Add(PlainButton("办理与反馈", this.ClientFeedback)); pageIntro.Text="办理固定提交版本；甲方复核不代替最终验收。"; ShowRecordList("submissions","snapshot"); return; }
if (currentPage=="现场影像"){ pageActions.Controls.Add(PlainButton("上传照片 / 视频", this.CreateLibraryMedia)); ShowIndependentMedia(); return; }
if (currentPage=="施工日志"){ this.ShowDiaryList(); return; }
if (currentPage=="资料事项"){ RenderDocumentsUi(); return; }
if (currentPage=="专业资料库"){ RenderLibraryUi(); return; }
if (currentPage=="物资仓库"){RenderWarehouseUi(); return; }
if (currentPage=="已发布财务摘要"){ ShowPublishedSummary(); return; }
if (currentPage=="财务核算"){
// Publishing a summary needs both finance_publish and allocation_view.
if (project==null){EmptyCard("请先登录并选择项目。");return;} var data=Api.Obj(Api.Obj(project)["data"]); bool hasSummary=HasRole("finance_publish")&&HasRole("allocation_view");
pageActions.Controls.Add(PlainButton("分层财务", ShowOrganizationFinanceAsync));
// A project without a finance entry means the ledger is not visible to this account, so only the
// summary or no-permission card is shown.
if (!data.ContainsKey("finance")) { if(hasSummary){ pageActions.Controls.Add(PlainButton("发布核算摘要", PublishAllocationSummaryAsync)); EmptyCard("当前账号仅获摘要发布与核算结果查看授权，不能查看完整财务台账。"); return; } EmptyCard("当前账号没有财务查看权限。分层财务仍由主机核验授权。"); return; }
pageActions.Controls.Add(PlainButton("财务办理", EditFinance));
pageActions.Controls.Add(PlainButton("库存单据核对", FinanceReceiptActionAsync)); if(hasSummary) pageActions.Controls.Add(PlainButton("发布核算摘要", PublishAllocationSummaryAsync));
var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,RowHeadersVisible=false,BackgroundColor=Color.White,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
grid.Columns.Add("name","单据名称"); grid.Columns.Add("amount","金额（元）"); grid.Columns.Add("state","状态");
// The amount is divided by 100 and shown with two decimals, so 12345 appears as 123.45.
foreach(object item in Records("finance")) {var draft=Api.Obj(Api.Obj(item)["draft"]); grid.Rows.Add(Api.Str(draft,"name"),(Convert.ToDecimal(draft["amount"])/100).ToString("0.00"),State(Api.Str(item,"status")));}
pageBody.Controls.Add(grid); pageIntro.Text="财务经办、复核和出纳操作由主机分别授权。";
}
}
/// <summary>
/// collection selects the array in the project data; when nested is set, the display name is read
/// from that sub-object of each record.
/// </summary>
void ShowRecordList(string collection,string nested) {
if (this.project==null) {EmptyCard("请先登录并选择项目。");return;}
// A missing collection is treated as empty.
var data=Api.Obj(Api.Obj(this.project)["data"]); var source=data.ContainsKey(collection)?Api.Arr(data[collection]):new object[0];
if (source.Length==0) {EmptyCard("当前没有获授权的记录。");return;}
var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
grid.Columns.Add("name","名称 / 日期"); grid.Columns.Add("discipline","专业"); grid.Columns.Add("creator","记录人"); grid.Columns.Add("state","状态"); grid.Columns.Add("files","附件"); StyleRecordGrid(grid);
// Library records in the site media domain are skipped because ShowIndependentMedia lists them.
foreach (object item in source) { if(collection=="library" && Api.Str(item,"domain")=="现场影像资料") continue;
// Name falls back from title to name to date; if all are empty the cell stays blank.
object value=nested==null?item:Api.Obj(item)[nested]; string name=Api.Str(value,"title"); if (name=="") name=Api.Str(value,"name"); if (name=="") name=Api.Str(value,"date");
// An empty status shows a dash, and the last column shows the number of attached files. The row
// Tag keeps the raw record for double-click and deletion.
int row=grid.Rows.Add(name,Api.Str(item,"discipline"),Api.Str(item,"creatorName"),string.IsNullOrEmpty(Api.Str(item,"status"))?"—":State(Api.Str(item,"status")),Values(Map(item),"files").Length); grid.Rows[row].Tag=item; }
// RowIndex below zero is the header row and is ignored.
grid.CellDoubleClick+=(s,e)=>{if(e.RowIndex>=0 && grid.Rows[e.RowIndex].Tag!=null) this.ShowRecordDetail(collection, grid.Rows[e.RowIndex].Tag, null, null);};
AddRecordDeletionColumn(grid,collection,r=>r.Tag,false);
pageBody.Controls.Add(grid); pageIntro.Text="双击记录查看正文与原件；修改操作仍使用本栏的“资料办理”。";
}
/// <summary>
/// Lists one row for each media record's file that exists in the project file list, plus one
/// placeholder row for each record whose files all fail to resolve.
/// </summary>
void ShowIndependentMedia() {
if (project==null) {EmptyCard("请先登录并选择项目。");return;}
var media=new List<object>(); foreach(object item in Records("library")) if(Api.Str(item,"domain")=="现场影像资料") media.Add(item);
if(media.Count==0) {EmptyCard("当前项目没有独立上传的现场影像。施工日志附件只在施工日志查看。");return;}
// Maps file id to file object; a repeated id keeps the last one.
var data=Api.Obj(this.project); var fileById=new Dictionary<string,object>(); foreach(object f in Api.Arr(data["files"])) fileById[Api.Str(f,"id")]=f;
var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,BackgroundColor=Color.White,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
grid.Columns.Add("discipline","专业"); grid.Columns.Add("record","资料名称"); grid.Columns.Add("creator","上传人"); grid.Columns.Add("name","现场影像原件"); StyleRecordGrid(grid);
// Declared before the button so its lambda captures the variable; it is filled below, before any
// click can happen.
Dictionary<DataGridViewRow,object> mediaRecords=null;
pageActions.Controls.Add(PlainButton("影像记录详情与删除", ()=>{var s=grid.CurrentRow; if(s==null||!mediaRecords.ContainsKey(s)) throw new Exception("请先选择一张现场影像原件。"); this.ShowRecordDetail("library",mediaRecords[s],null,null); return Task.FromResult(0);}));
// Rows for real files carry a Row tag for reading, and every row maps back to its media record.
mediaRecords=new Dictionary<DataGridViewRow,object>(); foreach(object item in media) foreach(object id in Values(Map(item),"files")) { object file; if(fileById.TryGetValue(Scalar(id),out file)) { string fileName=Api.Str(file,"name"); int row=grid.Rows.Add(Api.Str(item,"discipline"),Api.Str(item,"name"),Api.Str(item,"creatorName"),fileName); grid.Rows[row].Tag=new Row{Data=file,Label=fileName}; mediaRecords[grid.Rows[row]]=item;} }
// Placeholder rows have no Row tag, so they cannot be viewed or downloaded, only opened as
// records.
foreach(object item in media) { bool link=false; foreach(object id in Values(Map(item),"files")) if(fileById.ContainsKey(Scalar(id))) link=true; if(!link){int row=grid.Rows.Add(Api.Str(item,"discipline"),Api.Str(item,"name"),Api.Str(item,"creatorName"),"暂无关联原件");mediaRecords[grid.Rows[row]]=item;}}
// Wraps the selected file in a one-item ListBox, since ReadOriginal works from a list selection;
// download picks between viewing and downloading.
Func<bool,Task> read=async (download)=>{ if(grid.SelectedRows.Count==0) throw new Exception("请先选择一张现场影像原件。"); var r=grid.SelectedRows[0].Tag as Row; if(r==null) throw new Exception("该行还没有可下载的影像原件。"); var pick=new ListBox(); pick.Items.Add(r); pick.SelectedIndex=0; await ReadOriginal(pick,this,download); };
pageActions.Controls.Add(PlainButton("查看原件", ()=>read(false))); pageActions.Controls.Add(PlainButton("下载原件", ()=>read(true)));
// File rows open the original; placeholder rows open the record detail.
grid.CellDoubleClick+=async (s,e)=>{if(e.RowIndex<0) return; if(grid.Rows[e.RowIndex].Tag is Row) await read(false); else this.ShowRecordDetail("library",mediaRecords[grid.Rows[e.RowIndex]],null,null);};
// Rows missing from the map give null, so they are treated as having no record.
Func<DataGridViewRow,object> record=row=>mediaRecords.ContainsKey(row)?mediaRecords[row]:null; AddRecordDeletionColumn(grid,"library",record,record,false);
pageBody.Controls.Add(grid); pageIntro.Text="现场影像在当前项目独立上传；双击原件直接查看。施工日志附件只在施工日志查看。";
}

/// <summary>
/// Minimum scroll height is the first fill-docked child's vertical padding plus 180 plus the
/// heights of its top- and bottom-docked children. For example, 16 padding on each side and a
/// 96-pixel action bar give 32+180+96=308. Width stays 0, and the value is assigned only when it
/// changes.
/// </summary>
internal void FitScrollablePage() {
Control fill=null; foreach (Control c in this.pageBody.Controls) if(c.Dock==DockStyle.Fill){fill=c;break;}
int h=0; if(fill!=null){h=fill.Padding.Vertical+180;foreach(Control c in fill.Controls)if(c.Dock==DockStyle.Top||c.Dock==DockStyle.Bottom)h+=c.Height;}
var minimum=new Size(0,h); if(this.pageBody.AutoScrollMinSize!=minimum) this.pageBody.AutoScrollMinSize=minimum;
}
}
}
