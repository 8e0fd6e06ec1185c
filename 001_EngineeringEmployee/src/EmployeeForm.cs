using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Engineering.Employee {
public partial class EmployeeForm : Form {
 /// <summary>
 /// The page index and ticked ids live on the form, so they outlast a single render of the list.
 /// </summary>
 const int DiaryPageSize=10;int diaryPage;readonly HashSet<string> checkedDiaries=new HashSet<string>();
 Api api;Label status;Label scope;FlowLayoutPanel bar;ListBox projects;ListBox tasks;ListBox files;TextBox details;object project;bool busy;string config;bool localHost;bool sessionNotice;bool authenticating;
 Engineering.ClientUi.ClientTray employeeTray;EmployeeUpdates employeeUpdates;LoadDiagnostics.Operation loadPaintPending;System.Windows.Forms.Timer loadPaintDeadline;readonly HashSet<Form> originalReadInFlight;
 readonly Color ink;readonly Color muted;readonly Color blue;readonly Color line;readonly Color canvas;
 ComboBox projectChoice;Label identity;Label pageTitle;Label pageIntro;Panel pageBody;FlowLayoutPanel pageActions;Dictionary<string,Button> navButtons;string currentPage;bool syncingProjects;bool fittingPageActions;bool headingFitQueued;object signedInUser;ContextMenuStrip connectionMenu;ResponsiveWindowLayout adaptiveWindowLayout;
 string stockView;string stockQuery;string stockWarehouse;string stockHandler;string stockFrom;string stockTo;bool financeSubsystem;readonly Color navColor;Button projectSubsystemButton;Button financeSubsystemButton;readonly Dictionary<string,SupplementaryFilters> supplementaryFilters;
 string libraryDomain;string libraryGroup;string libraryCategory;string libraryQuery;string libraryDiscipline;string documentTab;string documentQuery;string documentState;UiSubmission activeSubmission;readonly UiCommandLedger editorCommandLedger;
 void RequireManagedOrdinaryAccount(object target){
  // Guard for every managed-account action. It requires a business administrator, a selected
  // target, a non-admin target, and a target other than the signed-in user. It throws before any
  // prompt or request.
  if(!CanManageBusinessAccounts() || target==null || Convert.ToBoolean(Api.Obj(target)["admin"]) || Api.Str(target,"id")==Api.Str(signedInUser,"id"))throw new Exception("请使用业务管理员账号，选择另一个普通员工账号。");
 }
 /// <summary>
 /// An empty answer cancels. If the host reports the signed-in session as invalidated, the local
 /// session is reset; otherwise only the status line is rebuilt.
 /// </summary>
 async Task ResetManagedAccount(object target){RequireManagedOrdinaryAccount(target);string password=Ask("重置密码","输入 8-1024 字符的新初始密码，用户下次登录后必须修改。",Api.Str(target,"displayName"),true);if(password=="")return;Api.Json result=await JsonTask(()=>api.Request("POST","/api/account/reset",Api.Json.Serialize(new Dictionary<string,object>{{"id",Api.Str(target,"id")},{"password",password}}))) as Api.Json;account.WaitForBackgroundOperation("managed-account-reset");if(Convert.ToBoolean(result["invalidated"]))ResetSession();else status.Text=Api.Str(signedInUser,"displayName")+" · "+scope.Text+(localHost?" · 仅本机访问":"")+(account.CachedCredentialAvailable?" · 最近业务访问仍可暂用":"")+" · 当前账号后台正在清理暂用访问并等待主机确认。";LoadAccounts();MarkProjectSaved();}
 /// <summary>
 /// Sends the enabled state seen in the list as expectedEnabled, together with the flipped value.
 /// The session warning is shown only when disabling.
 /// </summary>
 async Task ToggleManagedAccount(object target){RequireManagedOrdinaryAccount(target);bool enabled=Convert.ToBoolean(Api.Obj(target)["enabled"]);if(MessageBox.Show((enabled?"停用":"启用")+"“"+Api.Str(target,"displayName")+"”？"+(enabled?"停用会立即作废其当前会话、现有签名和项目授权，后续必须由业务管理员重新授权。":""),"确认",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;await JsonTask(()=>api.Request("POST","/api/account/enabled",Api.Json.Serialize(new Dictionary<string,object>{{"id",Api.Str(target,"id")},{"enabled",!enabled},{"expectedEnabled",enabled}})));LoadAccounts();}
 bool CanManageBusinessAccounts(){return BusinessAdminAccess.Allowed(signedInUser);}
 /// <summary>
 /// Non-managers get only the intro text, with no grid or actions. In the state filter, text
 /// containing 停用 shows disabled accounts and text containing 启用 shows enabled ones. Empty text or
 /// text with both shows all accounts; any other text hides every row. The generated password
 /// appears only in the creation message box.
 /// </summary>
 async Task ManageAccounts(){if(!CanManageBusinessAccounts())throw new Exception("恢复机密码、主控登录和审计管理员业务管理者密码均拒绝账号管理；请用独立业务管理员账号登录。");Clear();pageTitle.Text="账户和项目授权";bool canReview=HasRole("manager");pageIntro.Text=canReview?"业务管理员可创建并授权业务员工；监理后台是同一主机的独立入口，业务管理员不能创建或维护该角色账号。账号从主机有效会话验证，项目授权按项目隔离。":"审核员工作由业务主管负责；如需查看，请使用对应业务主管账号。";if(canReview){IEnumerable<object> all=null;FilterBox search=new FilterBox("姓名或用户名"),role=new FilterBox("角色"),state=new FilterBox("停用");Label counts=new Label{AutoSize=true,Padding=new Padding(8)};DataGridView grid=Grid(true,false);grid.Columns.Add("displayName","姓名");grid.Columns.Add("employeeNumber","工号");grid.Columns.Add("username","主机账号");grid.Columns.Add("roleTitle","角色");grid.Columns.Add("enabled","状态");grid.Columns.Add("phoneVerified","手机验证");grid.Columns.Add("projects","项目授权");grid.Columns.Add("pendingTransfer","移交");void RenderAccounts(){grid.Rows.Clear();var values=(all??Enumerable.Empty<object>()).ToArray();var visible=values.Where(x=>Text(x,Api.Str(x,"displayName"),Api.Str(x,"employeeNumber"),Api.Str(x,"username"),Api.Str(x,"roleTitle")).Contains(search.Query)&&(role.Text==""||Api.Str(x,"roleTitle").Contains(role.Text))&&(state.Text==""||(state.Text.Contains("停用")&&!Convert.ToBoolean(Api.Obj(x)["enabled"]))||(state.Text.Contains("启用")&&Convert.ToBoolean(Api.Obj(x)["enabled"])))).ToArray();counts.Text="检索了 "+values.Length+" 个账户，界面显示 "+visible.Length+" 个。";foreach(object r in visible){int i=grid.Rows.Add(new object[]{Api.Str(r,"displayName"),Api.Str(r,"employeeNumber"),Api.Str(r,"username"),Api.Str(r,"roleTitle"),Convert.ToBoolean(Api.Obj(r)["enabled"])?"启用":"停用",Convert.ToBoolean(Api.Obj(r)["phoneVerified"])?"已验证":"未验证",Api.Str(r,"projectAccess"),Api.Str(r,"pendingTransfer")==""?"无挂起":"待承接"});grid.Rows[i].Tag=r;}}search.Box.TextChanged+=delegate{RenderAccounts();};role.Box.TextChanged+=delegate{RenderAccounts();};state.Box.TextChanged+=delegate{RenderAccounts();};Control createButton=PlainButton("创建并授权",async delegate{var f=await FormFields("创建账户并授权项目","由服务器生成工号和随机密码。",new string[]{"姓名","手机号","项目"},null,Text("姓名",""),Text("手机号",""),Items(Projects()));if(f==null)return;object[] created=Map(await JsonTask(()=>api.Request("POST","/api/account","{}")))["created"] as object[];if(project!=null){object now=await JsonTask(()=>api.Request("GET",ProjectPath(),null));SetProject(now);SelectProject(Api.Str(now,"id"));}MessageBox.Show("账户已创建，且已加载所选项目。\n姓名："+Text(f,0).Text+"\n手机号："+Text(f,1).Text+"\n工号："+Api.Str(created[0],"employeeNumber")+"\n主机账号："+Api.Str(created[0],"username")+"\n随机密码："+Api.Str(created[0],"password")+"\n\n请立即线下交付；登录后必须修改密码，关闭或切换窗口后无法再次显示。","账户已创建");LoadAccounts();});pageActions.Controls.Add(createButton);pageActions.Controls.Add(PlainButton("重置密码",()=>ResetManagedAccount(Choice(grid))));pageActions.Controls.Add(PlainButton("启用/停用",()=>ToggleManagedAccount(Choice(grid))));pageActions.Controls.Add(PlainButton("移交工作",()=>TransferManagedAccount(Choice(grid),null)));pageActions.Controls.Add(PlainButton("检索和重命名",()=>RenameManagedAccount(Choice(grid))));pageActions.Controls.Add(PlainButton("删除",()=>DeleteManagedAccount(Choice(grid))));pageActions.Controls.Add(PlainButton("查看移交",()=>ShowAccountTransfers()));FlowLayoutPanel bar=new FlowLayoutPanel{Dock=DockStyle.Top,Height=42,AutoSize=false};bar.Controls.Add(new Label{Text="账户检索",AutoSize=true,Padding=new Padding(0,10,0,0)});bar.Controls.Add(search.Box);bar.Controls.Add(new Label{Text="角色",AutoSize=true,Padding=new Padding(0,10,0,0)});bar.Controls.Add(role.Box);bar.Controls.Add(new Label{Text="状态",AutoSize=true,Padding=new Padding(0,10,0,0)});bar.Controls.Add(state.Box);FlowLayoutPanel footer=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=42,AutoSize=false};footer.Controls.Add(counts);pageBody.Controls.Add(grid);pageBody.Controls.Add(footer);pageBody.Controls.Add(bar);RenderAccounts();}}
 async Task RenameManagedAccount(object target){RequireManagedOrdinaryAccount(target);string name=Ask("检索和重命名","输入新的显示姓名。工号、主机账号、签名和历史记录保持不变。",Api.Str(target,"displayName"));if(name=="")return;await JsonTask(()=>api.Request("POST","/api/account/rename",Api.Json.Serialize(new Dictionary<string,object>{{"id",Api.Str(target,"id")},{"displayName",name}})));LoadAccounts();MarkProjectSaved();}
 /// <summary>
 /// A non-empty custodianId overrides creator. With nobody signed in, the result is always false.
 /// </summary>
 bool AccountResponsible(object r){string c=Api.Str(r,"custodianId");return signedInUser!=null&&(string.IsNullOrEmpty(c)?Api.Str(r,"creator"):c)==Api.Str(signedInUser,"id");}
 /// <summary>
 /// Compares against the actor id captured before an await, so a sign-in change mid-request aborts
 /// the transfer.
 /// </summary>
 void SameTransferActor(string actor){if(signedInUser==null||Api.Str(signedInUser,"id")!=actor)throw new Exception("业务登录身份已变化，请重新读取移交。");}
 /// <summary>
 /// First called with null data. It fetches the host's transfer state for the account, checks that
 /// the signed-in user did not change during the await, then calls itself again with the response.
 /// Managers send kind "assign" with warehouse items; others send "transfer" with vehicles. The
 /// request carries whatever scope the project picker callback last set.
 /// </summary>
 async Task TransferManagedAccount(object target,object data){RequireManagedOrdinaryAccount(target);string actor=Api.Str(signedInUser,"id");if(data==null){Api.Json response=await JsonTask(()=>api.Request("GET","/api/account/transfer?account="+Uri.EscapeDataString(Api.Str(target,"id")),null))as Api.Json;SameTransferActor(actor);await TransferManagedAccount(target,response);return;}bool canAssign=HasRole("manager");string token="";Func<Task> refresh=()=>Task.FromResult(0);Control assignments=BuildActiveProjectAssignments(canAssign?"assign":"transfer",(projectToken,reviewerAccess,done)=>{TaskCompletionSource<bool>finished=done as TaskCompletionSource<bool>;refresh=async()=>{await SilentBoolTask(()=>Api.Json.Serialize(new Dictionary<string,object>{{"kind",canAssign?"assign":"transfer"},{"account",Api.Str(target,"id")},{"scope",projectToken}}),console.NextRead,finished);LoadAccounts();};SelectProject(projectToken);token=projectToken;},"设置活动项目成员");Func<Task> run=()=>{string payload=Api.Json.Serialize(new Dictionary<string,object>{{"kind",canAssign?"assign":"transfer"},{"account",Api.Str(target,"id")},{"scope",token},{"items",Items(Records(canAssign?"warehouse":"vehicles"))},{"records",Records("records")},{"companyItems",Records("companyItems")},{"documents",Records("documents")},{"subcontract_materials",Records("subcontract_materials")}});return RetryBusinessAssignment(()=>Http(()=>Task.FromResult(payload)),()=>api.Request("POST","/api/account/transfer",payload),refresh);};Control body=new Label{Text="在同一项目访问授权中转移当前业务项目访问权，并按目标用户细化移交记录范围，不保存备份副本。业务管理员只能计算差异并写入目标账号，不能读取未授权业务内容。",MaximumSize=new Size(520,0),AutoSize=true,Padding=new Padding(8,8,8,0)};if(assignments==null){MessageBox.Show("目标用户已无项目授权，无法继续移交。","移交");return;}await Run(run,"负责人移交已提交",assignments,body,false,new string[]{"转移项目权限并移交"});}
 async Task DeleteManagedAccount(object target){RequireManagedOrdinaryAccount(target);if(System.Windows.Forms.MessageBox.Show("删除“"+Api.Str(target,"displayName")+"”？若已有操作或项目凭据，主机将拒绝删除。","确认",System.Windows.Forms.MessageBoxButtons.OKCancel)!=System.Windows.Forms.DialogResult.OK)return;await JsonTask(()=>api.Request("POST","/api/account/delete",Api.Json.Serialize(new Dictionary<string,object>{{"id",Api.Str(target,"id")}})));LoadAccounts();}
 /// <summary>
 /// Admins see every tombstone and transfer. Others see only their own tombstones, and only
 /// transfers where they are the recipient or previous holder.
 /// </summary>
 async Task ShowAccountTransfers(){string token=SelectedProjectScope();object data=await JsonTask(()=>api.Request("GET","/api/transfer?scope="+Uri.EscapeDataString(token),null));object tombstone=await JsonTask(()=>api.Request("GET","/api/tombstones?scope="+Uri.EscapeDataString(token),null));var rows=new List<object>();string current=Api.Str(signedInUser,"id");bool admin=signedInUser!=null&&Convert.ToBoolean(Api.Obj(signedInUser)["admin"]);var tombstones=Api.Arr(tombstone).Where(t=>admin||Api.Str(t,"account")==current).Select(t=>new object[]{"删除墓碑",Api.Str(t,"account"),Api.Str(t,"tombstoneScope"),Api.Str(t,"status"),Api.Str(t,"id").Substring(0,8),"检索"+Api.Str(t,"guard").Split('.')[0]+"项",Api.Str(t,"created")+ " → "+(Api.Str(t,"authorized")==""?"未计算":Api.Str(t,"authorized"))}).ToArray();rows.AddRange(Api.Arr(data).Where(t=>admin||Api.Str(t,"recipientId")==current||Api.Str(t,"previousId")==current).Select(t=>new object[]{"移交差异",Api.Str(t,"recipient"),HumanRef(Api.Str(t,"scope")),Api.Str(t,"status"),Api.Str(t,"id").Substring(0,8),"差异"+Api.Str(t,"created.diff").Split('.')[0],Api.Str(t,"created")+" → "+(Api.Str(t,"integrated")==""?"未计算":Api.Str(t,"integrated"))}));rows.AddRange(tombstones);await Run(null,"退出账户前的安全界限",false,new string[]{"差异",ListametMessage(data,tombstone),Sets});}
 /// <summary>
 /// Missing finance data throws, since it means no finance permission; any other missing key yields
 /// an empty array. Finance entries sit under "entries".
 /// </summary>
 object[] Records(string key){RequireProject();Dictionary<string,object> data=Api.Obj(Api.Obj(project)["data"]);if(key=="finance"){if(!data.ContainsKey(key))throw new Exception("没有财务查看权限。");return Api.Arr(Api.Obj(data[key])["entries"]);}if(!data.ContainsKey(key))return new object[0];return Api.Arr(data[key]);}
 /// <summary>
 /// The label falls back from name to title, then number, then date; finance rows take these from
 /// their draft. The first item is preselected when there is one, so Choice fails only on an empty
 /// list.
 /// </summary>
 ComboBox RecordChoices(string key,Func<object,bool> filter=null){ComboBox box=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};foreach(object r in Records(key)){if(filter!=null&&!filter(r))continue;object shown=key=="finance"?Api.Obj(r)["draft"]:r;string label=Api.Str(shown,"name");if(label=="")label=Api.Str(shown,"title");if(label=="")label=Api.Str(shown,"number");if(label=="")label=Api.Str(shown,"date");box.Items.Add(new Row{Data=r,Label=label+" · "+State(Api.Str(r,"status"))+" · "+Api.Str(r,"id")});}if(box.Items.Count>0)box.SelectedIndex=0;return box;}
 object Choice(ComboBox c){Row row=c.SelectedItem as Row;if(row==null)throw new Exception("没有可选记录。");return row.Data;}
 object PickRecord(string key,string title){ComboBox choices=RecordChoices(key);if(!FormFields(title,"选择主机返回的已有记录。",new string[]{"记录"},new Control[]{choices}))return null;return Choice(choices);}
 string Id(object row){return Api.Str(row,"id");}
 /// <summary>
 /// EndEdit commits the cell still being edited before the rows are read. The trailing new-row
 /// placeholder is skipped. Names are trimmed but values are not, and empty cells become empty
 /// strings. An empty or duplicate name throws; cancelling returns null.
 /// </summary>
 Dictionary<string,object> EditFields(object existing){DataGridView grid=new DataGridView{Height=280,AllowUserToAddRows=true,AllowUserToDeleteRows=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};grid.Columns.Add("key","字段名称");grid.Columns.Add("value","填写内容");if(existing!=null)foreach(KeyValuePair<string,object> pair in Api.Obj(existing))grid.Rows.Add(pair.Key,Convert.ToString(pair.Value));if(!FormFields("编辑资料内容","保存保留历史；固定版本的修改由主机审核状态约束。",new string[]{"资料字段"},new Control[]{grid}))return null;grid.EndEdit();var fields=new Dictionary<string,object>();foreach(DataGridViewRow row in grid.Rows){if(row.IsNewRow)continue;string name=Convert.ToString(row.Cells[0].Value).Trim();string value=Convert.ToString(row.Cells[1].Value);if(name=="")throw new Exception("字段名称不能为空。");if(fields.ContainsKey(name))throw new Exception("字段名称重复。");fields.Add(name,value);}return fields;}
 string DiaryTitle(object d){string t=Api.Str(d,"title");return t==""?Api.Str(d,"discipline")+"施工日志 · "+Api.Str(d,"date"):t;}
 /// <summary>
 /// &amp;&amp; binds tighter than ||, so managers can always edit. Executors can create a diary
 /// (null) or edit one they are responsible for.
 /// </summary>
 bool DiaryCanEdit(object d){return HasRole("manager")||HasRole("executor")&&(d==null||(signedInUser!=null&&AccountResponsible(d)));}
 /// <summary>
 /// Extension matching ignores case; a name without an extension falls into 其他.
 /// </summary>
 string DiaryCategory(object f){string x=Path.GetExtension(Api.Str(f,"name")).ToLowerInvariant();if(new[] {".png",".jpg",".jpeg",".gif",".webp",".bmp",".heic"}.Contains(x))return "图片";if(new[] {".mp4",".mov",".webm",".3gp",".mkv"}.Contains(x))return "视频";if(new[] {".docx",".doc",".xlsx",".xls",".pdf",".txt",".csv",".pptx",".md",".json"}.Contains(x))return "文档";return "其他";}
 /// <summary>
 /// Lists diaries newest date first, with ties broken by creation time, ten per page. The page
 /// count is a ceiling division floored at one: 23 matches give (23+9)/10 = 3 pages, and no matches
 /// still give 1. So diaryPage is clamped whenever a filter shrinks the list, and every filter
 /// change returns to the first page. Thumbnails held by the old rows are disposed before the rows
 /// are cleared, because each cell owns its bitmap. Ticks are kept by diary id in checkedDiaries,
 /// so they survive paging and filtering. A dirty checkbox is committed at once, so the tick is
 /// recorded without leaving the cell. Only the tick column is editable, and double-clicking it
 /// does not open the detail. The grid is added before the footer and bar so the docked edges are
 /// laid out first and the grid fills what remains. The day filter compares the stored date string
 /// against yyyy-MM-dd.
 /// </summary>
 void ShowDiaryList(){RequireProject();if(DiaryCanEdit(null))pageActions.Controls.Add(PlainButton("填写施工日志",()=>EditDiary(null)));object[] all=Records("diaries").OrderByDescending(x=>Api.Str(x,"date")).ThenByDescending(x=>Api.Str(x,"created")).ToArray();var panel=new Panel{Dock=DockStyle.Fill,BackColor=canvas};var bar=new FlowLayoutPanel{Dock=DockStyle.Top,Height=55};var search=new TextBox{Width=200};var category=Options(new string[]{"全部专业","土建","机电","矿建","通用"});category.Width=130;var day=new DateTimePicker{ShowCheckBox=true,Checked=false,Format=DateTimePickerFormat.Short,Width=140};bar.Controls.Add(new Label{Text="查找",AutoSize=true,Padding=new Padding(0,9,0,0)});bar.Controls.Add(search);bar.Controls.Add(category);bar.Controls.Add(day);var grid=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White};grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="selected",HeaderText="选择",FillWeight=35});grid.Columns.Add(new DataGridViewImageColumn{Name="photo",HeaderText="照片",ImageLayout=DataGridViewImageCellLayout.Zoom,FillWeight=55,DefaultCellStyle=new DataGridViewCellStyle{NullValue=null}});grid.Columns.Add("name","名称 / 日期");grid.Columns.Add("discipline","专业");grid.Columns.Add("recorder","当日记录人");grid.Columns.Add("status","状态");grid.Columns.Add("files","附件");StyleRecordGrid(grid);grid.Columns["selected"].AutoSizeMode=DataGridViewAutoSizeColumnMode.ColumnHeader;grid.Columns["photo"].AutoSizeMode=DataGridViewAutoSizeColumnMode.ColumnHeader;grid.Columns["photo"].MinimumWidth=80;grid.Columns["name"].FillWeight=180;grid.Columns["recorder"].FillWeight=120;foreach(DataGridViewColumn column in grid.Columns)column.ReadOnly=column.Name!="selected";var footer=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=55};var previous=new Button{Text="上一页",AutoSize=true};var next=new Button{Text="下一页",AutoSize=true};var count=new Label{AutoSize=true,Padding=new Padding(8)};footer.Controls.Add(previous);footer.Controls.Add(count);footer.Controls.Add(next);footer.Controls.Add(PlainButton("查看所选日志",()=>{var row=grid.CurrentRow;if(row==null)throw new Exception("请选择一条日志。");ShowDiaryDetail(row.Tag);return Task.FromResult(0);}));Action render=new Action(delegate(){object[] visible=all.Where(d=>(category.SelectedIndex==0||Api.Str(d,"discipline")==category.Text)&&(!day.Checked||Api.Str(d,"date")==day.Value.ToString("yyyy-MM-dd"))&&(search.Text==""||(DiaryTitle(d)+Api.Json.Serialize(Map(d).ContainsKey("fields")?Map(d)["fields"]:null)).Contains(search.Text))).ToArray();int pages=Math.Max(1,(visible.Length+DiaryPageSize-1)/DiaryPageSize);diaryPage=Math.Min(diaryPage,pages-1);foreach(DataGridViewRow oldRow in grid.Rows){Image old=oldRow.Cells[1].Value as Image;if(old!=null)old.Dispose();}grid.Rows.Clear();foreach(object d in visible.Skip(diaryPage*DiaryPageSize).Take(DiaryPageSize)){var map=Map(d);var f=map.ContainsKey("fields")?Map(map["fields"]):new Dictionary<string,object>();int index=grid.Rows.Add(checkedDiaries.Contains(Id(d)),null,DiaryTitle(d)+"\n"+ReadableDate(Api.Str(d,"created")),Api.Str(d,"discipline"),Api.Str(f,"当日记录人")==""?"未填写":Api.Str(f,"当日记录人"),Api.Str(d,"reviewStatus")==""?(Api.Str(d,"status")==""?"未提供":State(Api.Str(d,"status"))):Api.Str(d,"reviewStatus"),Values(map,"files").Length);grid.Rows[index].Tag=d;grid.Rows[index].Height=64;var row=grid.Rows[index];var ids=new HashSet<string>(Values(Map(d),"files").Select(Scalar));object image=Api.Arr(Map(project)["files"]).FirstOrDefault(x=>ids.Contains(Id(x))&&DiaryCategory(x)=="图片");if(image!=null)LoadDiaryThumbnail(grid,row,image);}previous.Enabled=diaryPage>0;next.Enabled=diaryPage<pages-1;count.Text=(diaryPage+1)+" / "+pages+" · "+visible.Length+" 条 · 已勾选 "+checkedDiaries.Count+" 条";});grid.CurrentCellDirtyStateChanged+=delegate{if(grid.IsCurrentCellDirty)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};grid.CellValueChanged+=delegate(object s,DataGridViewCellEventArgs e){if(e.RowIndex<0||e.ColumnIndex!=0||grid.Rows[e.RowIndex].Tag==null)return;string id=Id(grid.Rows[e.RowIndex].Tag);if(Convert.ToBoolean(grid.Rows[e.RowIndex].Cells[0].Value))checkedDiaries.Add(id);else checkedDiaries.Remove(id);count.Text=count.Text.Split('·')[0]+" · 已勾选 "+checkedDiaries.Count+" 条";};grid.CellDoubleClick+=delegate(object s,DataGridViewCellEventArgs e){if(e.RowIndex>=0&&e.ColumnIndex!=0)ShowDiaryDetail(grid.Rows[e.RowIndex].Tag);};previous.Click+=delegate{diaryPage--;render();};next.Click+=delegate{diaryPage++;render();};search.TextChanged+=delegate{diaryPage=0;render();};category.SelectedIndexChanged+=delegate{diaryPage=0;render();};day.ValueChanged+=delegate{diaryPage=0;render();};panel.Controls.Add(grid);panel.Controls.Add(footer);panel.Controls.Add(bar);pageBody.Controls.Add(panel);AddRecordListDeletion(grid,"diaries");render();pageIntro.Text="实际日志与当日记录人；未提供的状态不推定为正常。勾选后逐条选择导出。";}
 /// <summary>
 /// Runs unobserved, so any download or decode failure is swallowed and the cell stays blank. By
 /// the time the image arrives the page may have been re-rendered, so it is placed only if the form
 /// is still open and the row still sits at its index in this grid. The loaded image is copied into
 /// a new Bitmap and disposed. The copy belongs to the cell and is disposed on the next render.
 /// HEIC files are fetched through the thumbnail path rather than the file path.
 /// </summary>
 async void LoadDiaryThumbnail(DataGridView grid,DataGridViewRow row,object file){try{Image image=await Load(()=>Api.RefreshCache(api.DownloadBytes(Path.GetExtension(Api.Str(file,"name")).ToLowerInvariant()==".heic"?ThumbnailPath(file):FilePath(file)),file));if(IsDisposed||row.Index<0||grid.Rows[row.Index]!=row)return;var copy=new Bitmap(image);image.Dispose();row.Cells[1].Value=copy;}catch{}}
}
}
