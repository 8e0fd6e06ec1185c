/*
 * Shows an engineering diary in a modal detail dialog, and holds the main window's start-up,
 * session reset, settings saving, project loading and task display. ShowDiaryDetail picks the
 * field set for the live record, a fixed submission snapshot or one history version. It renders
 * each field through DiaryDisplayField and wires action buttons that run through ButtonAction. Its
 * refresh action closes the dialog, reloads the project and reopens the live view. The dialog
 * shares the window's files list, project and roles. ApplyProjectDetails and ClearIdentity are the
 * two places that refill or empty those lists and the details box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Engineering.Employee {
public partial class EmployeeForm : Form {
    /// <summary>
    /// Builds one white field block. If the value parses as a JSON array of objects, it shows a
    /// grid whose columns are the union of all object keys; otherwise it shows the value as wrapped
    /// text. For example, [{"a":1},{"b":2}] gives columns a and b, with the placeholder in the
    /// empty cells.
    /// </summary>
    private Control DiaryDisplayField(string name, string value) {
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 700, BackColor = Color.White, Padding = new Padding(14), Margin = new Padding(0, 0, 0, 10) };
        panel.Controls.Add(new Label { Text = name, AutoSize = true, Font = new Font(Font, FontStyle.Bold), ForeColor = ink });
        object decoded = null;
        // A parse error is swallowed and leaves decoded null, so a malformed value cannot stop the
        // dialog from opening.
        try { decoded = Api.Json.DeserializeObject(value); } catch { }
        var rows = Api.Arr(decoded);
        // Every element must be a dictionary, so an array that mixes objects with scalars falls
        // back to plain text.
        if (rows.Length > 0 && rows.All(x => x is Dictionary<string, object>)) {
            var keys = rows.SelectMany(x => Map(x).Keys).Distinct().ToArray();
            // The height grows by 46 per row and is capped at 350. Two rows give 55+92=147; seven
            // rows would give 377, so they get 350.
            var grid = new DataGridView { Width = 660, Height = Math.Min(350, 55 + rows.Length * 46), ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells };
            foreach (var key in keys) grid.Columns.Add(key, key);
            foreach (var row in rows) grid.Rows.Add(keys.Select(k => Map(row).ContainsKey(k) ? Scalar(Map(row)[k]) : "未填写").ToArray());
            StyleRecordGrid(grid); panel.Controls.Add(grid);
        } else {
            // MaximumSize with width 660 and height 0 makes the label wrap at 660 pixels while its
            // height stays free.
            panel.Controls.Add(new Label { Text = string.IsNullOrEmpty(value) ? "未填写" : value, AutoSize = true, MaximumSize = new Size(660, 0), Margin = new Padding(0, 10, 0, 0), ForeColor = ink });
        }
        return panel;
    }
    /// <summary>
    /// Empty version and submission select the live view, which is the only view offered deletion,
    /// editing and fixed submission. A version string chooses a history entry, and a submission
    /// string switches to the stored snapshot.
    /// </summary>
    private void ShowDiaryDetail(object value, string version = "", string submission = "") {
        // The snapshot replaces the diary only when the record has one; otherwise the record
        // itself is shown.
        var diary = Map(value); if (submission != "" && diary.ContainsKey("snapshot")) diary = Map(diary["snapshot"]);
        var fields = diary.ContainsKey("fields") ? Map(diary["fields"]) : new Dictionary<string, object>();
        var files = Values(diary, "files");
        // The lookup compares the entry's "n" as a string and throws before any window is built.
        // Fields and files then both come from that version, so its attachments stay paired with
        // its content.
        if (version != "") { var selected = Values(diary, "versions").FirstOrDefault(x => Map(x)["n"].ToString() == version); if (selected == null) throw new Exception("历史版本不存在。"); fields = Map(Map(selected)["fields"]); files = Values(Map(selected), "files"); }
        using (var f = new ResponsiveForm { Text = DiaryTitle(diary) + (version == "" ? "" : " · V" + version), Size = new Size(970, 760), MinimumSize = new Size(700,560), Font = Font, BackColor = canvas, StartPosition = FormStartPosition.CenterParent, Icon = Icon }) {
            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection=FlowDirection.TopDown, WrapContents=false, Padding=new Padding(16) };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, AutoScroll = true };
            // The buttons run through ButtonAction, not Run: a detail opened from a page button sits
            // inside that button's Run, which would drop them.
            Action<string,Func<System.Threading.Tasks.Task>> add = (label,action) => { var b=new Button{Text=label,AutoSize=true}; b.Click += async (s,e)=>await ButtonAction(b,f,action); actions.Controls.Add(b); };
            // Deletion is wired by AddRecordDeletionButton rather than through add, so it does not
            // run through ButtonAction.
            if (version == "" && submission == "") { var deletion = new Button { Text = "删除日志", AutoSize = true }; actions.Controls.Add(deletion); AddRecordDeletionButton(deletion, "diaries", value, f); }
            // The dialog closes and the project reloads; the live view then reopens with the diary
            // found again by id. History and submission views only close and reload. A save from the
            // editor refreshes the same way, so a second edit starts from the saved content.
            Func<System.Threading.Tasks.Task> refresh = async()=>{bool liveView=version==""&&submission=="";f.Close();await LoadProject();object latest=liveView?Records("diaries").FirstOrDefault(x=>Id(x)==Id(value)):null;if(latest!=null)ShowDiaryDetail(latest);};
            // Export receives the same version and submission as the view, so it covers what the
            // dialog shows.
            add("选择导出", async()=>await ExportDiary(value, version, submission, f)); add("刷新日志与附件", refresh);
            // A cancelled edit returns false and skips the refresh.
            if (version == "" && submission == "" && DiaryCanEdit(value)) add("编辑日志", async()=>{if(await DiaryForm(value))await refresh();});
            if (version == "" && submission == "" && DiaryCanEdit(value)) add("上传附件", ()=>UploadFile("diary", value, false));
            if (version == "" && submission == "" && (HasRole("manager")||HasRole("reviewer"))) add("甲方固定提交", async () => await SubmitDiary(value));
            // The creator is read from the live record even when a snapshot or version supplies
            // the fields.
            body.Controls.Add(DiaryDisplayField("基本信息", Api.Str(project, "name") + " · " + DiaryTitle(diary) + "\n范围：" + (submission != "" ? "甲方固定提交" : version != "" ? "历史 V" + version : "当前内容，尚未固定提交") + "\n当日记录人：" + (Api.Str(fields, "当日记录人") == "" ? "未填写" : Api.Str(fields, "当日记录人")) + "\n创建账号：" + Api.Str(value, "creatorName")));
            // The counts are compared as text, and only when both are present. For example, "07"
            // and "7" count as different and raise this notice; the values themselves are left
            // unchanged.
            if (Api.Str(fields, "表头出勤人数") != "" && Api.Str(fields, "正文现场人数") != "" && Api.Str(fields, "表头出勤人数") != Api.Str(fields, "正文现场人数"))
                body.Controls.Add(DiaryDisplayField("需核对原文", "表头出勤 " + Api.Str(fields, "表头出勤人数") + " 人，正文现场 " + Api.Str(fields, "正文现场人数") + " 人。未修改原数值。"));
            // Records the keys placed under the fixed groups, so the loop after the groups lists
            // each remaining field once, in its stored order.
            var shown = new HashSet<string>();
            foreach (var group in DiaryGroups) {
                // Each group's first entry is its heading, and the heading is added even when none
                // of its keys are present. Only one heading carries a fixed note.
                body.Controls.Add(DiaryDisplayField(group[0], group[0] == "防范措施" ? "记录措施不代表落实；以实际确认记录为准。" : ""));
                foreach (var key in group.Skip(1)) if (fields.ContainsKey(key)) { shown.Add(key); body.Controls.Add(DiaryDisplayField(key, Scalar(fields[key]))); }
            }
            foreach (var pair in fields) if (!shown.Contains(pair.Key)) body.Controls.Add(DiaryDisplayField(pair.Key, Scalar(pair.Value)));
            // Holds the attachment ids linked to this view, so a history version lists only its
            // own files.
            HashSet<string> eligible=new HashSet<string>(files.Select(Scalar));
            var list = new ListBox { Width = 700, Height = 150, DisplayMember="Label" }; var categories = Options(new[]{"全部","图片","视频","文档","其他"}); categories.Width=220;
            // Candidates come from the main window's loaded file list, not from the diary. A
            // linked file missing from the current project list is therefore not shown. An empty
            // category or "全部" shows every eligible file.
            Action filterFiles=()=>{string category=Convert.ToString(categories.SelectedItem);list.Items.Clear();foreach(Row row in this.files.Items.OfType<Row>())if(eligible.Contains(Api.Str(row.Data,"id"))&&(category==""||category=="全部"||DiaryCategory(Map(row.Data))==category))list.Items.Add(new Row{Data=row.Data,Label=Api.Str(row.Data,"name")});};
            // Called once immediately so the list is filled before the user changes the category.
            categories.SelectedIndexChanged+=(_s,_e)=>filterFiles(); body.Controls.Add(categories); filterFiles();
            body.Controls.Add(DiaryDisplayField("本条日志附件", "只展示此版本关联原件，独立现场影像不自动加入。")); body.Controls.Add(list);
            add("查看原件", ()=>{PreviewVersion(list,f);return System.Threading.Tasks.Task.FromResult(0);});
            add("下载原件", ()=>{DownloadVersion(list,f);return System.Threading.Tasks.Task.FromResult(0);});
            // Removing a link asks for a reason, then closes the detail once the host confirms.
            var removal = new DiaryAttachmentLinks { window = new DetailWindow { f = f }, diary = new DetailDiary { form = this, value = value }, list = list };
            if(version=="" && submission=="" && DiaryCanEdit(value)) add("移除关联", removal.RemoveSelected);
            // The buttons come from the live record's versions, even in a history view. Restore
            // buttons are left out only for submission views and for users who cannot edit. The
            // version view and the restore action share the removal helper's window and diary.
            foreach (var v in Values(Map(value), "versions")) { var ver=Api.Str(v,"n"); var button = new Button { Text = "查看 / 导出历史 V" + ver, AutoSize = true }; var view = new VersionView { links = removal, window = removal.window, diary = removal.diary, n = ver }; button.Click += view.Show; body.Controls.Add(button); if (submission == "" && DiaryCanEdit(value)) { var restore = new Button { Text = "从 V"+ver+" 恢复当前内容", AutoSize=true }; restore.Click += new VersionRestore { view = view, links = removal, window = removal.window, diary = removal.diary, restore = restore }.OnClick; body.Controls.Add(restore); } }
            // Stretches each visible child to the body width minus 42, with a minimum of 500;
            // grids are 16 narrower. For example, a client width of 900 gives fields 858 and grids
            // 842.
            body.Resize+=(_s,_e)=>{int fieldWidth=Math.Max(500,body.ClientSize.Width-42);foreach(Control child in body.Controls){if(child.Width>0)child.Width=fieldWidth;Control grid=child.Controls.OfType<DataGridView>().FirstOrDefault();if (grid!=null) grid.Width=Math.Max(500,fieldWidth-16);}};
            // The fill panel is added before the top bar, so the bar is docked first and the body
            // fills the rest without sitting under it. The using block disposes the dialog after
            // ShowDialog returns.
            f.Controls.Add(body); f.Controls.Add(actions); f.ShowDialog(this);
        }
    }
    /// <summary>
    /// Ends the session and empties every project list. project is set to null before
    /// SyncProjectChoices and RenderReferencePage run, so neither sees stale data.
    /// </summary>
    private void ClearIdentity() { api.ClearSession(); projects.Items.Clear(); tasks.Items.Clear(); files.Items.Clear(); details.Clear(); project=null; SyncProjectChoices(); signedInUser=null; identity.Text="尚未登录"; RenderReferencePage(); }
    /// <summary>
    /// The flag is set before the message box opens, so further expiries while it is shown do not
    /// stack more boxes.
    /// </summary>
    private void SessionExpired() { ClearIdentity(); status.Text="登录已失效，请在设置中重新登录。"; if(!sessionNotice) { sessionNotice=true; MessageBox.Show(this,"登录已失效，请重新登录；未提交内容不会自动提交。","业务登录",MessageBoxButtons.OK,MessageBoxIcon.Information); } }
    /// <summary>
    /// Local mode passes no settings path, and the constructor then never reads or writes the
    /// device profile.
    /// </summary>
    internal static EmployeeForm ForLocalHost(string origin) => new EmployeeForm(null, origin, true);
    public EmployeeForm(string settingsPath = null, string expectedOrigin = null) : this(settingsPath, expectedOrigin, false) {}
    /// <summary>
    /// The config path defaults to a per-user file under LocalApplicationData.
    /// </summary>
    private EmployeeForm(string settingsPath, string expectedOrigin, bool local) {
        // Local mode builds its Api for the given origin, remote mode a plain one. ExpectedOrigin
        // is set in both modes.
        localHost = local; api = local ? new Api(expectedOrigin) : new Api(); api.ExpectedOrigin=expectedOrigin; config=settingsPath??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EngineeringEmployee","device-profile.dpapi");
        Text = "工程协同 · 员工端"; Size = new Size(1140, 760); MinimumSize = new Size(860, 580); Font = new Font("Microsoft YaHei UI", 10F);
        BackColor = canvas; StartPosition = FormStartPosition.CenterScreen; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BuildReferenceLayout(); InitializeEmployeeUpdates();
        // The tray listens for a second start from its first Shown, before any sign-in dialog.
        if (InstancePipe != null) employeeTray = new Engineering.ClientUi.ClientTray(this, "员工端", InstancePipe, () => busy || OwnedForms.Length > 0, ConfirmExit, s => status.Text = s, "直接退出会注销本机业务会话；收起到托盘后双击图标可恢复。");
        // A device profile saved at enrolment is read back first; a missing or unreadable
        // connection file leaves a status message instead of failing construction.
        try { if(!localHost){api.Profile=File.Exists(config)?Api.Json.Deserialize<Connection>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(config),null,DataProtectionScope.CurrentUser))):Api.BundledConnection(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"employee-connection.json"));status.Text="连接个人 VPN 后使用业务账号登录。主机："+api.Profile.origin;} }
        catch (Exception x) { status.Text="主机连接资料不可用："+x.Message; }
        // Cancelling the local sign-in closes the window, and any other failure reports the error
        // and then closes it (a message box shown after the close would take the loop's quit message).
        if (local) { Text="工程协同 · 本机业务"; status.Text="请使用业务账号登录；主机管理员权限不代替业务权限。"; Shown += async (s,e)=>{ try{ await SwitchAccount(); if(signedInUser==null)await CloseAfterStart(); else if(HasRole("manager",signedInUser)){status.Text="首次登录完成；新增的管理或审核权限将在辅助任务中打开。";OpenAdmin();}}catch(OperationCanceledException){await CloseAfterStart();}catch(Exception x){CloseLoadCheck();NoticeAppError(DisplayError(x));await CloseAfterStart();} }; }
        // Closing the window always ends the business session and stops the load check, whatever
        // path led to the close.
        FormClosed+=(s,e)=>{CloseLoadCheck();api.ClearSession();};
    }
    /// <summary>
    /// The tray lets the window close only through a confirmed exit, which asks nothing without a session.
    /// </summary>
    private System.Threading.Tasks.Task CloseAfterStart() { if (employeeTray == null) { Close(); return System.Threading.Tasks.Task.FromResult(0); } return employeeTray.Request(Engineering.ClientUi.CloseChoice.Exit); }
    /// <summary>
    /// Toolbar buttons go through Run, unlike the dialog buttons, which use ButtonAction.
    /// </summary>
    private void Add(string label, Func<System.Threading.Tasks.Task> action) { var b=new Button{Text=label,AutoSize=true,Height=30,FlatStyle=FlatStyle.Flat,BackColor=Color.White};b.Click+=async(s,e)=>await Run(action); bar.Controls.Add(b); }
    /// <summary>
    /// Writes the encrypted profile to a .pending file first. File.Replace then swaps it in and
    /// keeps the old copy as .previous, so a failed write leaves the current profile in place. The
    /// first save has nothing to replace and just moves the file.
    /// </summary>
    private void Save() { if(localHost)throw new Exception("本机业务不保存远程设备登记。"); Directory.CreateDirectory(Path.GetDirectoryName(config)); var bytes=ProtectedData.Protect(Encoding.UTF8.GetBytes(Api.Json.Serialize(api.Profile)),null,DataProtectionScope.CurrentUser); var next=config+".pending"; File.WriteAllBytes(next,bytes); if(File.Exists(config))File.Replace(next,config,config+".previous");else File.Move(next,config); }
    /// <summary>
    /// The "tasks" entry under "data" is optional, but "files" is read directly from the project
    /// object. Tasks are labelled with their translated status and then the title.
    /// </summary>
    private void ApplyProjectDetails(object loaded) { project=loaded;tasks.Items.Clear();files.Items.Clear();details.Clear();var data=Api.Obj(Api.Obj(project)["data"]);if(data.ContainsKey("tasks"))foreach(object t in Api.Arr(data["tasks"]))tasks.Items.Add(new Row{Data=t,Label=State(Api.Str(t,"status"))+"  "+Api.Str(t,"title")});foreach(object f in Api.Arr(Api.Obj(project)["files"]))files.Items.Add(new Row{Data=f,Label=Api.Str(f,"name")});RenderReferencePage();status.Text="项目已刷新；只展示业务账号获授权的内容。"; }
    /// <summary>
    /// An unknown status is returned unchanged, so new server states still show as their raw code.
    /// The lookup table is built again on each call.
    /// </summary>
    public static string State(string s) { var d = new Dictionary<string,string>{{"posted","已登记"},{"submitted","已提交"},{"received","已接收"},{"checked","已核对"},{"returned","已退回"},{"source-changed","来源已更正"},{"pending","待处理"},{"working","处理中"},{"internal_review","待内部复核"},{"client_ready","待甲方办理"},{"client_review","甲方办理中"},{"closed","已闭环"},{"draft","草稿"},{"approved","已批准"},{"confirmed","已确认"}}; return d.ContainsKey(s)?d[s]:s; }
    /// <summary>
    /// With nothing selected the method returns and leaves the details text as it was. Comments are
    /// listed before the history section, which is added only when present.
    /// </summary>
    private void ShowTask() { var r=tasks.SelectedItem as Row; if(r==null)return; var m=Api.Obj(r.Data); var sb=new StringBuilder(Api.Str(r.Data,"title")+"\r\n状态："+State(Api.Str(r.Data,"status"))+"\r\n期限："+Api.Str(r.Data,"due")+"\r\n\r\n"+Api.Str(r.Data,"description")+"\r\n\r\n处理记录\r\n"); if(m.ContainsKey("comments"))foreach(object c in Api.Arr(m["comments"]))sb.AppendLine(ReadableDate(Api.Str(c,"at"))+"  "+Api.Str(c,"name")+"\r\n"+Api.Str(c,"text")); if(m.ContainsKey("history")){sb.AppendLine("\r\n操作历史");foreach(object h in Api.Arr(m["history"]))sb.AppendLine(ReadableDate(Api.Str(h,"at"))+"  "+Api.Str(h,"action")+"  "+Api.Str(h,"note"));} details.Text=sb.ToString(); }
}
}
