/*
 * Runs acceptance review, client acceptance submission, attachment upload, project reload and
 * library export from the employee form, mostly through modal field dialogs that send server
 * commands. Review and client submission capture a scope guard before the dialog opens and call it
 * again at submit time. GuardedAction wraps an async action as an event handler that locks the
 * owner form while it runs, reports failures, and closes the form on success or session expiry.
 * Upload posts raw bytes tagged with the project revision and then reloads the project for the
 * same pid and user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Engineering.Employee {
 public partial class EmployeeForm : Form {
  /// <summary>
  /// The guard and record id are captured here, before the dialog opens, and handed to
  /// SubmitAcceptanceReview, which runs the guard a second time.
  /// </summary>
  private async Task ReviewAcceptance(object record) {
   Action guard = SupplementaryScope();
   string id = Id(record);
   ComboBox result = Options(new[] { "通过", "退回" });
   TextBox note = Notes();
   await SubmitFields("复核验收申请", "申请：" + Api.Str(record, "name") + "；必须由非申请人的内部复核人员办理。", "确认复核", new[] { "复核结果", "复核意见（必填）" }, new Control[] { result, note }, () => SubmitAcceptanceReview(guard, id, result, note), null);
  }
  /// <summary>
  /// Index 0 of the result is 通过. The scope guard runs again at submit time and a note is required.
  /// </summary>
  private Task SubmitAcceptanceReview(Action guard, string id, ComboBox result, TextBox note) {
   guard();
   if (String.IsNullOrWhiteSpace(note.Text)) throw new Exception("请填写复核意见。");
   // pass is true only for index 0; any other selected index sends false.
   return SendProjectCommand("acceptance.review", new { id = id, pass = result.SelectedIndex == 0, note = note.Text });
  }
  private async Task SubmitClientAcceptance(object record) {
   Action guard = SupplementaryScope();
   string id = Id(record);
   ComboBox handler = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Label" };
   CheckedListBox viewers = new CheckedListBox { Height = 160, DisplayMember = "Label", CheckOnClick = true };
   // A member holding client_accept lands in both lists, since that role also counts as a viewer
   // role.
   foreach (object member in Values(Map(project), "members")) {
    string[] roles = Values(Map(member), "roles").Select<object, string>(Scalar).ToArray();
    Row row = new Row { Data = member, Label = Api.Str(member, "name") + " · " + Api.Str(member, "unit") };
    if (roles.Contains("client_accept")) handler.Items.Add(row);
    if (roles.Any(x => new[] { "client_view", "client_review", "client_accept" }.Contains(x))) viewers.Items.Add(row);
   }
   // This fails before any dialog is shown, so index 0 below always exists.
   if (handler.Items.Count == 0) throw new Exception("没有获授权的甲方验收办理人，请先由业务管理员配置原角色。");
   handler.SelectedIndex = 0;
   TextBox note = Notes();
   await SubmitFields("提交甲方验收", "申请：" + Api.Str(record, "name") + "。将固定当前版本，甲方办理人和查看人须明确选择。", "确认提交甲方验收", new[] { "甲方验收办理人", "获授权查看人（可多选）", "提交说明（必填）" }, new Control[] { handler, viewers, note }, async () => {
    guard();
    if (String.IsNullOrWhiteSpace(note.Text)) throw new Exception("请填写提交说明。");
    // The handler list is drop-down only and preselected, so SelectedItem is a Row; viewers may be
    // an empty array.
    await SendGuardedProjectCommand("client.submit", new { type = "acceptance", source = id, handler = Id(((Row)handler.SelectedItem).Data), viewers = viewers.CheckedItems.Cast<Row>().Select(x => Id(x.Data)).ToArray(), note = note.Text }, true, null);
   }, null);
  }
  private EventHandler GuardedAction(Form owner, Func<Task> action, bool closeAfter) {
   // running belongs to this one returned handler; repeat events while the action is awaited are
   // ignored.
   bool running = false;
   return async (s, e) => {
    if (running) return;
    running = true;
    // Only the owner's direct child controls are recorded and disabled; nested controls follow
    // their parents.
    KeyValuePair<Control, bool>[] states = owner.Controls.Cast<Control>().Select(c => new KeyValuePair<Control, bool>(c, c.Enabled)).ToArray();
    foreach (KeyValuePair<Control, bool> state in states) state.Key.Enabled = false;
    // Cancels any close while the action runs; it is removed in finally so the Close below is not
    // cancelled.
    FormClosingEventHandler block = (sender, args) => { args.Cancel = true; };
    owner.FormClosing += block;
    bool done = false, expired = false;
    try {
     try {
      await action();
      done = true;
     } catch (Exception ex) {
      ApiFailure failure = ex as ApiFailure;
      // A 401 ends the session and closes the owner even when closeAfter is false.
      if (failure != null && failure.StatusCode == 401) {
       SessionExpired();
       expired = true;
      } else {
       status.Text = "未完成：" + ex.Message;
       MessageBox.Show(owner, ex.Message, "操作未完成", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      }
     }
    } finally {
     owner.FormClosing -= block;
     // Restores each control's earlier Enabled value, skipping controls disposed meanwhile.
     foreach (KeyValuePair<Control, bool> state in states) if (!state.Key.IsDisposed) state.Key.Enabled = state.Value;
     running = false;
    }
    // For example, success with closeAfter false leaves the form open, while any other failure
    // leaves it open too.
    if (!owner.IsDisposed && (expired || done && closeAfter)) owner.Close();
   };
  }
  private async Task ReloadModuleProject(string pid, string user) {
   // The context is checked before the call and again against the response, before it replaces
   // project.
   CheckModuleReadContext(pid, user, null);
   object response = await api.Call("/api/projects/" + pid, null);
   CheckModuleReadContext(pid, user, response);
   project = response;
   tasks.Items.Clear();
   files.Items.Clear();
   details.Clear();
   // Tasks are read from project.data, while files come from the project's top level.
   var data = Map(Map(project).ContainsKey("data") ? Map(project)["data"] : null);
   foreach (object task in Values(data, "tasks")) tasks.Items.Add(new Row { Data = task, Label = State(Api.Str(task, "status")) + "  " + Api.Str(task, "title") });
   foreach (object file in Values(Map(project), "files")) files.Items.Add(new Row { Data = file, Label = Api.Str(file, "name") });
   RenderReferencePage();
  }
  private async Task SendProjectCommand(string action, object payload) {
   await SendGuardedProjectCommand(action, payload, true, null);
  }
  private async Task UploadAttachment(string kind, object record) {
   RequireProject();
   string pid = Id(project);
   string user = ModuleUser();
   object revision = Map(project)["revision"];
   using (OpenFileDialog dialog = new OpenFileDialog { Title = "选择附件原件", Filter = "所有文件|*.*", Multiselect = false }) {
    if (dialog.ShowDialog(this) != DialogResult.OK) return;
    FileInfo info = new FileInfo(dialog.FileName);
    // The limit is 209,715,200 bytes, checked before the whole file is read into memory.
    if (info.Length > 200L * 1024 * 1024) throw new Exception("附件超过 200 MB 上限。");
    CheckModuleReadContext(pid, user, null);
    byte[] content = File.ReadAllBytes(dialog.FileName);
    string url = "/api/projects/" + pid + "/files?kind=" + kind + "&record=" + Uri.EscapeDataString(Id(record)) + "&revision=" + Convert.ToString(revision, CultureInfo.InvariantCulture) + "&name=" + Uri.EscapeDataString(info.Name);
    try {
     await api.Bytes(url, "POST", content, "application/octet-stream", Convert.ToString(revision, CultureInfo.InvariantCulture), false, default(CancellationToken));
    } catch (Exception ex) {
     ApiFailure failure = ex as ApiFailure;
     // With no ApiFailure or a status of 500 or more the outcome is unknown, so the message warns
     // against re-uploading; other statuses mean rejection.
     throw new Exception((failure == null || failure.StatusCode >= 500 ? "上传结果未确认；请核对记录，不要重复上传。" : "上传未通过，原件仍保留在本机。") + ex.Message, ex);
    }
    // A failed reload is only reported, not thrown, because the host already accepted the file.
    try {
     await ReloadModuleProject(pid, user);
     status.Text = "主机已确认接收原件；列表已刷新，旧附件未替换。";
    } catch (Exception ex) {
     status.Text = "主机已确认接收原件，但刷新未完成；请核对记录，不要重复上传。" + ex.Message;
    }
   }
  }
  private async Task ExportLibrary() {
   ComboBox format = Options(new[] { "ZIP · 记录与原件", "CSV · 记录清单（非原件）", "JSON · 记录与原件实物" });
   if (!FormFields("按授权导出资料库范围", "仅导出本账号可见资料；本接口不按当前分类筛选 ZIP / CSV / JSON。单条及版本导出请进入详情。", new[] { "格式" }, new Control[] { format })) return;
   // The selected index maps to zip, csv or json in the same order as the options.
   await Export("library", null, new[] { "zip", "csv", "json" }[format.SelectedIndex], "");
  }
 }
}
