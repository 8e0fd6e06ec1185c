/*
 * Part of the employee form that covers three areas: account-administration wrappers, record
 * pickers and the paged construction diary list. The wrappers check or pass on actions against
 * business accounts. The pickers read record collections out of the loaded project and turn them
 * into choice boxes or editable field maps. Records is the shared entry point: it requires a
 * loaded project and reads that project's "data" map. The diary list keeps its page number and
 * checked ids in form fields, so a checked diary stays checked across paging, filtering and
 * rebuilding the list.
 */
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
 /// diaryPage and checkedDiaries live on the form, not inside ShowDiaryList. An id stays in
 /// checkedDiaries when its row leaves the current page or filter, and the footer count reports the
 /// whole set.
 /// </summary>
 const int DiaryPageSize=10;int diaryPage;readonly HashSet<string> checkedDiaries=new HashSet<string>();
 /// <summary>
 /// project holds the loaded project object: Records reads its "data" map, and the diary list looks
 /// up thumbnails in its "files" array.
 /// </summary>
 Api api;Label status;Label scope;FlowLayoutPanel bar;ListBox projects;ListBox tasks;ListBox files;TextBox details;object project;bool busy;string config;bool localHost;bool sessionNotice;bool authenticating;
 Engineering.ClientUi.ClientTray employeeTray;EmployeeUpdates employeeUpdates;LoadDiagnostics.Operation loadPaintPending;System.Windows.Forms.Timer loadPaintDeadline;readonly HashSet<Form> originalReadInFlight=new HashSet<Form>();
 /// <summary>
 /// Shared palette; canvas is the background of the diary panel.
 /// </summary>
 readonly Color ink=Color.FromArgb(16,39,68);readonly Color muted=Color.FromArgb(91,111,132);readonly Color blue=Color.FromArgb(37,99,235);readonly Color line=Color.FromArgb(215,225,237);readonly Color canvas=Color.FromArgb(243,246,250);
 /// <summary>
 /// signedInUser is compared by its "id" in the access checks below; when it is null,
 /// AccountResponsible returns false.
 /// </summary>
 ComboBox projectChoice;Label identity;Label pageTitle;Label pageIntro;Panel pageBody;FlowLayoutPanel pageActions;Dictionary<string,Button> navButtons;string currentPage;bool syncingProjects;bool fittingPageActions;bool headingFitQueued;object signedInUser;ContextMenuStrip connectionMenu;ResponsiveWindowLayout adaptiveWindowLayout;
 string stockView="material";string stockQuery="";string stockWarehouse="all";string stockHandler="";string stockFrom="";string stockTo="";bool financeSubsystem;readonly Color navColor=Color.FromArgb(19,47,71);Button projectSubsystemButton;Button financeSubsystemButton;readonly Dictionary<string,SupplementaryFilters> supplementaryFilters=new Dictionary<string,SupplementaryFilters>();
 string libraryDomain="all";string libraryGroup="all";string libraryCategory="all";string libraryQuery="";string libraryDiscipline="all";string documentTab="documents";string documentQuery="";string documentState="all";UiSubmission activeSubmission;readonly UiCommandLedger editorCommandLedger=new UiCommandLedger();
 /// <summary>
 /// Throws unless the signed-in user may manage business accounts and the target is a non-null
 /// ordinary account other than the signed-in one. Every failing case gives the same message.
 /// </summary>
 void RequireManagedOrdinaryAccount(object target){
  if(!CanManageBusinessAccounts() || target==null || BusinessAdminAccess.Allowed(target) || Api.Str(target,"id")==Api.Str(signedInUser,"id"))throw new Exception("请使用业务管理员账号，选择另一个普通员工账号。");
 }
 /// <summary>
 /// An empty answer cancels. The new initial password must be changed at the account's next sign-in.
 /// </summary>
 async Task ResetManagedAccount(object target){RequireManagedOrdinaryAccount(target);string password=Input("重置密码","输入 8-1024 字符的新初始密码，用户下次登录后必须修改。",true);if(string.IsNullOrEmpty(password))return;await CallForEditor("/api/admin",new{action="user.reset",id=Api.Str(target,"id"),password=password});status.Text="“"+Api.Str(target,"name")+"”的初始密码已重置，下次登录后必须修改。";}
 /// <summary>
 /// Flips the account's active state through the administration service.
 /// </summary>
 Task ToggleManagedAccount(object target){return ToggleAccountActive(target);}
 bool CanManageBusinessAccounts(){return BusinessAdminAccess.Allowed(signedInUser);}
 /// <summary>
 /// The responsible party is custodianId, falling back to creator when custodianId is empty. For
 /// example, custodianId "" with creator "u7" and signed-in id "u7" gives true; a non-empty
 /// custodianId "u8" gives false for the same user, whoever the creator is.
 /// </summary>
 bool AccountResponsible(object r){string custodian=Api.Str(r,"custodianId");return signedInUser!=null&&(string.IsNullOrEmpty(custodian)?Api.Str(r,"creator"):custodian)==Api.Str(signedInUser,"id");}
 /// <summary>
 /// Throws when nobody is signed in or the signed-in id differs from the actor that started the
 /// transfer.
 /// </summary>
 void SameTransferActor(string actor){if(signedInUser==null||Api.Str(signedInUser,"id")!=actor)throw new Exception("业务登录身份已变化，请重新读取移交。");}
 /// <summary>
 /// Starts or cancels a responsibility transfer of a disabled account.
 /// </summary>
 Task TransferManagedAccount(object target,object data){return TransferAccount(target,data);}
 Task DeleteManagedAccount(object target){return DeleteEmployee(target);}
 /// <summary>
 /// Transfers addressed to the signed-in account, to accept or decline.
 /// </summary>
 Task ShowAccountTransfers(){return AcceptTransfer();}
 /// <summary>
 /// The "finance" key is handled differently: if it is missing, a permission error is thrown, and
 /// its rows live under a nested "entries" array. Any other missing key yields an empty array
 /// instead.
 /// </summary>
 object[] Records(string key){RequireProject();Dictionary<string,object> data=Api.Obj(Api.Obj(project)["data"]);if(key=="finance"){if(!data.ContainsKey(key))throw new Exception("没有财务查看权限。");return Api.Arr(Api.Obj(data[key])["entries"]);}if(!data.ContainsKey(key))return new object[0];return Api.Arr(data[key]);}
 /// <summary>
 /// The label falls back from name to title to number to date, then adds status and id. For
 /// example, a record with no name, title "A", status "s" and id "9" shows "A · State(s) · 9". For
 /// finance rows the label text comes from the entry's "draft" object, but status and id come from
 /// the entry itself. The first item is preselected, so Choice only throws on an empty list.
 /// </summary>
 ComboBox RecordChoices(string key,Func<object,bool> filter=null){ComboBox box=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};foreach(object r in Records(key)){if(filter!=null&&!filter(r))continue;object shown=key=="finance"?Api.Obj(r)["draft"]:r;string label=Api.Str(shown,"name");if(label=="")label=Api.Str(shown,"title");if(label=="")label=Api.Str(shown,"number");if(label=="")label=Api.Str(shown,"date");box.Items.Add(new Row{Data=r,Label=label+" · "+State(Api.Str(r,"status"))+" · "+Api.Str(r,"id")});}if(box.Items.Count>0)box.SelectedIndex=0;return box;}
 /// <summary>
 /// Throws when nothing is selected, which in practice means the box had no items.
 /// </summary>
 object Choice(ComboBox c){Row row=c.SelectedItem as Row;if(row==null)throw new Exception("没有可选记录。");return row.Data;}
 /// <summary>
 /// Returns null when the dialog is cancelled.
 /// </summary>
 object PickRecord(string key,string title){ComboBox choices=RecordChoices(key);if(!FormFields(title,"选择主机返回的已有记录。",new string[]{"记录"},new Control[]{choices}))return null;return Choice(choices);}
 string Id(object row){return Api.Str(row,"id");}
 /// <summary>
 /// Existing values are shown through Convert.ToString, so non-string values come back as text.
 /// EndEdit commits a cell still being typed before the rows are read. Names are trimmed but values
 /// are not. The placeholder new row is skipped, and a blank or duplicate name throws rather than
 /// being dropped. A cancelled dialog returns null.
 /// </summary>
 Dictionary<string,object> EditFields(object existing){DataGridView grid=new DataGridView{Height=280,AllowUserToAddRows=true,AllowUserToDeleteRows=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};grid.Columns.Add("key","字段名称");grid.Columns.Add("value","填写内容");if(existing!=null)foreach(KeyValuePair<string,object> pair in Api.Obj(existing))grid.Rows.Add(pair.Key,Convert.ToString(pair.Value));if(!FormFields("编辑资料内容","保存保留历史；固定版本的修改由主机审核状态约束。",new string[]{"资料字段"},new Control[]{grid}))return null;grid.EndEdit();var fields=new Dictionary<string,object>();foreach(DataGridViewRow row in grid.Rows){if(row.IsNewRow)continue;string name=Convert.ToString(row.Cells[0].Value).Trim();string value=Convert.ToString(row.Cells[1].Value);if(name=="")throw new Exception("字段名称不能为空。");if(fields.ContainsKey(name))throw new Exception("字段名称重复。");fields.Add(name,value);}return fields;}
 /// <summary>
 /// A missing title is built from discipline and date; for example, discipline X and date D give
 /// "X施工日志 · D".
 /// </summary>
 string DiaryTitle(object d){string t=Api.Str(d,"title");return t==""?Api.Str(d,"discipline")+"施工日志 · "+Api.Str(d,"date"):t;}
 /// <summary>
 /// &amp;&amp; binds tighter than ||, so a manager can always edit. An executor can create a diary
 /// (d is null) or edit one they are responsible for.
 /// </summary>
 bool DiaryCanEdit(object d){return HasRole("manager")||HasRole("executor")&&(d==null||(signedInUser!=null&&AccountResponsible(d)));}
 /// <summary>
 /// Sorts files by lowercase extension into categories; a missing or unknown extension falls into
 /// the last category. The diary list uses only the image category, to choose a thumbnail.
 /// </summary>
 string DiaryCategory(object f){string x=Path.GetExtension(Api.Str(f,"name")).ToLowerInvariant();if(new[] {".png",".jpg",".jpeg",".gif",".webp",".bmp",".heic"}.Contains(x))return "图片";if(new[] {".mp4",".mov",".webm",".3gp",".mkv"}.Contains(x))return "视频";if(new[] {".docx",".doc",".xlsx",".xls",".pdf",".txt",".csv",".pptx",".md",".json"}.Contains(x))return "文档";return "其他";}
 /// <summary>
 /// Diaries are sorted newest date first, then newest created. On each run, render filters by
 /// discipline (index 0 means all), an optional checked date and a substring of the title plus the
 /// serialized fields. Page count rounds up with a minimum of one: 23 visible rows give (23+9)/10=3
 /// pages, and 0 give 1. diaryPage is clamped so a narrower filter never leaves an empty page. Old
 /// thumbnails are disposed before rows are cleared. Checkbox edits are committed at once so
 /// CellValueChanged fires on click. The grid is added before the footer and bar so its Fill dock
 /// takes the leftover space.
 /// </summary>
 void ShowDiaryList(){RequireProject();if(DiaryCanEdit(null))pageActions.Controls.Add(PlainButton("填写施工日志",()=>DiaryForm(null)));object[] all=Records("diaries").OrderByDescending(x=>Api.Str(x,"date")).ThenByDescending(x=>Api.Str(x,"created")).ToArray();var panel=new Panel{Dock=DockStyle.Fill,BackColor=canvas};var bar=new FlowLayoutPanel{Dock=DockStyle.Top,Height=55};var search=new TextBox{Width=200};var category=Options(new string[]{"全部专业","土建","机电","矿建","通用"});category.Width=130;var day=new DateTimePicker{ShowCheckBox=true,Checked=false,Format=DateTimePickerFormat.Short,Width=140};bar.Controls.Add(new Label{Text="查找",AutoSize=true,Padding=new Padding(0,9,0,0)});bar.Controls.Add(search);bar.Controls.Add(category);bar.Controls.Add(day);var grid=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White};grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="selected",HeaderText="选择",FillWeight=35});grid.Columns.Add(new DataGridViewImageColumn{Name="photo",HeaderText="照片",ImageLayout=DataGridViewImageCellLayout.Zoom,FillWeight=55,DefaultCellStyle=new DataGridViewCellStyle{NullValue=null}});grid.Columns.Add("name","名称 / 日期");grid.Columns.Add("discipline","专业");grid.Columns.Add("recorder","当日记录人");grid.Columns.Add("status","状态");grid.Columns.Add("files","附件");StyleRecordGrid(grid);grid.Columns["selected"].AutoSizeMode=DataGridViewAutoSizeColumnMode.ColumnHeader;grid.Columns["photo"].AutoSizeMode=DataGridViewAutoSizeColumnMode.ColumnHeader;grid.Columns["photo"].MinimumWidth=80;grid.Columns["name"].FillWeight=180;grid.Columns["recorder"].FillWeight=120;foreach(DataGridViewColumn column in grid.Columns)column.ReadOnly=column.Name!="selected";var footer=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=55};var previous=new Button{Text="上一页",AutoSize=true};var next=new Button{Text="下一页",AutoSize=true};var count=new Label{AutoSize=true,Padding=new Padding(8)};footer.Controls.Add(previous);footer.Controls.Add(count);footer.Controls.Add(next);footer.Controls.Add(PlainButton("查看所选日志",()=>{var row=grid.CurrentRow;if(row==null)throw new Exception("请选择一条日志。");ShowDiaryDetail(row.Tag);return Task.FromResult(0);}));Action render=new Action(delegate(){object[] visible=all.Where(d=>(category.SelectedIndex==0||Api.Str(d,"discipline")==category.Text)&&(!day.Checked||Api.Str(d,"date")==day.Value.ToString("yyyy-MM-dd"))&&(search.Text==""||(DiaryTitle(d)+Api.Json.Serialize(Map(d).ContainsKey("fields")?Map(d)["fields"]:null)).Contains(search.Text))).ToArray();int pages=Math.Max(1,(visible.Length+DiaryPageSize-1)/DiaryPageSize);diaryPage=Math.Min(diaryPage,pages-1);foreach(DataGridViewRow oldRow in grid.Rows){Image old=oldRow.Cells[1].Value as Image;if(old!=null)old.Dispose();}grid.Rows.Clear();foreach(object d in visible.Skip(diaryPage*DiaryPageSize).Take(DiaryPageSize)){var map=Map(d);var f=map.ContainsKey("fields")?Map(map["fields"]):new Dictionary<string,object>();int index=grid.Rows.Add(checkedDiaries.Contains(Id(d)),null,DiaryTitle(d)+"\n"+ReadableDate(Api.Str(d,"created")),Api.Str(d,"discipline"),Api.Str(f,"当日记录人")==""?"未填写":Api.Str(f,"当日记录人"),Api.Str(d,"reviewStatus")==""?(Api.Str(d,"status")==""?"未提供":State(Api.Str(d,"status"))):Api.Str(d,"reviewStatus"),Values(map,"files").Length);grid.Rows[index].Tag=d;grid.Rows[index].Height=64;var row=grid.Rows[index];var ids=new HashSet<string>(Values(Map(d),"files").Select(Scalar));object image=Api.Arr(Map(project)["files"]).FirstOrDefault(x=>ids.Contains(Id(x))&&DiaryCategory(x)=="图片");if(image!=null)LoadDiaryThumbnail(grid,row,image);}previous.Enabled=diaryPage>0;next.Enabled=diaryPage<pages-1;count.Text=(diaryPage+1)+" / "+pages+" · "+visible.Length+" 条 · 已勾选 "+checkedDiaries.Count+" 条";});grid.CurrentCellDirtyStateChanged+=delegate{if(grid.IsCurrentCellDirty)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};grid.CellValueChanged+=delegate(object s,DataGridViewCellEventArgs e){if(e.RowIndex<0||e.ColumnIndex!=0||grid.Rows[e.RowIndex].Tag==null)return;string id=Id(grid.Rows[e.RowIndex].Tag);if(Convert.ToBoolean(grid.Rows[e.RowIndex].Cells[0].Value))checkedDiaries.Add(id);else checkedDiaries.Remove(id);count.Text=count.Text.Split('·')[0]+" · 已勾选 "+checkedDiaries.Count+" 条";};grid.CellDoubleClick+=delegate(object s,DataGridViewCellEventArgs e){if(e.RowIndex>=0&&e.ColumnIndex!=0)ShowDiaryDetail(grid.Rows[e.RowIndex].Tag);};previous.Click+=delegate{diaryPage--;render();};next.Click+=delegate{diaryPage++;render();};search.TextChanged+=delegate{diaryPage=0;render();};category.SelectedIndexChanged+=delegate{diaryPage=0;render();};day.ValueChanged+=delegate{diaryPage=0;render();};panel.Controls.Add(grid);panel.Controls.Add(footer);panel.Controls.Add(bar);pageBody.Controls.Add(panel);AddRecordDeletionColumn(grid,"diaries",r=>r.Tag,false);render();pageIntro.Text="实际日志与当日记录人；未提供的状态不推定为正常。勾选后逐条选择导出。";}
 /// <summary>
 /// Runs unobserved; the verified photo goes into the row's cell only while the row is still in this grid.
 /// </summary>
 void LoadDiaryThumbnail(DataGridView grid,DataGridViewRow row,object file){LoadPhoto(grid,row,file);}
}
}
