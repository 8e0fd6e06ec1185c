using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Engineering.Employee {
public partial class EmployeeForm : Form {
 /// <summary>
 /// The main window: menu, subsystem header, project bar, page navigation, page header with its
 /// actions, page body and status line.
 /// </summary>
 void BuildReferenceLayout(){
  SuspendLayout();
  status=new Label{Dock=DockStyle.Bottom,Height=30,Padding=new Padding(12,6,12,0),ForeColor=muted,BackColor=Color.White,AutoEllipsis=true};
  scope=new Label{AutoSize=true,ForeColor=muted,Padding=new Padding(12,8,0,0)};
  identity=new Label{AutoSize=true,ForeColor=ink,Padding=new Padding(12,8,0,0),Text="尚未登录"};
  bar=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=new Padding(12,0,0,0)};
  projects=new ListBox{DisplayMember="Label"};files=new ListBox{DisplayMember="Label"};
  tasks=new ListBox{DisplayMember="Label",IntegralHeight=false};tasks.SelectedIndexChanged+=(s,e)=>ShowTask();
  details=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.White};
  projectChoice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=280,DisplayMember="Label"};projectChoice.SelectedIndexChanged+=ProjectChanged;
  var strip=new FlowLayoutPanel{Dock=DockStyle.Top,Height=48,Padding=new Padding(16,8,12,0),BackColor=Color.White,WrapContents=false};
  strip.Controls.Add(new Label{Text="当前项目",AutoSize=true,Padding=new Padding(0,8,0,0),ForeColor=muted});strip.Controls.Add(projectChoice);strip.Controls.Add(bar);strip.Controls.Add(identity);strip.Controls.Add(scope);
  Add("刷新项目",LoadProjects);
  var sidebar=new Panel{Dock=DockStyle.Left,Width=232,BackColor=navColor,Padding=new Padding(12)};
  var nav=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};
  navButtons=new Dictionary<string,Button>();
  foreach(var page in new[]{"项目看板","我的工作","甲方协同","现场影像","施工日志","资料事项","专业资料库","物资仓库","人员安全档案","已发布财务摘要","财务核算","设置"}){
   var key=page;var b=new Button{Text=page,Height=42,Width=200,FlatStyle=FlatStyle.Flat,ForeColor=Color.White,BackColor=navColor,TextAlign=ContentAlignment.MiddleLeft};b.FlatAppearance.BorderSize=0;
   b.Click+=(s,e)=>{if(busy)return;currentPage=key;RenderReferencePage();};navButtons[key]=b;nav.Controls.Add(b);}
  sidebar.Controls.Add(nav);
  var main=new Panel{Dock=DockStyle.Fill,BackColor=canvas};
  var top=new TableLayoutPanel{Dock=DockStyle.Top,Height=96,ColumnCount=2,RowCount=1};top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,340));top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  var header=new Panel{Dock=DockStyle.Fill};
  pageTitle=new Label{Dock=DockStyle.Top,Height=40,Font=new Font(Font.FontFamily,16F,FontStyle.Bold),ForeColor=ink};
  pageIntro=new Label{Dock=DockStyle.Fill,ForeColor=muted};
  header.Controls.Add(pageIntro);header.Controls.Add(pageTitle);
  pageActions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.LeftToRight,WrapContents=true};
  top.Controls.Add(header,0,0);top.Controls.Add(pageActions,1,0);
  pageBody=new Panel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(0,8,0,0)};
  main.Controls.Add(pageBody);main.Controls.Add(top);
  var menu=new MenuStrip{Dock=DockStyle.Top};var connection=new ContextMenuStrip();
  connection.Items.Add("登录",null,RunLogin);connection.Items.Add("切换账号",null,RunOperationalAccountSwitch);connection.Items.Add("修改密码",null,RunPasswordChange);connection.Items.Add("退出账号",null,RunLogout);
  if(localHost){connection.Items.Add("业务管理员忘记密码",null,RunRecovery);connection.Items.Add("保管业务恢复凭据",null,RunIssueRecovery);}
  else{Item(connection,"导入个人接入邀请",ImportInvite);Item(connection,"核对设备登记状态",DeviceStatus);connection.Items.Add("私人网络设置",null,RunPrivateSettings);}
  connection.Items.Add("待核对操作（防重复提交）",null,RunReviewPending);
  menu.Items.Add(new ToolStripMenuItem("登录与连接"){DropDown=connection});
  Controls.Add(main);Controls.Add(sidebar);Controls.Add(strip);Controls.Add(status);
  BuildSubsystemHeader();
  Controls.Add(menu);MainMenuStrip=menu;
  currentPage="项目看板";ApplySubsystem();
  AttachResponsiveLayout(sidebar,main,top);
  Resize+=(s,e)=>{if(WindowState==FormWindowState.Minimized)LoadDiagnostics.Background();};
  // Mono keeps a closed message box among its owner's OwnedForms; dropping closed ones when idle, and
  // after an error notice, lets the open-editor checks (switch, exit, tray, update banner) see only
  // windows still shown.
  Application.Idle+=DropClosedOwnedForms;FormClosed+=(s,e)=>Application.Idle-=DropClosedOwnedForms;
  RenderReferencePage();
  ResumeLayout();
 }
 /// <summary>
 /// Grows the page header so the wrapped page actions and the intro both fit. Queued once per layout.
 /// </summary>
 void RequestFitPageActions(Panel header){
  if(headingFitQueued||!IsHandleCreated)return;headingFitQueued=true;
  BeginInvoke((Action)delegate{headingFitQueued=false;var top=header.Parent as TableLayoutPanel;if(fittingPageActions||top==null||header.IsDisposed)return;fittingPageActions=true;
   try{int actions=pageActions.GetPreferredSize(new Size(Math.Max(1,pageActions.Width),0)).Height;int text=pageTitle.Height+pageIntro.GetPreferredSize(new Size(Math.Max(1,header.Width),0)).Height;int height=Math.Max(96,Math.Max(actions,text)+8);if(top.Height!=height)top.Height=height;}
   finally{fittingPageActions=false;}});
 }
 /// <summary>
 /// The project choice mirrors the project list, and both select the loaded project.
 /// </summary>
 void SyncProjectChoices(){
  syncingProjects=true;
  try{projectChoice.Items.Clear();int selected=-1;for(int i=0;i<projects.Items.Count;i++){var row=(Row)projects.Items[i];projectChoice.Items.Add(row);if(project!=null&&Id(row.Data)==Id(project))selected=i;}projects.SelectedIndex=selected;projectChoice.SelectedIndex=selected;}
  finally{syncingProjects=false;}
 }
 /// <summary>
 /// Shows who is signed in; the account name also keys this account's pending-operation records.
 /// </summary>
 void SetReferenceIdentity(object user){
  signedInUser=user;api.BusinessIdentity=Api.Str(user,"username");
  identity.Text="当前账号："+Api.Str(user,"name")+" · "+Api.Str(user,"username")+(BusinessAdminAccess.Allowed(user)?" · 业务管理员":"");
 }
 /// <summary>
 /// The loaded project at a glance: its tasks by state, the account's open tasks and the records.
 /// </summary>
 void ShowProjectDashboard(){
  var data=Map(Map(project)["data"]);var tasks=Values(data,"tasks");string user=ModuleUser();
  var text=new StringBuilder(Api.Str(project,"name")+" · 版本 "+Api.Str(project,"revision")+"\r\n\r\n");
  text.AppendLine("事项 "+tasks.Length+" 项"+(tasks.Length==0?"":"："+string.Join("，",tasks.GroupBy(t=>State(Api.Str(t,"status"))).Select(g=>g.Key+" "+g.Count()))));
  text.AppendLine("本人负责且未闭环 "+tasks.Count(t=>Api.Str(t,"owner")==user&&Api.Str(t,"status")!="closed")+" 项");
  foreach(var part in new[]{new[]{"diaries","施工日志"},new[]{"submissions","甲方提交"},new[]{"documents","任务资料"},new[]{"library","专业资料"},new[]{"acceptances","验收申请"},new[]{"stockDocuments","库存单据"}})text.AppendLine(part[1]+" "+Values(data,part[0]).Length+" 条");
  text.AppendLine("\r\n项目成员 "+Values(Map(project),"members").Length+" 人；本账号项目角色："+(ModuleRoles().Length==0?"无":string.Join("、",ModuleRoles().Select(r=>ScopedAuthorizationText.Label("roles",r)))));
  pageIntro.Text="当前项目概况，只统计本账号获授权的内容。";
  pageBody.Controls.Add(new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.White,Text=text.ToString()});
 }
 void InitializeEmployeeUpdates(){employeeUpdates=new EmployeeUpdates(this,()=>OwnedForms.Length==0);}
 Task CheckEmployeeUpdates(){employeeUpdates.Check(true);return Task.FromResult(0);}
 /// <summary>
 /// After an operation the page is prepared; the next paint of the window, or 5 s without one,
 /// closes the load sample.
 /// </summary>
 void PrepareLoadPaint(LoadDiagnostics.Operation operation){
  if(operation==null)return;LoadDiagnostics.UiPrepared(operation);if(!LoadDiagnostics.IsPending(operation))return;
  CloseLoadCheck();loadPaintPending=operation;long start=LoadDiagnostics.Timestamp();PaintEventHandler painted=null;
  painted=(s,e)=>{Paint-=painted;if(loadPaintPending!=operation)return;LoadDiagnostics.PaintObserved(operation,LoadDiagnostics.Elapsed(start,LoadDiagnostics.Timestamp()));CloseLoadCheck();};
  Paint+=painted;Invalidate();
  loadPaintDeadline=new System.Windows.Forms.Timer{Interval=5000};loadPaintDeadline.Tick+=(s,e)=>{Paint-=painted;LoadDiagnostics.NoFrame(operation,2);CloseLoadCheck();};loadPaintDeadline.Start();
 }
 /// <summary>
 /// Ends any load sample still waiting for a paint; it is recorded as without a frame.
 /// </summary>
 void CloseLoadCheck(){if(loadPaintPending!=null)LoadDiagnostics.NoFrame(loadPaintPending,6);loadPaintPending=null;if(loadPaintDeadline!=null){loadPaintDeadline.Dispose();loadPaintDeadline=null;}}
 Button LoadCheckSettingsButton(){
  return PlainButton("加载耗时检查",()=>{var choice=Options("查看最近一次结果","采样下一次操作","复制完整报告");
   if(FormFields("加载耗时检查",LoadDiagnostics.Summary(),new[]{"操作"},choice)){
    if(choice.SelectedIndex==1)status.Text=LoadDiagnostics.Arm()?"已准备采样下一次操作，请正常打开或刷新一个页面。":"正在采样，请稍后再试。";
    else if(choice.SelectedIndex==2){Clipboard.SetText(LoadDiagnostics.Report());status.Text="加载检查报告已复制。";}
    else MessageBox.Show(this,LoadDiagnostics.Summary(),"加载耗时检查");}
   return Task.FromResult(0);});
 }
 static string DisplayError(Exception error){return Engineering.ClientUi.UiText.Friendly(error);}
 void NoticeAppError(string text){MessageBox.Show(text,"工程协同 · 员工端",MessageBoxButtons.OK,MessageBoxIcon.Warning);DropClosedOwnedForms(this,EventArgs.Empty);}
 void DropClosedOwnedForms(object sender,EventArgs e){foreach(var owned in OwnedForms)if(!owned.Visible)RemoveOwnedForm(owned);}
 /// <summary>
 /// After a local sign-in, account management opens for a business administrator only.
 /// </summary>
 async void OpenAdmin(){if(CanManageBusinessAccounts())await Run(ManageAccounts);}
 Task<bool> RemoteLogout(CancellationToken token){return api.LogoutForApplicationExit(token);}
 Task RecoverAccount(){return SingleUsernameCredentialForm(ChangePassword);}
 /// <summary>
 /// Runs a dialog button's action with the button disabled; its error shows over the dialog.
 /// </summary>
 async Task ButtonAction(Button button,Form owner,Func<Task> action){
  button.Enabled=false;
  try{await action();}
  catch(Exception error){var failure=error as ApiFailure;if(failure!=null&&failure.StatusCode==401){if(!owner.IsDisposed)owner.Close();SessionExpired();return;}status.Text="未完成："+error.Message;MessageBox.Show(owner.IsDisposed?(IWin32Window)this:owner,DisplayError(error),"操作未完成",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);}
  finally{if(!button.IsDisposed)button.Enabled=true;}
 }
 sealed class PendingReview{public EmployeeForm form;public UiPendingJournal journal;}
 PendingReview pendingReview;
 /// <summary>
 /// Writes of this host whose outcome was never confirmed: each may be checked read-only in its
 /// project and, once checked by its own account, released.
 /// </summary>
 Task ReviewPendingOperations(){
  var journal=new UiPendingJournal(api.PendingStoragePath??UiPendingJournal.DefaultPath);pendingReview=new PendingReview{form=this,journal=journal};
  using(var form=new ResponsiveForm{Text="待核对操作（防重复提交）",Size=new Size(820,520),StartPosition=FormStartPosition.CenterParent,Font=Font}){
   var list=new ListBox{Dock=DockStyle.Fill,DisplayMember="Label"};
   foreach(var p in journal.ForHost(api))list.Items.Add(new Row{Data=p,Label=p.account+" · "+p.action+(p.project==""?"":" · 项目 "+p.project)+" · "+p.requestId});
   var hint=new Label{Dock=DockStyle.Top,Height=70,Padding=new Padding(12),Text=list.Items.Count==0?"本机没有待核对的操作。":"以下写入已经发出但结果未确认，相同操作暂不能再次提交。请在原项目只读核对正式记录，确认后由原账号解除本机登记。"};
   var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=60,Padding=new Padding(8)};
   var check=new Button{Text="只读刷新原项目",AutoSize=true};check.Click+=async(s,e)=>await RefreshPendingProjectAsync(list,form);
   var release=new Button{Text="已核对，解除本机登记",AutoSize=true};release.Click+=(s,e)=>RecoverPendingReviews(list,form);
   buttons.Controls.Add(check);buttons.Controls.Add(release);form.Controls.Add(list);form.Controls.Add(hint);form.Controls.Add(buttons);form.ShowDialog(this);
  }
  return Task.FromResult(0);
 }
}
}
