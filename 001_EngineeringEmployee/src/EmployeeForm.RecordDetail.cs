/*
 * Builds the documents and templates reference page and the detail window for a single record.
 * RenderDocumentsUi draws one pass from the documentTab, documentQuery and documentState fields.
 * Its tab and query buttons write those fields and then call RenderReferencePage. Each grid row
 * carries its record in Tag, and a double-click on a row passes that record to ShowModuleDetail.
 * ShowModuleDetail chooses the toolbar actions from the collection, the user and their roles, then
 * hands off to ShowRecordDetail, which builds a window with content, originals, versions and
 * history tabs. The text helpers turn record maps into plain text and return a placeholder
 * sentence when there is nothing to show.
 */
namespace Engineering.Employee {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    public partial class EmployeeForm : Form {
        /// <summary>
        /// Nothing here reloads data. The page is rebuilt from the current records and the three
        /// stored filter fields.
        /// </summary>
        void RenderDocumentsUi() {
            pageIntro.Text = "任务资料与模板库分区；副本独立保存，内部归档不等于甲方验收。";
            // The last argument is true only when the module is writable and at least one task
            // passes CanCreateDocument for the current user and roles.
            pageActions.Controls.Add(ModuleButton("调用已发布模板", CreateFromPublishedTemplate, true, !ModuleReadOnly() && Records("tasks").Any(t => ThreeModulePolicy.CanCreateDocument(t, ModuleUser(), ModuleRoles()))));
            if (HasRole("template_admin") && !ModuleReadOnly()) pageActions.Controls.Add(ModuleButton("新建模板", () => EditModuleFields("templates", null), false, true));
            var card = ModuleSurface();
            var tabs = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52 };
            foreach (string tab in new[] { "documents", "templates" }) {
                // Each tab button's lambda assigns its own copy of the tab name to documentTab
                // before rebuilding the page.
                string captured = tab;
                tabs.Controls.Add(ModuleButton(tab == "documents" ? "任务资料" : "模板库", () => { documentTab = captured; RenderReferencePage(); return Task.FromResult(0); }, documentTab == tab, true));
            }
            var filters = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 58, AutoScroll = true };
            var q = ModuleQuery(documentQuery, "资料或关联事项名称");
            // The combo starts on the label of the stored state, so a rebuild shows the filter
            // that was last applied.
            var state = ModuleOptions(documentState == "all" ? "全部状态" : ThreeModulePolicy.DocState(documentState), "全部状态", "草稿", "待审核", "已退回", "已归档");
            AddModuleFilter(filters, "查询", q);
            if (documentTab == "documents") AddModuleFilter(filters, "状态", state);
            // The chosen label is mapped back to a status code, for example "待审核" to "review". On
            // the templates tab the state combo is never shown, but it is still read here and
            // keeps its preselected value.
            filters.Controls.Add(ModuleButton("查询", () => { documentQuery = q.Text.Trim(); documentState = new Dictionary<string, string> { { "全部状态", "all" }, { "草稿", "draft" }, { "待审核", "review" }, { "已退回", "returned" }, { "已归档", "archived" } }[state.Text]; RenderReferencePage(); return Task.FromResult(0); }, true, true));
            // Panel2 keeps its width on resize. At 850 wide with the splitter at 570, the preview
            // gets about 276 pixels after the default 4-pixel splitter; the size goes first, so the
            // distance is not clamped to the default size.
            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2, Size = new Size(850, 420), SplitterDistance = 570 };
            // The column order here must match the value order in the Rows.Add calls below for the
            // same tab.
            var grid = documentTab == "templates"
                ? ModuleGrid("模板名称", "专业", "用途", "发布状态", "固定版本")
                : ModuleGrid("资料名称", "关联事项", "负责人", "状态", "来源模板");
            // Both tab names are also keys in DeletionKinds, so the deletion column added later
            // can accept rows from either tab.
            foreach (object row in Records(documentTab)) {
                object task = documentTab == "documents" ? FindModuleRecord("tasks", Api.Str(row, "task")) : null;
                // A row stays if its own name, purpose or discipline matches, or if its linked
                // task's title matches. Task titles only count on the documents tab, since task is
                // null for templates.
                if (!ThreeModulePolicy.Match(row, documentQuery, "name", "purpose", "discipline") && !(task != null && ThreeModulePolicy.Match(task, documentQuery, "title"))) continue;
                // The status filter only applies to documents. A status left selected stays in
                // documentState but is ignored on the templates tab.
                if (documentTab == "documents" && documentState != "all" && Api.Str(row, "status") != documentState) continue;
                int i;
                // A template that is not published but has versions counts as disabled. For
                // example, 2 versions and not published shows "已停用（副本不受影响）", and the last column
                // shows 2.
                if (documentTab == "templates")
                    i = grid.Rows.Add(Api.Str(row, "name"), Api.Str(row, "discipline"), Api.Str(row, "purpose"), ThreeModulePolicy.Published(row) ? "已发布" : (Values(Map(row), "versions").Length > 0 ? "已停用（副本不受影响）" : "未发布"), Values(Map(row), "versions").Length);
                else {
                    object source = FindModuleRecord("templates", Api.Str(row, "source"));
                    // A task the user cannot see shows a placeholder instead of failing. A source
                    // template that is not found shows its raw source value.
                    i = grid.Rows.Add(Api.Str(row, "name"), task == null ? "关联事项不可见" : Api.Str(task, "title"), task == null ? "—" : MemberName(Api.Str(task, "owner")), ThreeModulePolicy.DocState(Api.Str(row, "status")), source == null ? Api.Str(row, "source") : Api.Str(source, "name") + " V" + Api.Str(row, "sourceVersion"));
                }
                // The Tag carries the record so double-click and deletion can reach it from the
                // row.
                grid.Rows[i].Tag = row;
            }
            // Passing pending as false gives the column a click handler when the project grants
            // deleteAny. The resolver returns the Tag set above.
            AddRecordDeletionColumn(grid, documentTab, r => r.Tag, false);
            // The handler reads documentTab when the row is clicked, not when the grid is built.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) ShowModuleDetail(documentTab, grid.Rows[e.RowIndex].Tag); };
            // The empty message depends only on the query. If a status filter alone matches
            // nothing, the "暂无" message is shown instead of the filter hint.
            split.Panel1.Controls.Add(grid.Rows.Count == 0 ? ModuleEmpty(documentQuery == "" ? "暂无获授权资料或模板。" : "筛选无结果，请调整条件。") : (Control)grid);
            var preview = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.FromArgb(246, 249, 253), Padding = new Padding(12) };
            preview.Controls.Add(new Label { Text = "模板库 · 独立预览", Width = 225, Height = 35, Font = new Font(Font.FontFamily, 12, FontStyle.Bold) });
            // The preview lists every template and ignores the tab and query filters.
            foreach (object row in Records("templates")) {
                object template = row;
                // The button shows the template's name, its publish state and "V" followed by the
                // version count. For example, a template with three versions shows V3. The click
                // opens the same detail window that double-clicking a templates row opens.
                var b = ModuleButton(Api.Str(row, "name") + "\r\n" + (ThreeModulePolicy.Published(row) ? "已发布" : "未发布或停用") + " · V" + Values(Map(row), "versions").Length, () => { ShowModuleDetail("templates", template); return Task.FromResult(0); }, false, true);
                b.Width = 230; b.Height = 78; preview.Controls.Add(b);
            }
            preview.Controls.Add(new Label { Text = "新建草稿 → 编辑字段与原件 → 发布 → 停用 → 编辑下一版。\r\n模板发布或停用不会覆盖已生成副本。", Width = 230, Height = 118, ForeColor = muted });
            split.Panel2.Controls.Add(preview);
            // The Fill split is added first and the top-docked hint, filters and tabs after it.
            // Docking then stacks tabs at the very top, and the split takes only the space that is
            // left.
            card.Controls.Add(split);
            card.Controls.Add(ModuleHint(ModuleStateText("documents"), ModuleReadOnly()));
            card.Controls.Add(filters); card.Controls.Add(tabs);
            pageBody.Controls.Add(card);
        }

        /// <summary>
        /// The card is top-docked at 130 pixels. ShowRecordDetail sets each card it uses to Fill so
        /// it takes the whole tab.
        /// </summary>
        Control ModuleTextCard(string title, string text) {
            var p = new Panel { Dock = DockStyle.Top, Height = 130, BackColor = Color.White, Padding = new Padding(14), Margin = new Padding(4) };
            var heading = new Label { Text = title, Dock = DockStyle.Top, Height = 32, Font = new Font(Font.FontFamily, 12, FontStyle.Bold) };
            var body = new TextBox { Text = text, Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = muted };
            // The body is added before the heading so the Fill text box sits below the top-docked
            // title.
            p.Controls.Add(body); p.Controls.Add(heading); return p;
        }

        TabPage ModuleTab(string text) { return new TabPage(text) { BackColor = canvas, Padding = new Padding(12) }; }

        /// <summary>
        /// Writes one "key：value" line for each entry, in map order. The placeholder is returned
        /// only when no lines were written.
        /// </summary>
        string FieldsText(object value) {
            var text = new StringBuilder();
            foreach (var item in Map(value)) text.AppendLine(item.Key + "：" + Scalar(item.Value));
            return text.Length == 0 ? "暂无结构化内容。" : text.ToString();
        }

        /// <summary>
        /// Each history entry takes two lines: the date, actor name and action, then the note.
        /// ReceiptDescription also appends this text.
        /// </summary>
        string EventText(object row) {
            var text = new StringBuilder();
            foreach (object item in Values(Map(row), "history")) text.AppendLine(ReadableDate(Api.Str(item, "at")) + " · " + Api.Str(item, "name") + " · " + Api.Str(item, "action") + "\r\n" + Api.Str(item, "note"));
            return text.Length == 0 ? "暂无操作记录。" : text.ToString();
        }

        /// <summary>
        /// Each version is shown as its number, time and name, followed by its fields from
        /// FieldsText. A version without "fields" passes null to FieldsText.
        /// </summary>
        string VersionsText(object row) {
            var text = new StringBuilder();
            foreach (object item in Values(Map(row), "versions")) text.AppendLine("V" + Api.Str(item, "n") + " · " + ReadableDate(Api.Str(item, "at")) + " · " + Api.Str(item, "name") + "\r\n" + FieldsText(Map(item).ContainsKey("fields") ? Map(item)["fields"] : null));
            return text.Length == 0 ? "尚无历史版本。" : text.ToString();
        }

        /// <summary>
        /// The items are Row objects labelled by Label. ReadOriginal takes the selected Row and
        /// uses its Data as the file record.
        /// </summary>
        ListBox ModuleFiles(object record) {
            var files = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Label", BorderStyle = BorderStyle.None, ItemHeight = 34 };
            // IDs are gathered from the current files, the draft and every version, so files kept
            // only by older versions still appear. The set drops duplicates.
            var linkedIds = new HashSet<string>(Values(Map(record), "files").Select(Scalar));
            // Draft files are included only when the record has a "draft" key.
            if (Map(record).ContainsKey("draft")) foreach (object id in Values(Map(Map(record)["draft"]), "files")) linkedIds.Add(Scalar(id));
            foreach (object id in Values(Map(record), "versions").SelectMany(version => Values(Map(version), "files"))) linkedIds.Add(Scalar(id));
            // Only files in the project's list are shown, in that list's order. IDs with no
            // project file are skipped.
            foreach (object file in Values(Map(project), "files")) if (linkedIds.Contains(Id(file))) files.Items.Add(new Row { Data = file, Label = Api.Str(file, "name") + " · " + Api.Str(file, "size") + " 字节" });
            files.AccessibleName = "当前内容及保留历史版本的原件";
            return files;
        }

        /// <summary>
        /// An owned window on one record: its deletion, the caller's actions, the content, the originals
        /// with preview and download, versions and history. The caller's text replaces the content card.
        /// </summary>
        void ShowRecordDetail(string collection, object record, Action<FlowLayoutPanel, Form> actions, string text) {
            // A null record opens no window.
            if (record == null) return;
            // The title falls back from name to title to number, and it can end up empty.
            string title = Api.Str(record, "name") != "" ? Api.Str(record, "name") : Api.Str(record, "title") != "" ? Api.Str(record, "title") : Api.Str(record, "number");
            var window = new ResponsiveForm { Text = "记录详情 · " + title, Size = new Size(900, 680), MinimumSize = new Size(700, 500), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = canvas, Icon = Icon };
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
            // The button appears only if deletion is allowed when the window opens. The window is
            // passed as the parent, so an accepted deletion closes it.
            if (MayDeleteRecord(collection, record)) { var deletion = new Button { Text = "删除记录", AutoSize = true, MinimumSize = new Size(98, 38) }; toolbar.Controls.Add(deletion); AddRecordDeletionButton(deletion, collection, record, window); }
            // Caller actions go after the deletion button and receive both the toolbar and the
            // window.
            if (actions != null) actions(toolbar, window);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            // The caller's text takes priority, and RecordText is used only when the caller passes
            // null.
            var content = ModuleTab("内容"); content.Controls.Add(ModuleTextCard(title, text ?? RecordText(record))); content.Controls[0].Dock = DockStyle.Fill;
            var originals = ModuleTab("原件"); var files = ModuleFiles(record); files.Name = "attachmentSheet";
            var fileActions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            // The window is passed as the dialog, so ReadOriginal's per-window in-flight guard and
            // its visibility check both apply to this window. Closing it drops a read that is
            // still running.
            fileActions.Controls.Add(ModuleDialogButton(window, "预览原件", () => ReadOriginal(files, window, false)));
            fileActions.Controls.Add(ModuleDialogButton(window, "下载原件", () => ReadOriginal(files, window, true)));
            originals.Controls.Add(files); originals.Controls.Add(fileActions);
            var versions = ModuleTab("版本"); versions.Controls.Add(ModuleTextCard("历史版本", VersionsText(record))); versions.Controls[0].Dock = DockStyle.Fill;
            var history = ModuleTab("操作记录"); history.Controls.Add(ModuleTextCard("操作记录", EventText(record))); history.Controls[0].Dock = DockStyle.Fill;
            tabs.TabPages.AddRange(new[] { content, originals, versions, history });
            // The Fill tabs are added before the top toolbar, so docking places the toolbar above
            // them.
            window.Controls.Add(tabs); window.Controls.Add(toolbar);
            // The window is modeless and owned by this form. It disposes itself when closed.
            window.FormClosed += (s, e) => window.Dispose();
            window.Show(this);
        }

        /// <summary>
        /// The record's own name, state, owner, description and fields.
        /// </summary>
        string RecordText(object record) {
            // Each non-empty key out of the six is written as its bare value on its own line, in
            // the listed order.
            var text = new StringBuilder();
            foreach (var key in new[] { "title", "name", "number", "date", "discipline", "level" }) if (Api.Str(record, key) != "") text.AppendLine(Api.Str(record, key));
            if (Api.Str(record, "status") != "") text.AppendLine("状态：" + State(Api.Str(record, "status")));
            if (Api.Str(record, "owner") != "") text.AppendLine("负责人：" + MemberName(Api.Str(record, "owner")));
            if (Api.Str(record, "creatorName") != "") text.AppendLine("记录人：" + Api.Str(record, "creatorName"));
            if (Api.Str(record, "description") != "") text.AppendLine(Api.Str(record, "description"));
            // The fields block follows a blank line, so it stays apart from the summary lines.
            if (Map(record).ContainsKey("fields")) text.AppendLine().Append(FieldsText(Map(record)["fields"]));
            return text.ToString();
        }

        /// <summary>
        /// A library item, document, template or stock document, with the actions its collection and the
        /// account's roles allow.
        /// </summary>
        void ShowModuleDetail(string collection, object record) {
            RequireProject();
            // These values are captured once when the window opens. The toolbar is not rebuilt if
            // roles or read-only state change later.
            string user = ModuleUser(); var roles = ModuleRoles(); bool writable = !ModuleReadOnly();
            // Only documents look up their linked task. The document policy checks below receive
            // null for every other collection.
            object task = collection == "documents" ? FindModuleRecord("tasks", Api.Str(record, "task")) : null;
            // The text argument depends on the collection. Stock documents add StockRelations
            // after RecordText, templates add their draft's RecordText, and every other collection
            // passes null so the window falls back to RecordText.
            ShowRecordDetail(collection, record, (bar, window) => {
                // Every toolbar action is built through this helper, so all of them use the same
                // ModuleDialogButton flags.
                Action<string, Func<Task>> add = (label, action) => bar.Controls.Add(ModuleDialogButton(window, label, action, false, true, true));
                // Library actions depend only on LibraryWrite and do not check the writable flag.
                if (collection == "library" && LibraryWrite(record)) { add("编辑内容", () => EditModuleFields("library", record)); add("调整分类", () => MatchLibraryForm(record)); add("上传原件", () => UploadAttachment("library", record)); }
                if (collection == "documents" && writable && ThreeModulePolicy.CanEditDocument(record, task, user, roles)) { add("编辑内容", () => EditLedger("documents", record)); add("上传原件", () => UploadAttachment("document", record)); add("提交审核", () => SubmitForApproval(record)); }
                if (collection == "documents" && writable && ThreeModulePolicy.CanReviewDocument(record, task, user, roles)) { add("审核通过", () => ReviewDocument(record, true)); add("审核退回", () => ReviewDocument(record, false)); }
                // A revision is offered only for archived documents whose task the user handles.
                if (collection == "documents" && writable && Api.Str(record, "status") == "archived" && ThreeModulePolicy.Handles(task, user, roles)) add("发起修订", () => ReviseDocument(record));
                // "Disable" is added only when the template is currently published. Draft editing,
                // upload and publishing need only the template_admin role.
                if (collection == "templates" && writable && HasRole("template_admin")) { add("编辑草稿", () => EditModuleFields("templates", record)); add("上传原件", () => UploadAttachment("template", record)); add("发布模板", () => Publish(record)); if (ThreeModulePolicy.Published(record)) add("停用模板", () => Disable(record)); }
                // Stock actions are offered only for a document that has not been reversed and is
                // not itself a reversal. Return registration is limited to the "out" and "labor"
                // types.
                if (collection == "stockDocuments" && WarehouseWrite() && Api.Str(record, "reversedBy") == "" && Api.Str(record, "reversalOf") == "") { add("整单冲销", () => ReverseStockRecord(record)); if (Api.Str(record, "type") == "out" || Api.Str(record, "type") == "labor") add("登记退料", () => RegisterStock("return", record)); add("提交财务接收", () => SubmitReceipt(record)); add("上传原件", () => UploadAttachment("stock", record)); }
                if (ModuleCanExport()) bar.Controls.Add(ModuleDialogButton(window, "导出本记录", () => ExportSupplementaryRecord(collection, record)));
                // The version list offers the "n" value of each stored version. If the form is
                // cancelled, the action returns a completed task and exports nothing.
                if (ModuleCanExport() && Values(Map(record), "versions").Length > 0) bar.Controls.Add(ModuleDialogButton(window, "导出历史版本", () => {
                    var version = Options(Values(Map(record), "versions").Select(v => Api.Str(v, "n")).ToArray()); var format = Options("zip", "json", "docx");
                    return FormFields("导出历史版本", "按所选固定版本导出本记录。", new[] { "版本", "格式" }, version, format) ? Export(collection, record, format.Text, version.Text) : Task.FromResult(0);
                }));
            }, collection == "stockDocuments" ? RecordText(record) + "\r\n" + StockRelations(record) : collection == "templates" ? RecordText(record) + "\r\n草稿内容：\r\n" + RecordText(Map(Map(record).ContainsKey("draft") ? Map(record)["draft"] : null)) : null);
        }
    }
}
