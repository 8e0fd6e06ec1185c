/*
 * Lets a business administrator pick an account action from a modal list of users loaded from the
 * admin endpoint, then runs that action after the list closes. The list dialog only records which
 * button was pressed and which row was selected; the follow-up forms run afterwards on that
 * captured state. The rename, transfer, delete, reset and enable/disable actions return without
 * reloading projects. Project creation, account creation and role editing fall through to a
 * project reload. A successful rename reopens the whole management flow.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Engineering.Employee
{
    public partial class EmployeeForm
    {
        /// <summary>
        /// Throws before any network call when the signed-in user lacks business-admin rights. Once
        /// the dialog exists, the finally block disposes it on every exit path, including the early
        /// returns and exceptions raised by the follow-up forms.
        /// </summary>
        private async Task ManageAccounts()
        {
            if (!CanManageBusinessAccounts()) throw new Exception("账号和项目管理需要业务管理员身份。");
            object data = await api.Call("/api/admin");
            Form dialog = new ResponsiveForm {
                Text = "账号与项目管理",
                Size = new Size(860, 580),
                StartPosition = FormStartPosition.CenterParent,
                Font = this.Font
            };
            try
            {
            DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
            grid.Columns.Add("name", "姓名"); grid.Columns.Add("username", "账号"); grid.Columns.Add("role", "身份"); grid.Columns.Add("active", "状态");
            // Each row keeps the raw user object in Tag, so a later button click can hand the
            // whole account to the action handlers instead of looking it up again.
            foreach (object u in Api.Arr(Api.Obj(data)["users"])) { int row = grid.Rows.Add(Api.Str(u, "name"), Api.Str(u, "username"), Convert.ToBoolean(Api.Obj(u)["admin"]) ? "业务管理员" : "普通员工", Convert.ToBoolean(Api.Obj(u)["active"]) ? "启用" : "停用"); grid.Rows[row].Tag = u; }
            Label hint = new Label { Dock = DockStyle.Top, Height = 60, Text = "管理员可管理账号和项目。处理项目业务需另行加入项目，财务权限不自动授予。\r\n下列操作继续使用主机原有权限核验；关闭本窗口不影响业务服务。", Padding = new Padding(12) };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62 };
            // These are set only by the button handlers. If the dialog is closed another way, both
            // stay null and the dispatch below reaches the final plain return.
            string selected = null; object selectedAccount = null;
            string[] labels = new string[] { "创建账号", "创建项目", "设置成员角色", "修改姓名", "重置临时密码", "停用/启用账号", "移交责任", "删除停用账号" };
            foreach (string label in labels) {
                // Copies the loop variable so each click handler captures its own label text.
                string value = label;
                Button b = new Button { Text = value, AutoSize = true, Height = 40 };
                b.Click += delegate {
                    selected = value;
                    grid.Tag = value;
                    // The selection is read at click time. With no selected row, the account stays
                    // null and the chosen handler receives null.
                    if (grid.SelectedRows.Count > 0) selectedAccount = grid.SelectedRows[0].Tag;
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                actions.Controls.Add(b);
            }
            dialog.Controls.Add(grid); dialog.Controls.Add(hint); dialog.Controls.Add(actions); dialog.ShowDialog(this);
            // The dispatch compares the captured button text with the same literals used in the
            // labels array, so renaming a button label means changing both places.
            if (selected != null && selected == "修改姓名") {
                await RenameManagedAccount(selectedAccount);
                return;
            } else if (selected != null && selected == "移交责任") {
                await TransferManagedAccount(selectedAccount, data);
                return;
            } else if (selected != null && selected == "删除停用账号") {
                await DeleteManagedAccount(selectedAccount);
                return;
            } else if (selected != null && selected == "重置临时密码") {
                await ResetManagedAccount(selectedAccount);
                return;
            } else if (selected != null && selected == "停用/启用账号") {
                await ToggleManagedAccount(selectedAccount);
                return;
            } else if (selected != null && selected == "创建项目") {
                await SubmitText("创建项目", "实际项目名称（不会自动授予成员或财务权限）", "确认创建项目", CreateProject, null);
            } else if (selected != null && selected == "创建账号") {
                TextBox rosterName = new TextBox();
                TextBox username = new TextBox();
                TextBox unit = new TextBox();
                await SubmitFields("创建普通员工账号", "新账号不自动加入项目；临时密码仅在创建后显示。",
                    "确认创建员工账号", new string[] { "登录名", "姓名", "单位" },
                    new Control[] { username, rosterName, unit },
                    async delegate {
                        string name = rosterName.Text.Trim();
                        string login = username.Text.Trim();
                        // Validates before sending the account request: after trimming, the login
                        // must be at least 3 characters and the name must not be empty. The unit
                        // field is not checked.
                        if (login.Length < 3 || name.Length == 0) throw new Exception("请填写登录名和姓名。");
                        await new NewAccountInput { context = new AccountDialogData { data = data, owner = this }, name = rosterName, username = username, unit = unit }.CreateAccount();
                    }, null);
            } else if (selected != null) {
                // Fetches the admin data again so the project, user and role lists reflect the
                // current server state rather than the snapshot shown in the grid.
                data = await api.Call("/api/admin");
                ComboBox projectCombo = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList};
                ComboBox personCombo = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList};
                foreach (object p in Api.Arr(Api.Obj(data)["projects"])) projectCombo.Items.Add(new Row {Data = p, Label = Api.Str(p, "name")});
                foreach (object u in Api.Arr(Api.Obj(data)["users"])) personCombo.Items.Add(new Row {Data = u, Label = Api.Str(u, "name") + " · " + Api.Str(u, "username")});
                // This check runs after both combos are filled. With no projects, the role form
                // never opens and the exception propagates to the caller; the finally block still
                // disposes the dialog.
                if (projectCombo.Items.Count == 0) throw new Exception("尚无实际项目，暂不能分配项目角色。账号管理仍可使用。");
                CheckedListBox roles = new CheckedListBox {Height = 220, CheckOnClick = true};
                Dictionary<string, string> labelsById = new Dictionary<string, string> {
                    {"manager", "项目经理"}, {"executor", "执行人员"}, {"reviewer", "内部复核"}, {"viewer", "项目只读"}, {"finance", "财务人员"},
                    {"budgeter", "预算编制"}, {"cashier", "出纳登记"}, {"warehouse", "库管"}, {"template_admin", "模板管理员"},
                    {"safety", "安全档案管理员"}, {"client_review", "甲方复检"}, {"client_accept", "甲方验收"}, {"client_view", "甲方查看"},
                    {"allocation_entry", "分摊经办"}, {"allocation_review", "分摊复核"}, {"allocation_view", "分摊查看"},
                    {"allocation_export", "分摊导出"}, {"finance_export", "财务导出"}, {"finance_view", "财务查看"}, {"finance_entry", "财务经办"},
                    {"finance_review", "财务复核"}, {"finance_publish", "摘要发布"}, {"finance_summary", "已发布摘要查看"}
                };
                foreach (object role in Api.Arr(Api.Obj(data)["roles"])) {
                    string roleId = Convert.ToString(role);
                    // Role ids missing from the table show their raw id as the label, so roles the
                    // table does not know still appear and can be checked.
                    roles.Items.Add(new Row {Data = roleId, Label = labelsById.ContainsKey(roleId) ? labelsById[roleId] : roleId});
                }
                Label roleStatus = new Label { AutoSize = true, MaximumSize = new Size(680, 0) };
                // The editor reloads the saved roles of the chosen project and person from the
                // memberships, and sends them back as the expected roles with the new set.
                var editor = new MemberRoleEditor { context = new AccountDialogData { data = data, owner = this }, projectCombo = projectCombo, personCombo = personCombo, roles = roles, roleStatus = roleStatus };
                // Both selection handlers and the explicit call below go through this delegate. It
                // must be set before the handlers can fire.
                editor.load = editor.LoadRoles;
                projectCombo.SelectedIndexChanged += editor.OnProjectChanged;
                personCombo.SelectedIndexChanged += editor.OnUserChanged;
                string selectedUserId = selectedAccount == null ? "" : Api.Str(selectedAccount, "id");
                string currentProjectId = project == null ? "" : Api.Str(project, "id");
                // Picks the starting project from the account selected in the grid and the form's
                // current project; either id is empty when there is no selection or no current
                // project.
                string preferredProjectId = MemberRolePreset.InitialProject(data, selectedUserId, currentProjectId);
                // The person is preselected before the project, and matching is by id string. If
                // no row matches, that combo keeps no selection.
                foreach (Row item in personCombo.Items) if (Api.Str(item.Data, "id") == selectedUserId) { personCombo.SelectedItem = item; break; }
                foreach (Row item in projectCombo.Items) if (Api.Str(item.Data, "id") == preferredProjectId) { projectCombo.SelectedItem = item; break; }
                // Loads once after both preselections so the checked roles match the final project
                // and person pair, even when neither selection event fired.
                editor.load();
                await SubmitFields("设置项目成员角色", "请明确选择项目及人员。提交将替换该成员现有角色；甲乙方身份不得混用，财务操作须另获授权。",
                    "确认设置成员角色", new string[] { "项目", "人员", "项目成员角色（已保存角色自动勾选）", "当前状态" }, new Control[] {
                        projectCombo, personCombo, roles, roleStatus
                    }, editor.SaveRoles, null);
            } else return;
            // A refresh failure is reported in the status bar instead of thrown, because the
            // creation or role change has already gone through. The message tells the user not to
            // repeat it.
            try { await LoadProjects(); } catch { status.Text = "已返回账号管理流程；列表刷新失败，请核对，不重复创建或配置。"; }
            }
            finally { if (dialog != null) dialog.Dispose(); }
        }

        /// <summary>
        /// Returns without reopening anything when the form is cancelled or the response fails the
        /// check in the callback.
        /// </summary>
        private async Task RenameManagedAccount(object target)
        {
            // Checked once before the form opens and again at submit, since the account can change
            // while the form is open.
            RequireManagedOrdinaryAccount(target);
            // The signed-in user id is captured at open time. The submit handler compares it with
            // the current one to refuse a submit made under a different login.
            string actor = Api.Str(signedInUser, "id");
            string id = Api.Str(target, "id");
            string oldName = Api.Str(target, "name");
            TextBox name = new TextBox { Text = oldName, MaxLength = 80 };
            bool changed = await SubmitFields("修改人员姓名", "账号：" + Api.Str(target, "username") +
                "。只修改当前姓名，登录名、密码、任职、权限及历史作者不变。",
                "确认修改姓名", new string[] { "姓名" }, new Control[] { name },
                async delegate {
                    RequireManagedOrdinaryAccount(target);
                    if (Api.Str(this.signedInUser, "id") != actor) throw new Exception("业务登录身份已变化，请重新打开。");
                    string next = name.Text.Trim();
                    // The 80-character limit matches MaxLength on the text box. The length check
                    // here still applies because the text is trimmed first.
                    if (next.Length == 0 || next.Length > 80) throw new Exception("姓名须为 1–80 个字符。");
                    // Sends the name shown when the form opened as expectedName, alongside the new
                    // name. The callback accepts the response only when ok is exactly true and the
                    // returned user has the same id and the new name.
                    await CallForEditor("/api/admin", new { action = "user.name", id = id, expectedName = oldName, name = next }, delegate (object response) {
                        object user = Api.Obj(response).ContainsKey("user") ? Api.Obj(response)["user"] : null;
                        return Api.Obj(response).ContainsKey("ok") && object.Equals(Api.Obj(response)["ok"], true) &&
                            Api.Str(user, "id") == id && Api.Str(user, "name") == next;
                    });
                }, null);
            // Reopens the management dialog on success so a fresh admin fetch shows the new name.
            // The earlier grid data is not reused.
            if (changed) await ManageAccounts();
        }
    }
}
