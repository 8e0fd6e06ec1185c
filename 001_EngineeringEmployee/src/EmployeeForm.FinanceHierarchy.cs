/*
 * Reads the finance hierarchy from the host and shows it in a modal dialog: visible nodes on the
 * left, and the selected node's host-computed summary on the right, fetched again each time the
 * selection changes. Totals are shown only when the host reports the setup as complete. Yuan turns
 * hundredth-unit amounts into two-decimal text, and a missing amount becomes "—".
 * RefreshPendingProjectAsync reloads the open project read-only, but only when the selected
 * pending operation belongs to that project.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Engineering.Employee {
    public partial class EmployeeForm {
        private async Task ShowOrganizationFinanceAsync() {
            // The hierarchy is fetched before any control is built, so a failing call means no
            // dialog is shown.
            object response = await api.Call("/api/finance-hierarchy");
            var payload = Api.Obj(response);
            using (ResponsiveForm form = new ResponsiveForm()) {
                form.Text = "工程协同 · 分层财务";
                form.Size = new Size(900, 650);
                form.MinimumSize = new Size(650, 450);
                form.StartPosition = FormStartPosition.CenterParent;
                form.Font = Font;
                Label note = new Label {
                    Dock = DockStyle.Top,
                    Height = 56,
                    Padding = new Padding(12),
                    Text = "项目部 → 土建／机电／矿建 → 短期小项目。仅显示当前账号有权查看的层级，金额由主机计算。"
                };
                // Size is set before SplitterDistance because WinForms rejects a distance of 270
                // that does not fit inside the default control width.
                SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(880, 550), SplitterDistance = 270 };
                ListBox list = new ListBox { Dock = DockStyle.Fill };
                TextBox details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
                split.Panel1.Controls.Add(list);
                split.Panel2.Controls.Add(details);
                // The Fill split is added before the Top note so that the note takes its strip
                // first and the split fills the remaining space.
                form.Controls.Add(split);
                form.Controls.Add(note);
                // A missing "setupComplete" key counts as incomplete, so no partial totals are
                // shown.
                bool complete = payload.ContainsKey("setupComplete") && Convert.ToBoolean(payload["setupComplete"]);
                if (!complete) {
                    details.Text = "项目层级尚未完整配置。完成配置前不显示可能遗漏项目的合计。";
                } else {
                    foreach (object item in Api.Arr(payload["nodes"])) {
                        var n = Api.Obj(item);
                        string level = Api.Str(n, "level");
                        // Any level other than "department" or "discipline" is labelled as a small
                        // project.
                        string prefix = level == "department" ? "项目部" : level == "discipline" ? "专业" : "小项目";
                        list.Items.Add(new Row { Data = n, Label = prefix + " · " + Api.Str(n, "name") });
                    }
                    // The setup is complete but no nodes came back, which means this account may
                    // not view any level.
                    if (list.Items.Count == 0)
                        details.Text = "当前账号没有分层财务查看权限。";
                }
                list.SelectedIndexChanged += async delegate {
                    var row = list.SelectedItem as Row;
                    if (row == null) return;
                    // The list stays disabled while a summary loads, so a second selection cannot
                    // start an overlapping request. The finally block re-enables it even after an
                    // error.
                    list.Enabled = false;
                    details.Text = "正在读取主机汇总…";
                    try {
                        object summary = await api.Call("/api/finance-hierarchy/" + Api.Str(row.Data, "id"));
                        var s = Api.Obj(summary);
                        // "inclusive" covers the node plus its descendants, while "direct" covers
                        // only this node. A missing section is passed on as null.
                        var total = Map(s.ContainsKey("inclusive") ? s["inclusive"] : null);
                        var direct = Map(s.ContainsKey("direct") ? s["direct"] : null);
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine(Api.Str(s, "name") + " · 含下级汇总" + "\r\n");
                        // Each raw key name is printed as its own label, so six lines always
                        // appear, with "—" for any amount the host omitted.
                        foreach (string key in new[] { "budget", "spending", "received", "paid", "receivable", "payable" }) sb.AppendLine(key + "：" + Yuan(total, key) + " 元");
                        sb.AppendLine("\r\n本层直接发生：预算 " + Yuan(direct, "budget") + " 元；支出 " + Yuan(direct, "spending") + " 元");
                        sb.AppendLine("\r\n下级");
                        foreach (object child in Values(s, "breakdown")) {
                            var c = Map(child);
                            var t = Map(c.ContainsKey("totals") ? c["totals"] : null);
                            sb.AppendLine(Api.Str(c, "name") + "：预算 " + Yuan(t, "budget") + " 元；支出 " + Yuan(t, "spending") + " 元");
                        }
                        sb.AppendLine("\r\n截至 " + ReadableDate(Api.Str(s, "asOf")) + "。分摊趋势不等于现金收付。");
                        details.Text = sb.ToString();
                    } catch (Exception ex) { details.Text = "读取未完成：" + ex.Message; } finally { list.Enabled = true; }
                };
                form.ShowDialog(this);
            }
        }
        /// <summary>
        /// An amount the host keeps in hundredths, shown in yuan with two decimals; a missing one as "—".
        /// </summary>
        private static string Yuan(System.Collections.Generic.Dictionary<string, object> totals, string key) {
            object value;
            // For example, a stored 123456 gives "1234.56". A null or absent key gives "—".
            return totals.TryGetValue(key, out value) && value != null ? (Convert.ToDecimal(value) / 100m).ToString("0.00") : "—";
        }
        private async Task RefreshPendingProjectAsync(ListBox list, ResponsiveForm form) {
            try {
                Row row = list.SelectedItem as Row;
                // Validation failures are thrown so that the catch below shows them in one message
                // box.
                if (row == null) throw new Exception("请先选择待核对操作。");
                PendingOperation operation = (PendingOperation)row.Data;
                // The operation may only be checked against the project currently loaded, matched
                // by id.
                if (project == null || Id(project) != operation.project) throw new Exception("请返回项目选择器，选择登记所列项目后只读查看正式记录和历史。");
                await LoadProject();
                MessageBox.Show(form, "当前项目已只读刷新。请在原业务页面查看对应记录及历史；此次刷新没有解除登记。", "只读核对");
            } catch (Exception ex) {
                MessageBox.Show(form, ex.Message, "核对未完成");
            }
        }
    }
}
