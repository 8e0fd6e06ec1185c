/*
 * Adds the employee form's three-module members: handing an acceptance record on to the client
 * side, role and read-only checks read from the current project map, shared builders for buttons,
 * grids and filters, and the professional library page. Button handlers are async; they collect
 * input through TextValue, build anonymous payloads and send them through SendModuleCommand to
 * SendProjectCommand. The state they share is the project map, signedInUser and the library filter
 * fields (libraryDomain, libraryGroup, libraryCategory, libraryDiscipline, libraryQuery).
 * RenderLibraryUi reads those fields to build its controls and writes them back before calling
 * RenderReferencePage to rebuild. ModuleClient feeds ModuleReadOnly, which gates LibraryWrite,
 * WarehouseWrite and the library state hint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Engineering.Employee
{
    public partial class EmployeeForm
    {
        /// <summary>
        /// Does nothing while no review is recorded. Otherwise the policy picks a disposition from
        /// whether the upload file is empty: Submit hands the record to SubmitClientAcceptance,
        /// ExplicitException sends the status action with the fixed exception note, and any other
        /// disposition returns without sending.
        /// </summary>
        private async Task ReviewSupplementaryAcceptance(object record)
        {
            string review = AcceptanceReview(record);
            if (string.IsNullOrEmpty(review))
            {
                return;
            }
            string file = Api.Str(record, "uploadFile");
            // The action name depends only on the template_admin role and is worked out even when
            // the Submit branch does not use it.
            string actionName = ThreeModulePolicy.RenderedStatusAction("submit_for_review", HasRole("template_admin"));
            FormParts.Disposition choice = ThreeModulePolicy.SupplementaryAcceptanceDisposition(HasSupplementaryException(file));
            if (choice == FormParts.Disposition.Submit)
            {
                await SubmitClientAcceptance(record);
                return;
            }
            if (choice == FormParts.Disposition.ExplicitException)
            {
                await SendModuleCommand(actionName, new { id = Id(record), supplementNote = ThreeModulePolicy.SupplementaryExceptionText });
            }
        }

        /// <summary>
        /// The internal review result recorded on the acceptance: "pass", "return", or "" before any.
        /// </summary>
        private string AcceptanceReview(object record)
        {
            return Api.Str(record, "review");
        }

        /// <summary>
        /// An acceptance without an uploaded supplement file is handled as an exception.
        /// </summary>
        private static bool HasSupplementaryException(string file)
        {
            return string.IsNullOrEmpty(file);
        }

        /// <summary>
        /// One answer typed by the user; null when cancelled.
        /// </summary>
        private Task<string> TextValue(string title, string prompt, bool multiline = false)
        {
            // Multiline answers use the Notes() box; single-line answers are capped at 2000
            // characters. FormFields runs synchronously, so the result is wrapped with
            // Task.FromResult and callers can still await it. A false return from FormFields gives
            // null, which callers treat as cancel.
            var box = multiline ? Notes() : new TextBox { MaxLength = 2000 };
            return Task.FromResult(FormFields(title, prompt, new[] { prompt }, box) ? box.Text : null);
        }

        /// <summary>
        /// Holds the approval status string that SubmitAcceptanceToClient sends as approvalStatus.
        /// </summary>
        private static class AcceptanceStatus
        {
            internal const string ApprovedForFormalIssue = "approved_for_formal_issue";
        }

        /// <summary>
        /// Asks for the job number first and then, if the policy requires it, for a supplement
        /// note. Cancelling either prompt returns before anything is sent, so no partial command
        /// goes out.
        /// </summary>
        private async Task SubmitAcceptanceToClient(object record)
        {
            string file = Api.Str(record, "uploadFile");
            string actionName = ThreeModulePolicy.RenderedStatusAction("submit_for_review", HasRole("template_admin"));
            string jobNo = await TextValue("送施工单位号", "请填写由施工单位分配的签收、客户端和签收报告分隔标记。");
            // Only a cancelled prompt stops here; an empty job number is not null and is sent as
            // is.
            if (jobNo == null)
            {
                return;
            }
            string supplement = null;
            // Whether a note is needed comes from the policy, given whether the record has no
            // uploaded file.
            if (ThreeModulePolicy.ShouldRequestSupplement(HasSupplementaryException(file)))
            {
                supplement = await TextValue("补发说明", "填写本次补充发起依据或接受补充发起例外的理由。", true);
                if (supplement == null)
                {
                    return;
                }
            }
            // approver falls back to a fixed administrator object when no user is signed in.
            // approvedAt is local time with its UTC offset, in the form year-month-day hour:minute
            // +08:00.
            object payload = new { bundle = record, carrierType = "光盘", carrierNumber = "CLIENT-" + Id(record), approvalStatus = AcceptanceStatus.ApprovedForFormalIssue, approvalResult = "同意正式发起客户端填报", approver = signedInUser ?? new { id = "project_admin", name = "管理员" }, approvalOpinion = "项目管理员已完成发起前校核；同意向客户经理端发起客户端填报。", approvedAt = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm zzz"), nonClientDeviation = false, qualityReportStatus = "not_applicable", archiveStatus = "not_ready", constructionJobNo = jobNo };
            if (supplement != null)
            {
                // An anonymous type cannot gain a property, so the whole payload is rebuilt with
                // supplementNote added. Keep every field in step with the literal above.
                payload = new { bundle = record, carrierType = "光盘", carrierNumber = "CLIENT-" + Id(record), approvalStatus = AcceptanceStatus.ApprovedForFormalIssue, approvalResult = "同意正式发起客户端填报", approver = signedInUser ?? new { id = "project_admin", name = "管理员" }, approvalOpinion = "项目管理员已完成发起前校核；同意向客户经理端发起客户端填报。", approvedAt = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm zzz"), nonClientDeviation = false, qualityReportStatus = "not_applicable", archiveStatus = "not_ready", constructionJobNo = jobNo, supplementNote = supplement };
            }
            await SendModuleCommand(actionName, payload);
        }

        private void SetThreeModuleHeading()
        {
            // If the page title is not hosted directly in a Panel, no fitting is requested.
            var panel = pageTitle.Parent as Panel;
            if (panel != null)
            {
                RequestFitPageActions(panel);
            }
        }

        private string[] ModuleRoles()
        {
            // A project map without a "roles" key passes null to Api.Arr. Each entry is turned
            // into a string with Scalar.
            return Api.Arr(Map(project).ContainsKey("roles") ? Map(project)["roles"] : null).Select(Scalar).ToArray();
        }

        private string ModuleUser()
        {
            // Returns "" when nobody is signed in, so read-context checks compare against an empty
            // user id.
            return signedInUser == null ? "" : Id(signedInUser);
        }

        private bool ModuleClient()
        {
            // Any role with the ordinal prefix "client_" marks the account as client-side, for
            // example "client_viewer".
            return ModuleRoles().Any(r => r.StartsWith("client_", StringComparison.Ordinal));
        }

        private bool ModuleReadOnly()
        {
            // Read-only if the account is client-side or if the project's adminReadOnly or
            // maintenance flag is true. Convert.ToBoolean throws on a string other than "true" or
            // "false".
            return ModuleClient()
                || (Map(project).ContainsKey("adminReadOnly") && Convert.ToBoolean(Map(project)["adminReadOnly"]))
                || (Map(project).ContainsKey("maintenance") && Convert.ToBoolean(Map(project)["maintenance"]));
        }

        private bool ModuleCanExport()
        {
            // Export is blocked for client accounts and under adminReadOnly, but not under
            // maintenance alone.
            return !ModuleClient() && !(Map(project).ContainsKey("adminReadOnly") && Convert.ToBoolean(Map(project)["adminReadOnly"]));
        }

        private bool LibraryWrite(object record)
        {
            // For a new record (null), any of the manager, executor or template_admin roles may
            // write. For an existing record, a manager always may; executor and template_admin may
            // only when AccountResponsible holds for that record. Read-only mode overrides all of
            // these.
            return !ModuleReadOnly()
                   && (record == null
                       ? HasRole("manager") || HasRole("executor") || HasRole("template_admin")
                       : HasRole("manager") || (AccountResponsible(record) && (HasRole("executor") || HasRole("template_admin"))));
        }

        private bool WarehouseWrite()
        {
            return !ModuleReadOnly() && HasRole("warehouse");
        }

        private object FindModuleRecord(string collection, string id)
        {
            // Returns the first record whose Id matches, or null when none does.
            return Records(collection).FirstOrDefault(r => Id(r) == id);
        }

        private string MemberName(string id)
        {
            // Scans the project members in order. An unknown id is shown as itself, and an empty
            // id as a dash.
            foreach (object m in Values(Map(project), "members"))
            {
                if (Id(m) == id) return Api.Str(m, "name");
            }
            // Falls back to the raw id, or a dash when it is empty.
            return id == "" ? "—" : id;
        }

        private Dictionary<string, object> LibraryTree()
        {
            // Missing "catalogs" or "libraryTree" keys pass null to Map. The site-image domain is
            // dropped here, as it is also skipped in the record loop of RenderLibraryUi.
            var catalogs = Map(Map(project).ContainsKey("catalogs") ? Map(project)["catalogs"] : null);
            return Map(catalogs.ContainsKey("libraryTree") ? catalogs["libraryTree"] : null)
                .Where(p => p.Key != "现场影像资料")
                .ToDictionary(p => p.Key, p => p.Value);
        }

        private Button ModuleButton(string text, Func<Task> action, bool primary = false, bool enabled = true)
        {
            // Wraps PlainButton and only adds styling. Primary buttons get white text on blue.
            Button b = PlainButton(text, action);
            b.Enabled = enabled;
            b.BackColor = primary ? blue : Color.White;
            b.ForeColor = primary ? Color.White : ink;
            b.MinimumSize = new Size(98, 38);
            b.AccessibleName = text;
            return b;
        }

        private Button ModuleDialogButton(Form owner, string text, Func<Task> action, bool primary = false, bool enabled = true, bool closeAfter = false)
        {
            var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(98, 38), FlatStyle = FlatStyle.Flat, BackColor = primary ? blue : Color.White, ForeColor = primary ? Color.White : ink, Padding = new Padding(8, 4, 8, 4), Margin = new Padding(4), Enabled = enabled, AccessibleName = text };
            b.FlatAppearance.BorderColor = line;
            // running is captured per button. It is set inside the delegate given to ButtonAction
            // and cleared in finally, so a click that arrives while the action is still awaited
            // returns at once.
            bool running = false;
            b.Click += async delegate
            {
                if (running) return;
                await ButtonAction(b, owner, async delegate
                {
                    running = true;
                    try
                    {
                        await action();
                        // The owner closes only after the action completes without throwing, and
                        // not if it has already been disposed.
                        if (closeAfter && !owner.IsDisposed) owner.Close();
                    }
                    finally
                    {
                        running = false;
                    }
                });
            };
            return b;
        }
        /// <summary>
        /// Callers capture the project id and user before an async read, then call this afterwards.
        /// It throws if the current project, user, selected project row or returned result id no
        /// longer agree, so a stale read is never applied.
        /// </summary>
        private void CheckModuleReadContext(string pid, string user, object result = null)
        {
            var selectedProject = projects.SelectedItem as Row;
            if (!ThreeModulePolicy.SameReadContext(pid, user, Id(project), ModuleUser(), selectedProject == null ? "" : Id(selectedProject.Data), result == null ? null : Id(result)))
            {
                throw new Exception("项目或业务账号已改变；旧项目读取没有应用。请在当前项目重新核对。");
            }
        }


        private Task SendModuleCommand(string action, object payload)
        {
            // Every module command goes through SendProjectCommand unchanged.
            return SendProjectCommand(action, payload);
        }

        private Label ModuleHint(string text, bool warning = false)
        {
            // Warning hints use an amber background with brown text; normal hints use a light blue
            // background with muted text.
            return new Label { Text = text, Dock = DockStyle.Top, AutoSize = false, Height = 58, Padding = new Padding(14, 10, 14, 8), BackColor = warning ? Color.FromArgb(255, 247, 225) : Color.FromArgb(233, 242, 255), ForeColor = warning ? Color.FromArgb(138, 94, 15) : muted };
        }

        private DataGridView ModuleGrid(params string[] columns)
        {
            // Each column uses the same string for its name and header text. Rows cannot be
            // edited, added or deleted by the user.
            var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            foreach (string c in columns) grid.Columns.Add(c, c);
            StyleRecordGrid(grid);
            grid.AccessibleName = "真实项目记录列表，双击查看详情";
            return grid;
        }
        private Control ModuleEmpty(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, Padding = new Padding(24), BackColor = Color.White, ForeColor = muted, TextAlign = ContentAlignment.MiddleLeft };
        }

        private Panel ModuleSurface()
        {
            return new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16) };
        }

        private ComboBox ModuleOptions(string selected, params string[] choices)
        {
            // If selected is not among the choices, the first choice is selected; an empty list
            // stays unselected.
            var c = Options(choices);
            c.Dock = DockStyle.None;
            c.Width = 148;
            c.SelectedItem = selected;
            if (c.SelectedIndex < 0 && c.Items.Count > 0) c.SelectedIndex = 0;
            return c;
        }
        private TextBox ModuleQuery(string value, string name)
        {
            return new TextBox { Text = value, Width = 195, AccessibleName = name, MaxLength = 160 };
        }

        private void AddModuleFilter(FlowLayoutPanel panel, string label, Control control)
        {
            // Wrapping the label and its control in one non-wrapping panel keeps them on the same
            // line when the outer filter bar wraps.
            var wrap = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0) };
            wrap.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(2, 7, 0, 0), Margin = new Padding(4) });
            control.Margin = new Padding(4, 5, 4, 5);
            wrap.Controls.Add(control);
            panel.Controls.Add(wrap);
        }

        /// <summary>
        /// The text depends only on ModuleReadOnly.
        /// </summary>
        private string ModuleStateText(string module)
        {
            if (!ModuleReadOnly()) return "仅展示本账号获授权的真实记录；保存成功后刷新失败时，请核对结果，不要重复提交。";
            return "当前授权或维护状态只读：可以查看已授权内容；修改入口不可用。";
        }

        /// <summary>
        /// Rebuilds the whole library page from the filter fields, where "all" means no filter and
        /// is shown as the matching "全部…" label. Every filter change writes the fields and calls
        /// RenderReferencePage instead of updating controls in place.
        /// </summary>
        private void RenderLibraryUi()
        {
            pageIntro.Text = "按现有分类浏览、查询及查看原件；专业资料库不使用审批流程。";
            pageActions.Controls.Add(ModuleButton("新增资料记录", () => EditModuleFields("library", null), true, LibraryWrite(null)));
            var panel = ModuleSurface();
            var controls = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(0, 0, 0, 8) };
            var query = ModuleQuery(libraryQuery, "资料名称或记录人");
            var discipline = ModuleOptions(libraryDiscipline == "all" ? "全部专业" : libraryDiscipline, "全部专业", "土建", "矿建", "机电", "通用");
            var domain = Options(new[] { "全部资料库" }.Concat(LibraryTree().Keys).ToArray());
            domain.Width = 160;
            domain.Dock = DockStyle.None;
            domain.SelectedItem = libraryDomain == "all" ? "全部资料库" : libraryDomain;
            var group = Options(new[] { "全部分类" });
            group.Width = 145;
            group.Dock = DockStyle.None;
            // Keeps the previous group if it still exists in the newly chosen domain; otherwise it
            // falls back to the first item.
            Action fillGroup = delegate
            {
                string current = group.Text;
                group.Items.Clear();
                group.Items.Add("全部分类");
                var tree = LibraryTree();
                if (tree.ContainsKey(domain.Text))
                {
                    foreach (string category in Map(tree[domain.Text]).Keys)
                    {
                        group.Items.Add(category);
                    }
                }
                group.SelectedItem = current;
                if (group.SelectedIndex < 0) group.SelectedIndex = 0;
            };
            fillGroup();
            group.SelectedItem = libraryGroup == "all" ? "全部分类" : libraryGroup;
            // This handler is attached before the fillCategory handler below, so on a domain
            // change the groups refresh before fillCategory reads group.Text.
            domain.SelectedIndexChanged += delegate { fillGroup(); };
            var categoryChoice = Options(new[] { "全部细分类" });
            categoryChoice.Width = 145;
            categoryChoice.Dock = DockStyle.None;
            Action fillCategory = delegate
            {
                categoryChoice.Items.Clear();
                categoryChoice.Items.Add("全部细分类");
                var tree = LibraryTree();
                if (tree.ContainsKey(domain.Text))
                {
                    var sec = Map(tree[domain.Text]);
                    if (sec.ContainsKey(group.Text))
                    {
                        foreach (object item in Api.Arr(sec[group.Text]))
                        {
                            categoryChoice.Items.Add(Scalar(item));
                        }
                    }
                }
                // Unlike groups, categories always reset to the first entry when refilled.
                categoryChoice.SelectedIndex = 0;
            };
            fillCategory();
            categoryChoice.SelectedItem = libraryCategory == "all" ? "全部细分类" : libraryCategory;
            if (categoryChoice.SelectedIndex < 0) categoryChoice.SelectedIndex = 0;
            group.SelectedIndexChanged += delegate { fillCategory(); };
            domain.SelectedIndexChanged += delegate { fillCategory(); };
            AddModuleFilter(controls, "资料库", domain);
            AddModuleFilter(controls, "业务组", group);
            AddModuleFilter(controls, "细分类", categoryChoice);
            AddModuleFilter(controls, "专业", discipline);
            AddModuleFilter(controls, "查询", query);
            controls.Controls.Add(ModuleButton("查询", delegate
            {
                // Copies the choices back into the fields, turning the display labels for all into
                // "all", trims the query and rebuilds. Task.FromResult(0) meets the Func<Task>
                // signature for this synchronous work.
                libraryDomain = domain.Text == "全部资料库" ? "all" : domain.Text;
                libraryGroup = group.Text == "全部分类" ? "all" : group.Text;
                libraryCategory = categoryChoice.Text == "全部细分类" ? "all" : categoryChoice.Text;
                libraryDiscipline = discipline.Text == "全部专业" ? "all" : discipline.Text;
                libraryQuery = query.Text.Trim();
                RenderReferencePage();
                return Task.FromResult(0);
            }, true));
            controls.Controls.Add(ModuleButton("重置", delegate
            {
                // Clears every filter to "all" and empties the query.
                libraryDomain = libraryGroup = libraryCategory = libraryDiscipline = "all";
                libraryQuery = "";
                RenderReferencePage();
                return Task.FromResult(0);
            }));
            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 220, FixedPanel = FixedPanel.Panel1, Size = new Size(850, 420) };
            var catalogTree = new TreeView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(246, 249, 253), HideSelection = false, ItemHeight = 32 };
            catalogTree.AccessibleName = "现有资料库分类树";
            // Each node's Tag is a domain, group and category triple in which "all" means no
            // filter. The root node is all three "all".
            catalogTree.Nodes.Add(new TreeNode("全部资料库") { Tag = new[] { "all", "all", "all" } });
            foreach (var d in LibraryTree())
            {
                var dn = new TreeNode(d.Key) { Tag = new[] { d.Key, "all", "all" } };
                foreach (var sec in Map(d.Value))
                {
                    var gn = new TreeNode(sec.Key) { Tag = new[] { d.Key, sec.Key, "all" } };
                    foreach (object item in Api.Arr(sec.Value)) gn.Nodes.Add(new TreeNode(Scalar(item)) { Tag = new[] { d.Key, sec.Key, Scalar(item) } });
                    dn.Nodes.Add(gn);
                }
                catalogTree.Nodes.Add(dn);
            }
            // A node click changes only domain, group and category; discipline and query keep
            // their values.
            catalogTree.NodeMouseClick += delegate(object s, TreeNodeMouseClickEventArgs e)
            {
                string[] tag = e.Node.Tag as string[];
                if (tag != null)
                {
                    libraryDomain = tag[0]; libraryGroup = tag[1]; libraryCategory = tag[2]; RenderReferencePage();
                }
            };
            catalogTree.ExpandAll();
            // Selects the node that matches the current filters. Later matches overwrite earlier
            // ones, so a domain node wins when libraryGroup is "all". With every filter "all",
            // only the root node matches.
            foreach (TreeNode dn in catalogTree.Nodes)
            {
                foreach (TreeNode gn in dn.Nodes)
                {
                    foreach (TreeNode cn in gn.Nodes)
                    {
                        string[] value = cn.Tag as string[];
                        if (value != null && value[0] == libraryDomain && value[1] == libraryGroup && value[2] == libraryCategory) catalogTree.SelectedNode = cn;
                    }
                    string[] gv = gn.Tag as string[];
                    if (gv != null && gv[0] == libraryDomain && gv[1] == libraryGroup && libraryCategory == "all") catalogTree.SelectedNode = gn;
                }
                string[] dv = dn.Tag as string[];
                if (dv != null && dv[0] == libraryDomain && libraryGroup == "all") catalogTree.SelectedNode = dn;
            }
            split.Panel1.Controls.Add(catalogTree);
            FitLibrarySplit(split);
            var grid = ModuleGrid("名称", "专业", "资料库 / 分类", "记录人", "原件");
            // A record must match each filter that is not "all" exactly. The query is checked by
            // the policy against name, creatorName and category.
            foreach (object r in Records("library"))
            {
                if (Api.Str(r, "domain") == "现场影像资料") continue;
                if (libraryDomain != "all" && Api.Str(r, "domain") != libraryDomain) continue;
                if (libraryGroup != "all" && Api.Str(r, "group") != libraryGroup) continue;
                if (libraryCategory != "all" && Api.Str(r, "category") != libraryCategory) continue;
                if (libraryDiscipline != "all" && Api.Str(r, "discipline") != libraryDiscipline) continue;
                if (!ThreeModulePolicy.Match(r, libraryQuery, "name", "creatorName", "category")) continue;
                // The last column counts attached files, for example "3 份".
                int row = grid.Rows.Add(Api.Str(r, "name"), Api.Str(r, "discipline"), Api.Str(r, "domain") + " / " + Api.Str(r, "group") + " / " + Api.Str(r, "category"), Api.Str(r, "creatorName"), Values(Map(r), "files").Length + " 份");
                // The row Tag keeps the record for the detail view, the deletion column and the
                // view button.
                grid.Rows[row].Tag = r;
            }
            grid.Columns[0].MinimumWidth = 140; grid.Columns[1].MinimumWidth = 70; grid.Columns[2].MinimumWidth = 170; grid.Columns[3].MinimumWidth = 90; grid.Columns[4].MinimumWidth = 60;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            AddRecordDeletionColumn(grid, "library", r => r.Tag, false);
            grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) ShowModuleDetail("library", grid.Rows[e.RowIndex].Tag); };
            // The empty message tells "no authorized records at all" apart from "the filters
            // removed every record".
            split.Panel2.Controls.Add(grid.Rows.Count == 0 ? ModuleEmpty(Records("library").Length == 0 ? "暂无获授权资料。使用新增资料记录或联系项目管理员。" : "筛选无结果，请调整资料库、分类、专业或查询词。") : grid);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
            // Throws when no row is selected instead of opening a detail view.
            actions.Controls.Add(ModuleButton("查看所选资料 / 附件", delegate { if (grid.CurrentRow == null || grid.CurrentRow.Tag == null) throw new Exception("请先选择一条资料记录。"); ShowModuleDetail("library", grid.CurrentRow.Tag); return Task.FromResult(0); }));
            actions.Controls.Add(ModuleButton("按授权导出记录范围", ExportLibrary, false, ModuleCanExport()));
            actions.Controls.Add(new Label { Text = "选中资料后查看附件；范围导出按当前授权。", AutoSize = true, ForeColor = muted, Padding = new Padding(6, 12, 0, 0) });
            // WinForms docks the last-added control first, so the filter bar ends up at the very
            // top with the hint below it, the actions sit at the bottom, and the split, added
            // first, fills what is left.
            panel.Controls.Add(split);
            panel.Controls.Add(actions);
            panel.Controls.Add(ModuleHint(ModuleStateText("library"), ModuleReadOnly()));
            panel.Controls.Add(controls);
            pageBody.Controls.Add(panel);
        }
    }
}
