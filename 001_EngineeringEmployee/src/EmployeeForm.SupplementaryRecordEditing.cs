/*
 * Builds the dialogs that create or edit supplementary records: personnel records when personal is
 * true, and acceptance applications otherwise, plus a confirmation dialog that submits an
 * acceptance for review. Each dialog hands SubmitFields a callback that first runs the guard from
 * SupplementaryScope, then validates input, then sends one project command. RunAndCloseIfRevised
 * records the project id and revision, runs an action, and closes a parent form when that same
 * project's revision has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Engineering.Employee {
public partial class EmployeeForm : Form {
/// <summary>
/// Closes the parent only if it is not disposed, the project is still set with the same id, and its
/// revision changed; e.g. revision 7 before and 8 after closes it, while a switch to another
/// project leaves it open.
/// </summary>
private async Task RunAndCloseIfRevised(Form parent, Func<Task> action) {
  string projectId = Id(project);
  long revision = Convert.ToInt64(Map(project)["revision"]);
  await action();
  if (!parent.IsDisposed && project != null && Id(project) == projectId && Convert.ToInt64(Map(project)["revision"]) != revision) parent.Close();
}
/// <summary>
/// A null record means create; when editing, the name and discipline or title and level are locked,
/// so only fields or the description can change.
/// </summary>
private async Task EditSupplementaryRecord(bool personal, object record) {
  RequireProject();
  Action guard = SupplementaryScope();
  bool create = record == null;
  string id = create ? null : Id(record);
  if (personal) {
    TextBox name = new TextBox { Text = create ? "" : Api.Str(record, "name"), ReadOnly = !create };
    ComboBox discipline = Options("土建", "矿建", "机电", "通用");
    if (!create) discipline.SelectedItem = Api.Str(record, "discipline");
    discipline.Enabled = create;
    // Copies the record's fields map, so the editor's dictionary is separate from the record's
    // own.
    Dictionary<string, object> fields = !create ? new Dictionary<string, object>(Map(Map(record)["fields"])) : new Dictionary<string, object> { { "内容说明", "" } };
    // Ensures at least one notes input appears even when an existing record has no fields.
    if (fields.Count == 0) fields["内容说明"] = "";
    List<string> labels = new List<string> { "人员姓名", "专业" };
    List<Control> controls = new List<Control> { name, discipline };
    Dictionary<string, TextBox> inputs = new Dictionary<string, TextBox>();
    foreach (KeyValuePair<string, object> pair in fields) {
      TextBox input = SupplementaryNotes(Scalar(pair.Value));
      inputs[pair.Key] = input;
      labels.Add(pair.Key == "内容说明" ? "工种、培训、体检及证书说明" : pair.Key);
      controls.Add(input);
    }
    // Labels and controls are paired by index, so each field key's label sits beside its text box.
    await SubmitFields(create ? "人员安全档案" : "补充档案", "先保存人员档案；保存后在档案列表选择该人员，点击“上传档案附件”。不在专业资料库重复建档。", "保存／确认", labels.ToArray(), controls.ToArray(), async () => {
      guard();
      if (string.IsNullOrWhiteSpace(name.Text)) throw new Exception("请填写人员姓名。");
      // Keys stay as the original field keys, not the display labels.
      Dictionary<string, object> values = inputs.ToDictionary(x => x.Key, x => (object)x.Value.Text);
      await SendProjectCommand(create ? "person.create" : "person.save", create ? (object)new { name = name.Text, discipline = discipline.Text, fields = values } : new { id = id, fields = values });
    });
    return;
  }
  TextBox title = new TextBox { Text = create ? "" : Api.Str(record, "name"), ReadOnly = !create };
  ComboBox level = Options("分项", "阶段", "项目");
  if (!create) level.SelectedItem = Api.Str(record, "level");
  level.Enabled = create;
  CheckedListBox tasksBox = new CheckedListBox { Height = 160, CheckOnClick = true, DisplayMember = "Label" };
  // Only tasks whose status is closed are offered; Row keeps the task record and shows its title.
  foreach (object task in Records("tasks").Where(x => Api.Str(x, "status") == "closed")) tasksBox.Items.Add(new Row { Data = task, Label = Api.Str(task, "title") });
  TextBox note = SupplementaryNotes(create ? "" : Api.Str(record, "description"));
  if (create) {
    await SubmitFields("独立验收申请", "只关联当前获授权的已闭环事项；内部复核不代替甲方验收。", "保存／确认", new[]{"名称","层级","关联已闭环事项（可多选）","范围、依据及验收要求"}, new Control[]{title,level,tasksBox,note}, async () => {
      guard();
      string[] tasks = tasksBox.CheckedItems.Cast<Row>().Select(x => Id(x.Data)).ToArray();
      // Rejects zero or more than 100 checked tasks before anything is sent.
      if (tasks.Length == 0 || tasks.Length > 100) throw new Exception("请关联1至100条已闭环事项。");
      if (string.IsNullOrWhiteSpace(title.Text) || string.IsNullOrWhiteSpace(note.Text)) throw new Exception("请填写名称和验收范围、依据及要求。");
      await SendProjectCommand("acceptance.create", new { name = title.Text, level = level.Text, tasks = tasks, description = note.Text });
    });
  } else {
    await SubmitFields("补充验收说明", "仅修改当前申请的验收范围和补充说明。", "保存／确认", new[]{"验收范围和补充说明"}, new Control[]{note}, async () => {
      guard();
      await SendProjectCommand("acceptance.save", new { id = id, description = note.Text });
    });
  }
}
private async Task SubmitAcceptanceForReview(object record) {
  Action guard = SupplementaryScope();
  string id = Id(record);
  // Empty label and control arrays make this a pure confirmation; the id was captured before the
  // dialog opened.
  await SubmitFields("提交内部复核", "申请：" + Api.Str(record, "name") + "。将固定当前申请送内部复核，之后不能直接修改。", "确认提交内部复核", new string[0], new Control[0], async () => {
    guard();
    await SendProjectCommand("acceptance.submit", new { id = id });
  });
}
}
}
