/*
 * Builds modal WinForms dialogs and export actions for the employee form. These are a list of the
 * signed-in account's scoped assignments with on-demand permission checks from the host, a
 * filterable grid over the people or acceptances supplementary records, a CSV export of the
 * current stock view, and a single-record export with a format picker. Each dialog is built in
 * code, wired to local closures and shown with ShowDialog inside a using block, so its controls
 * are disposed when it closes. Record-grid filters live in an instance cache keyed by host origin,
 * user, project and collection, so reopening the grid in the same context restores the last
 * filters. Host calls go through the shared api session, and a 401 during a permission check
 * closes the dialog and hands over to SessionExpired.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Engineering.Employee
{
    public partial class EmployeeForm : Form
    {
        private async Task ShowAssignments()
        {
            // A signed-in user is required; otherwise this throws with a message asking the user
            // to sign in first.
            if (signedInUser == null) throw new Exception("请先使用原业务账号登录。");
            // The session is captured once, so the later permission click queries the same session
            // that produced the list.
            var session = api;
            object value = await session.Call("/api/authorization/assignments", null); var data = Api.Obj(value);
            using (var dialog = new ResponsiveForm { Text = "我的全部任职与权限", Size = new Size(920, 650), MinimumSize = new Size(700, 460), StartPosition = FormStartPosition.CenterParent, Font = Font })
            {
                var intro = new Label { Dock = DockStyle.Top, Height = 76, Padding = new Padding(12), Text = "同一账号的项目、小组和角色分别保存。这里读取主机当前授权；角色名称不会自动授予财务、安全档案或其他范围的权限。" };
                var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(880, 500), SplitterDistance = 370 };
                var list = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
                var detail = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, BackColor = Color.White };
                var read = new Button { Text = "核对所选范围的有效权限", Dock = DockStyle.Bottom, Height = 46 };
                // Each assignment becomes a Row whose label joins the scope name, the translated
                // role labels and whether it is active now. The raw item is kept in Data for the
                // detail text and the permission lookup.
                foreach (var item in Values(data, "assignments"))
                {
                    var row = Map(item); var scope = Map(row["scope"]);
                    var roleLabels = new List<string>();
                    foreach (var role in Values(row, "roles")) roleLabels.Add(ScopedAuthorizationText.Label("roles", Scalar(role)));
                    list.Items.Add(new Row
                    {
                        Data = item,
                        Label = Api.Str(scope, "name") + " · " + string.Join("、", roleLabels) +
                                " · " + (Convert.ToBoolean(row["activeNow"]) ? "有效" : "已结束或待生效")
                    });
                }
                list.SelectedIndexChanged += delegate
                {
                    var row = list.SelectedItem as Row;
                    if (row != null) detail.Text = ScopedAuthorizationText.Assignment(row.Data);
                };
                // Fetches the effective permissions for the selected assignment's scope id,
                // escaped into the query string. The button stays disabled while the request runs.
                // The await can finish after the dialog has closed, so every write to the UI first
                // checks IsDisposed.
                read.Click += async delegate
                {
                    var row = list.SelectedItem as Row;
                    if (row == null) return;
                    read.Enabled = false;
                    try
                    {
                        var mapped = Map(row.Data);
                        var scope = Map(mapped["scope"]);
                        var permissions = await session.Call("/api/authorization/permissions?scope=" + Uri.EscapeDataString(Api.Str(scope, "id")), null);
                        if (!dialog.IsDisposed)
                            detail.Text = ScopedAuthorizationText.Assignment(row.Data) + "\r\n\r\n" +
                                ScopedAuthorizationText.Permissions(permissions);
                    }
                    catch (Exception error)
                    {
                        // A 401 ends the session: the dialog is closed before SessionExpired runs.
                        // Any other failure is shown in the detail pane, together with a note that
                        // no permission was granted.
                        if (error is ApiFailure && ((ApiFailure)error).StatusCode == 401)
                        {
                            dialog.Close(); SessionExpired();
                        }
                        else if (!dialog.IsDisposed) detail.Text = "权限未确认：" + error.Message + "\r\n没有因此授予权限。";
                    }
                    finally { if (!dialog.IsDisposed) read.Enabled = true; }
                };
                // The Fill controls are added before the docked button and intro label, so
                // WinForms places the bottom button and top intro first and gives the remaining
                // space to the list and detail pane.
                split.Panel1.Controls.Add(list); split.Panel2.Controls.Add(detail); split.Panel2.Controls.Add(read);
                dialog.Controls.Add(split); dialog.Controls.Add(intro);
                // Selecting the first row raises SelectedIndexChanged, which fills the detail
                // pane; with no rows a fixed notice is shown instead.
                if (list.Items.Count > 0) list.SelectedIndex = 0;
                else detail.Text = "当前账号没有单独登记的范围任职。现有账号和原业务记录保持不变。";
                dialog.ShowDialog(this);
            }
        }
        // Filter codes and their labels are aligned by index; "all" matches any value.
        static readonly string[] supplementaryDisciplines = { "all", "土建", "矿建", "机电", "通用" };
        /// <summary>
        /// These labels share positions with the discipline codes except at index 0. The stored
        /// discipline is always taken from supplementaryDisciplines, so "all" is not found among
        /// these labels and is restored to index 0 through Math.Max.
        /// </summary>
        static readonly string[] supplementaryProfessions = { "全部专业", "土建", "矿建", "机电", "通用" };
        /// <summary>
        /// Status codes and their display labels are aligned by index; refill stores the code, and
        /// the grid restores the position by searching the codes.
        /// </summary>
        static readonly string[] supplementaryStatusCodes = { "all", "draft", "review", "returned", "approved" };
        static readonly string[] supplementaryStatuses = { "全部状态", "草稿", "待审核", "已退回", "已批准／登记" };
        static readonly Dictionary<string, string> SupplementaryLabels = new Dictionary<string, string> { { "people", "人员安全档案" }, { "acceptances", "内部验收申请" } };
        /// <summary>
        /// Returns the same mutable SupplementaryFilters object for one origin, user, project and
        /// collection, for example the key "originA|u1|p7|people"; an empty origin is used when no
        /// profile is set. When a new key arrives and 200 entries already exist, the whole cache is
        /// cleared rather than a single entry being evicted.
        /// </summary>
        SupplementaryFilters SupplementaryFiltersFor(string collection)
        {
            string cache = (api.Profile == null ? "" : api.Profile.origin) + "|" + Api.Str(signedInUser, "id") + "|" + Id(project) + "|" + collection;
            if (!supplementaryFilters.ContainsKey(cache)) { if (supplementaryFilters.Count >= 200) supplementaryFilters.Clear(); supplementaryFilters[cache] = new SupplementaryFilters(); }
            return supplementaryFilters[cache];
        }
        /// <summary>
        /// pid and actor are the project id and user id passed in by the caller. If either no
        /// longer matches the current state, the method returns without showing anything.
        /// </summary>
        private async Task ShowSupplementaryCollection(string collection, string pid, string actor)
        {
            if (signedInUser == null || project == null || Id(project) != pid ||
                Api.Str(signedInUser, "id") != actor) return;
            string title = SupplementaryLabels[collection];
            // The "people" collection switches the labels, filter options and fourth column to
            // personnel fields.
            bool personal = collection == "people";
            using (var dialog = new ResponsiveForm { Text = title, Size = new Size(1040, 660), MinimumSize = new Size(800, 500), StartPosition = FormStartPosition.CenterParent, Font = Font })
            {
                var filters = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    Height = 82,
                    ColumnCount = 3,
                    RowCount = 2,
                    Padding = new Padding(8),
                    BackColor = Color.FromArgb(248, 250, 252)
                };
                filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
                filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
                filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
                filters.Controls.Add(new Label
                {
                    Text = "搜索姓名、岗位或状态",
                    Dock = DockStyle.Fill
                }, 0, 0);
                filters.Controls.Add(new Label
                {
                    Text = personal ? "专业" : "验收阶段",
                    Dock = DockStyle.Fill
                }, 1, 0);
                filters.Controls.Add(new Label { Text = "当前状态", Dock = DockStyle.Fill }, 2, 0);
                var query = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(4) };
                var disciplineChoice = Options(
                    personal ? supplementaryProfessions : supplementaryDisciplines);
                disciplineChoice.Dock = DockStyle.Fill;
                disciplineChoice.Margin = new Padding(4);
                var stateChoice = Options(supplementaryStatuses);
                stateChoice.Dock = DockStyle.Fill;
                stateChoice.Margin = new Padding(4);
                filters.Controls.Add(query, 0, 1);
                filters.Controls.Add(disciplineChoice, 1, 1);
                filters.Controls.Add(stateChoice, 2, 1);
                // refill writes the filter values back into this shared object, so they survive
                // after the dialog closes.
                var selected = SupplementaryFiltersFor(collection);
                query.Text = selected.Query;
                // Saved choices are restored by looking them up in the label or code arrays, and
                // an unknown value (-1) is clamped to 0. For example, Status "review" restores
                // index 2, while Discipline "all" on the people grid is missing from the
                // profession labels and falls back to 0.
                int choiceIndex = Math.Max(0,
                    Array.IndexOf(personal ? supplementaryProfessions : supplementaryDisciplines,
                        selected.Discipline));
                disciplineChoice.SelectedIndex = choiceIndex;
                int stateIndex = Math.Max(0, Array.IndexOf(supplementaryStatusCodes, selected.Status));
                stateChoice.SelectedIndex = stateIndex;
                var count = new Label { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(10, 0, 10, 0) };
                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                    RowHeadersVisible = false,
                    ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
                };
                grid.Columns.Add("name", personal ? "姓名" : "验收名称");
                grid.Columns.Add("file", personal ? "专业" : "分级");
                grid.Columns.Add("person", "经办人");
                grid.Columns.Add("date", personal ? "当前附件" : "状态");
                var empty = new Label
                {
                    Text = personal
                        ? "当前项目还没有人员专业档案。\r\n项目经理、技术负责人或资料员可在“档案创建授权”中授权后，由已授权成员新建。"
                        : "当前项目还没有验收资料。\r\n项目经理、技术负责人或资料员可在“档案创建授权”中授权后，由已授权成员新建。",
                    AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Fill, ForeColor = Color.DimGray, Visible = false
                };
                // While set, resetting makes refill return at once, so clearing three filter
                // controls rebuilds the grid once instead of three times.
                bool resetting = false;
                // Rebuilds the grid from Records(collection). It saves the current filter values,
                // resolves each record's owner to a project member name (falling back to the raw
                // owner id), skips records that SupplementaryRecordFilter rejects and tags each
                // added row with its record. It does nothing if the controls are disposed or the
                // project or user has changed since the dialog opened.
                Action refill = () =>
                {
                    if (resetting || query.IsDisposed || project == null || Id(project) != pid ||
                        Api.Str(signedInUser, "id") != actor) return;
                    selected.Query = query.Text;
                    selected.Discipline = supplementaryDisciplines[
                        Math.Max(0, disciplineChoice.SelectedIndex)];
                    selected.Status = supplementaryStatusCodes[
                        Math.Max(0, stateChoice.SelectedIndex)];
                    grid.Rows.Clear();
                    foreach (var item in Records(collection))
                    {
                        string owner = Api.Str(item, "owner");
                        string ownerName = Values(Map(project), "members")
                            .Where(m => Id(m) == owner).Select(m => Api.Str(m, "name"))
                            .FirstOrDefault();
                        if (string.IsNullOrEmpty(ownerName)) ownerName = owner;
                        if (!SupplementaryRecordFilter.Matches(
                            selected.Query, selected.Discipline, selected.Status,
                            Api.Str(item, "title"), Api.Str(item, "name"),
                            Api.Str(item, "date"), ownerName, Id(item),
                            Api.Str(item, "discipline"), Api.Str(item, "status"))) continue;
                        // In the fourth column, people records show their attachment count, for
                        // example "3 份", and acceptance records show the status label from
                        // SupplementaryState.
                        int index = grid.Rows.Add(
                            Api.Str(item, "name"),
                            Api.Str(item, personal ? "discipline" : "level"),
                            Api.Str(item, "creatorName"),
                            personal
                                ? Values(Map(item), "files").Length + " 份"
                                : SupplementaryState(Api.Str(item, "status")));
                        grid.Rows[index].Tag = item;
                    }
                    // Exactly one of the empty notice and the grid is visible; both are docked to
                    // fill the same area.
                    count.Text = "显示 " + grid.Rows.Count + " 条记录";
                    empty.Visible = grid.Rows.Count == 0;
                    grid.Visible = grid.Rows.Count > 0;
                };
                query.TextChanged += delegate { refill(); };
                disciplineChoice.SelectedIndexChanged += delegate { refill(); };
                stateChoice.SelectedIndexChanged += delegate { refill(); };

                var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(8), WrapContents = false };
                // The two Fill controls go in first, so the top filter panel and the bottom count
                // label and button bar are docked before the remaining area is filled.
                dialog.Controls.Add(empty);
                dialog.Controls.Add(grid); dialog.Controls.Add(filters);
                dialog.Controls.Add(count); dialog.Controls.Add(bar);
                // Opens the editor with no record, in the people or acceptance mode matching this
                // grid.
                bar.Controls.Add(PlainButton("新建记录", () => EditSupplementaryRecord(personal, null)));
                bar.Controls.Add(PlainButton("清空筛选", () =>
                {
                    resetting = true;
                    query.Clear();
                    disciplineChoice.SelectedIndex = 0;
                    stateChoice.SelectedIndex = 0;
                    resetting = false;
                    refill();
                    return Task.FromResult(0);
                }));
                // Throws when no row is selected; otherwise opens the record stored in the current
                // row's Tag.
                bar.Controls.Add(PlainButton("查看记录", () =>
                {
                    if (grid.CurrentRow == null || grid.CurrentRow.Tag == null)
                        throw new Exception("请先选择一条记录。");
                    ShowSupplementaryRecord(personal, grid.CurrentRow.Tag);
                    return Task.FromResult(0);
                }));
                // Uploads an attachment to the selected record, using the kind "person" or
                // "acceptance" to match the collection.
                bar.Controls.Add(PlainButton("上传档案附件", async () =>
                {
                    if (grid.CurrentRow == null || grid.CurrentRow.Tag == null)
                        throw new Exception("请先新建或选择人员档案，再上传附件。");
                    await UploadAttachment(personal ? "person" : "acceptance", grid.CurrentRow.Tag);
                }));
                // The change handlers were attached after the restored values were set, so this
                // call is the first fill and uses those values.
                refill();
                grid.CellDoubleClick += (sender, e) =>
                {
                    if (e.RowIndex >= 0)
                        ShowSupplementaryRecord(personal, grid.Rows[e.RowIndex].Tag);
                };
                dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Requires a project, asks for a target file, then requests the host export for the
        /// current stock filters and writes the returned bytes as they are. In the material view
        /// kind=material and type=all are sent with empty handler, from and to; in any other view
        /// kind=stock and type carries stockView.
        /// </summary>
        private async Task ExportStock()
        {
            RequireProject();
            using (var save = new SaveFileDialog
            {
                Filter = "CSV 台账|*.csv",
                FileName = "库存-" + stockView + ".csv",
                OverwritePrompt = true
            })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                string path = "/api/projects/" + Id(project) + "/export?format=csv&kind=" +
                    (stockView == "material" ? "material" : "stock") +
                    "&type=" + (stockView == "material" ? "all" : stockView) +
                    "&warehouse=" + Uri.EscapeDataString(stockWarehouse) +
                    "&q=" + Uri.EscapeDataString(stockQuery) +
                    "&handler=" + Uri.EscapeDataString(stockView == "material" ? "" : stockHandler) +
                    "&from=" + (stockView == "material" ? "" : stockFrom) +
                    "&to=" + (stockView == "material" ? "" : stockTo);
                // Nothing is requested if the save dialog was cancelled, since that case returned
                // above.
                byte[] bytes = await api.Bytes(path, "GET");
                File.WriteAllBytes(save.FileName, bytes);
                status.Text = "已保存主机返回的完整筛选结果；包含统计范围和分类合计。";
            }
        }
        /// <summary>
        /// choices and visibleChoices are kept aligned by index. The Word and print HTML options
        /// are added only when the record has a "fields" dictionary. If FormFields returns false
        /// the export is cancelled.
        /// </summary>
        private async Task ExportSupplementaryRecord(string collection, object record)
        {
            var choices = new List<string> { "zip", "csv", "json" };
            var visibleChoices = new List<string>
            {
                "ZIP · 本记录与原件", "CSV · 本记录清单（不含原件）", "JSON · 本记录与原件实物"
            };
            if (Map(record).ContainsKey("fields") &&
                Map(record)["fields"] is Dictionary<string, object>)
            {
                choices.Add("docx");
                visibleChoices.Add("Word · 本记录结构化内容");
                choices.Add("print");
                visibleChoices.Add("打印 HTML · 需浏览器打印／另存 PDF");
            }
            var format = Options(visibleChoices.ToArray());
            if (!FormFields("导出本记录",
                "只导出这条获授权记录。Word／打印不含附件原件；另存 PDF 需本人使用系统打印。",
                new[] { "格式" }, new Control[] { format })) return;
            // The chosen position selects the format code; for example, index 3 passes "docx" to
            // Export.
            await Export(collection, record, choices[format.SelectedIndex], "");
        }
    }
}
