/*
 * Builds several modal dialogs and one page of the employee form. These are a field editor for
 * library and template records, the warehouse page that lists material balances or stock
 * documents, a material detail window, a relations summary for one stock document, warehouse
 * settings, and a generic submission dialog. The warehouse page keeps its applied filters in form
 * fields (stockView, stockWarehouse, stockQuery, stockHandler, stockFrom, stockTo); each mode,
 * query or reset button rewrites them and calls RenderReferencePage to rebuild the page.
 * SubmitFields and its caller-supplied submit share the form-wide activeSubmission slot. While it
 * is set, a second submission is refused and the dialog cannot be closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Engineering.ClientUi;

namespace Engineering.Employee
{
    public partial class EmployeeForm : Form
    {
        /// <summary>
        /// The library or template editor: a new record takes its name, discipline and purpose or
        /// catalogue place; an existing one edits its fields (a template's draft fields).
        /// </summary>
        private Task EditModuleFields(string collection, object record) {
            // Checked before anything else, because the editor below takes its project id and
            // revision straight from project.
            RequireProject();
            // An existing template with a "draft" entry shows that draft's fields; every other
            // case reads the fields from the record itself.
            bool creating=record==null; var source=collection=="templates"&&!creating&&Map(record).ContainsKey("draft")?Map(Map(record)["draft"]):Map(record);
            // The revision is captured once, when the dialog opens, and travels with the editor to
            // the save.
            var editor=new RecordEditor{ owner=this,collection=collection,record=record,creating=creating,prefix=collection=="templates"?"template":"library",pid=Id(project),user=ModuleUser(),revision=Map(project)["revision"] };
            editor.form=new ResponsiveForm{ Text=creating?(collection=="templates"?"新建模板草稿":"新增专业资料记录"):"继续填写 · "+Api.Str(record,"name"),Size=new Size(860,690),MinimumSize=new Size(700,520),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=canvas };
            // The name is editable only while creating; an existing record keeps its name and
            // shows it in the window title instead.
            editor.name=new TextBox{ Text=creating?"":Api.Str(record,"name"),MaxLength=160,ReadOnly=!creating }; editor.discipline=Options("土建","矿建","机电","通用"); editor.purpose=new TextBox{ MaxLength=2000 };
            // Domain choices come from the keys of LibraryTree; group and category start empty and
            // are filled by the cascade when a domain or group is chosen.
            var tree=LibraryTree(); editor.createDomain=Options(tree.Keys.ToArray()); editor.createGroup=Options(); editor.createCategory=Options();
            var cascade=new RecordEditorCascade{ editor=editor }; cascade.categories=editor.FillCategories; cascade.groups=cascade.FillGroups;
            // Only a new library record uses the cascade. An empty tree throws before any window
            // is shown, so nothing is created. FillGroups runs once so the first domain's groups
            // appear without a selection change.
            if(creating&&collection=="library"){ if(tree.Count==0) throw new Exception("主机未提供可用分类，未创建。"); editor.createDomain.SelectedIndexChanged+=cascade.DomainChanged; editor.createGroup.SelectedIndexChanged+=cascade.GroupChanged; cascade.FillGroups(); }
            editor.grid=new DataGridView{ Height=300,AllowUserToAddRows=true,AllowUserToDeleteRows=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White }; editor.grid.Columns.Add("key","字段名称"); editor.grid.Columns.Add("value","填写内容");
            // Each stored field becomes one key/value row, its value flattened by Scalar; the user
            // may add or delete rows freely.
            foreach(var pair in Map(source.ContainsKey("fields")?source["fields"]:null)) editor.grid.Rows.Add(pair.Key,Scalar(pair.Value));
            editor.message=new Label{ AutoSize=true,MaximumSize=new Size(760,0),ForeColor=muted }; editor.save=new Button{ Text="保存并关闭",AutoSize=true,MinimumSize=new Size(130,40),BackColor=blue,ForeColor=Color.White,FlatStyle=FlatStyle.Flat };
            // Both buttons act through the editor object, which holds every control set up above
            // and reads them when saving.
            var cancel=new Button{ Text="取消",AutoSize=true,MinimumSize=new Size(90,40) }; cancel.Click+=editor.CloseForm; editor.save.Click+=editor.SaveClicked;
            var layout=new TableLayoutPanel{ Dock=DockStyle.Fill,ColumnCount=1,AutoScroll=true,Padding=new Padding(20) };
            var inputs=new List<KeyValuePair<string,Control>>();
            // Name, discipline, catalogue place and purpose appear only when creating; editing an
            // existing record shows just the field grid.
            if(creating){ inputs.Add(new KeyValuePair<string,Control>(collection=="templates"?"模板名称":"资料名称",editor.name)); inputs.Add(new KeyValuePair<string,Control>("专业",editor.discipline));
                if(collection=="library"){ inputs.Add(new KeyValuePair<string,Control>("资料库",editor.createDomain)); inputs.Add(new KeyValuePair<string,Control>("业务组",editor.createGroup)); inputs.Add(new KeyValuePair<string,Control>("分类",editor.createCategory)); }
                if(collection=="templates") inputs.Add(new KeyValuePair<string,Control>("模板用途",editor.purpose)); }
            inputs.Add(new KeyValuePair<string,Control>("结构化填写内容（最多 30 个字段）",editor.grid));
            foreach(var input in inputs){ layout.Controls.Add(new Label{ Text=input.Key,AutoSize=true,Margin=new Padding(0,10,0,4) }); input.Value.Width=760; layout.Controls.Add(input.Value); }
            layout.Controls.Add(editor.message);
            var buttons=new FlowLayoutPanel{ Dock=DockStyle.Bottom,Height=58,Padding=new Padding(12) }; buttons.Controls.Add(editor.save); buttons.Controls.Add(cancel);
            editor.form.Controls.Add(layout); editor.form.Controls.Add(buttons);
            // The guard gets callbacks to snapshot the inputs, ask the user and save from the
            // prompt; hooking FormClosing makes every close path, including the window's close
            // box, pass through it.
            editor.dirty=new UnsavedCloseGuard(editor.CaptureState,editor.AskUnsaved,editor.SaveFromPrompt); editor.form.FormClosing+=editor.GuardClosing;
            // ShowDialog blocks until the window closes and the using then disposes it, so the
            // returned task is already complete.
            using(editor.form) editor.form.ShowDialog(this);
            return Task.FromResult(0);
        }

        /// <summary>
        /// Rebuilds the whole warehouse page from the saved filter fields; nothing here reads an
        /// unapplied value from a previous render.
        /// </summary>
        private void RenderWarehouseUi() {
            // Registration is enabled by warehouse write rights, while settings are enabled by
            // export rights.
            pageIntro.Text="六视图统一查询；库存由真实登记单据汇总，参考表数量不会自动计入库存。"; pageActions.Controls.Add(ModuleButton("新建登记",delegate{return RegisterStock("in",null);},true,WarehouseWrite())); pageActions.Controls.Add(ModuleButton("库房设置",delegate{ModuleWarehouseSettings();return Task.FromResult(0);},false,ModuleCanExport()));
            var surface=ModuleSurface();
            var commands=new FlowLayoutPanel{ Dock=DockStyle.Top, Height=50, AutoScroll=true };
            // The two arrays are parallel: modeNames[i] labels modes[i].
            string[] modes={"material","all","in","out","return","labor"}; string[] modeNames={"当前库存","全部出入库","入库","出库","退料","劳保发放"};
            // key is a fresh local per iteration, so each button's delegate keeps its own mode
            // rather than the last one; the button for the current stockView is drawn highlighted.
            for(var i=0;i<modes.Length;i++){ var key=modes[i]; commands.Controls.Add(ModuleButton(modeNames[i],delegate{stockView=key;RenderReferencePage();return Task.FromResult(0);},stockView==key,true)); }
            var filters=new FlowLayoutPanel{ Dock=DockStyle.Top, Height=84, AutoScroll=true };
            var warehouse=RecordChoices("warehouses",null);
            // A synthetic row with id "all" is placed first, matching the default value of
            // stockWarehouse.
            warehouse.Items.Insert(0,new Row{ Data=new Dictionary<string,object>{{"id","all"}}, Label="全部库房" });
            warehouse.SelectedIndex=0;
            // Reselects the saved warehouse; if no row matches, the selection stays on the "all"
            // row at index 0.
            for(var i=0;i<warehouse.Items.Count;i++) if(Id(((Row)warehouse.Items[i]).Data)==stockWarehouse) warehouse.SelectedIndex=i;
            warehouse.Width=180;
            warehouse.Dock=DockStyle.None;
            var query=ModuleQuery(stockQuery,"物资、规格或单号");
            var handler=ModuleQuery(stockHandler,"登记人员");
            handler.Width=110;
            var from=ModuleQuery(stockFrom,"开始日期 YYYY-MM-DD");
            from.Width=115;
            var to=ModuleQuery(stockTo,"结束日期 YYYY-MM-DD");
            to.Width=115;
            AddModuleFilter(filters,"库房",warehouse);
            AddModuleFilter(filters,"查询",query);
            // Handler and date filters are shown only in the document views; the material view
            // never applies them.
            if(stockView!="material") { AddModuleFilter(filters,"登记人员",handler); AddModuleFilter(filters,"开始日期",from); AddModuleFilter(filters,"结束日期",to); }
            filters.Controls.Add(ModuleButton("查询",delegate{
                // Each non-empty date must match yyyy-MM-dd exactly, so a single-digit month or
                // day is rejected and nothing is applied.
                foreach(var value in new[]{from.Text.Trim(),to.Text.Trim()}) if(value!="") { DateTime ignored; if(!DateTime.TryParseExact(value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out ignored)) throw new Exception("日期请填写 YYYY-MM-DD 或留空。"); }
                // Both values are zero-padded yyyy-MM-dd text, so ordinal string order is the same
                // as date order.
                if(from.Text.Trim()!="" && to.Text.Trim()!="" && string.CompareOrdinal(from.Text.Trim(),to.Text.Trim())>0) throw new Exception("开始日期不能晚于结束日期。");
                // Filters are stored only after both checks pass, so a rejected query leaves the
                // previous filters in force.
                stockWarehouse=Id(Choice(warehouse)); stockQuery=query.Text.Trim(); stockHandler=handler.Text.Trim(); stockFrom=from.Text.Trim(); stockTo=to.Text.Trim(); RenderReferencePage(); return Task.FromResult(0);
            },true,true));
            filters.Controls.Add(ModuleButton("重置",delegate{stockWarehouse="all";stockQuery=stockHandler=stockFrom=stockTo="";RenderReferencePage();return Task.FromResult(0);},false,true));
            var grid=stockView=="material"?ModuleGrid("物资名称","规格型号","单位","库房","当前库存"):ModuleGrid("日期 / 单号","方向","库房","物资 / 数量","登记人员","状态");
            // Material view: one row per material record that passes the warehouse and text
            // filters, showing its stored balance.
            if(stockView=="material") foreach(var material in Records("materials")){
                if(stockWarehouse!="all" && Api.Str(material,"warehouse")!=stockWarehouse) continue;
                if(!ThreeModulePolicy.MaterialQuery(material,stockQuery)) continue;
                var warehouseRow=FindModuleRecord("warehouses",Api.Str(material,"warehouse"));
                // The warehouse column shows the warehouse's name when its record is found,
                // otherwise the raw warehouse value stored on the material.
                var row=grid.Rows.Add(Api.Str(material,"name"),Api.Str(material,"spec"),Api.Str(material,"unit"),warehouseRow==null?Api.Str(material,"warehouse"):Api.Str(warehouseRow,"name"),ThreeModulePolicy.Quantity(material,"balance"));
                // Tag keeps the record for the double-click detail and the deletion column.
                grid.Rows[row].Tag=material;
            } else foreach(var stock in Records("stockDocuments")) {
                var date=Api.Str(stock,"date");
                // StockType decides whether this document's type belongs to the selected view, for
                // example whether it counts as "in" or "labor".
                if(!ThreeModulePolicy.StockType(stockView,Api.Str(stock,"type"))) continue;
                if(stockWarehouse!="all" && Api.Str(stock,"warehouse")!=stockWarehouse) continue;
                // The date bounds compare as text and are inclusive: a document dated exactly on
                // stockFrom or stockTo is kept.
                if(stockFrom!="" && string.CompareOrdinal(date,stockFrom)<0) continue;
                if(stockTo!="" && string.CompareOrdinal(date,stockTo)>0) continue;
                // An empty handler filter matches every document, since any string contains the
                // empty string.
                if(!Api.Str(stock,"handler").Contains(stockHandler)) continue;
                var items=Values(Map(stock),"items");
                if(!ThreeModulePolicy.StockQuery(stock,stockQuery)) continue;
                var itemText=string.Join("；",items.Select(item=>Api.Str(item,"name")+" "+Api.Str(item,"spec")+" · "+ThreeModulePolicy.Quantity(item,"quantity")+" "+Api.Str(item,"unit")));
                // Status column: a document that has been reversed is marked as such first;
                // otherwise a document that reverses another is labelled as a reversal; only then
                // does its own status show.
                var row=grid.Rows.Add(date+"\r\n"+Api.Str(stock,"number"),ThreeModulePolicy.StockName(Api.Str(stock,"type")),Api.Str(stock,"warehouseName"),itemText,Api.Str(stock,"handler")+" / "+Api.Str(stock,"confirmer"),Api.Str(stock,"reversedBy")==""?(Api.Str(stock,"reversalOf")==""?State(Api.Str(stock,"status")):"冲销单"):"原单已冲销");
                grid.Rows[row].Tag=stock;
            }
            // The deletion column is added only to material rows; document rows are not deleted
            // from this grid.
            if(stockView=="material") AddRecordDeletionColumn(grid,"materials",r=>r.Tag,false);
            // Header clicks report RowIndex -1 and are ignored; the view in force at click time
            // chooses between the material window and the document detail.
            grid.CellDoubleClick+=delegate(object sender,DataGridViewCellEventArgs e){ if(e.RowIndex<0)return; if(stockView=="material") ShowModuleMaterial(grid.Rows[e.RowIndex].Tag); else ShowModuleDetail("stockDocuments",grid.Rows[e.RowIndex].Tag); };
            var exports=new FlowLayoutPanel{ Dock=DockStyle.Bottom, Height=50, AutoScroll=true };
            exports.Controls.Add(ModuleButton("导出当前筛选 CSV",ExportStock,false,ModuleCanExport()));
            exports.Controls.Add(ModuleButton("授权单据与原件 ZIP",delegate{return Export("stockDocuments",null,"zip","");},false,ModuleCanExport()));
            exports.Controls.Add(ModuleButton("建立物资档案",CreateModuleMaterial,false,WarehouseWrite()));
            // The finance receipt button appears for any of the five finance roles and is enabled
            // unless the module is read-only.
            if(HasRole("finance_entry")||HasRole("finance")||HasRole("budgeter")||HasRole("cashier")||HasRole("finance_review")) exports.Controls.Add(ModuleButton("财务接收与核对",FinanceReceiptActionAsync,false,!ModuleReadOnly()));
            // && binds tighter than ||, so handler and date filters count as "filtered" only
            // outside the material view; any other view, or a query or warehouse filter, gives the
            // no-results text instead of the empty-data text.
            surface.Controls.Add(grid.Rows.Count==0?ModuleEmpty(stockQuery!=""||stockWarehouse!="all"||stockView!="material"&&(stockHandler!=""||stockFrom!=""||stockTo!="")?"筛选无结果。请调整条件或重置查询。":"暂无获授权库存或单据。物资建档为零库存；请通过真实登记单据记录数量。"):grid);
            surface.Controls.Add(exports); var hint=ModuleHint((ModuleReadOnly()?"当前授权只读。":"")+"筛选 CSV；授权范围 ZIP。参考表数量不计库存。",false);hint.Height=22;hint.Padding=new Padding(4,0,4,0);surface.Controls.Add(hint);surface.Controls.Add(filters);surface.Controls.Add(commands);pageBody.Controls.Add(surface);
        }

        /// <summary>
        /// A null material opens nothing.
        /// </summary>
        private void ShowModuleMaterial(object material) {
            if(material==null) return;
            using(var detail=new ResponsiveForm{ Text="物资详情 · "+Api.Str(material,"name"),Size=new Size(930,650),MinimumSize=new Size(730,490),Font=Font,StartPosition=FormStartPosition.CenterParent,BackColor=canvas}){
                var grid=ModuleGrid("日期 / 单号","方向","数量","登记人员","原单 / 更正关联");
                // Scans every item of every stock document for this material's id; a document with
                // two lines for the material yields two rows.
                foreach(var stock in Records("stockDocuments"))foreach(var item in Values(Map(stock),"items")) if(Api.Str(item,"material")==Id(material)){var row=grid.Rows.Add(Api.Str(stock,"date")+" / "+Api.Str(stock,"number"),ThreeModulePolicy.StockName(Api.Str(stock,"type")),ThreeModulePolicy.Quantity(item,"quantity"),Api.Str(stock,"handler"),Api.Str(stock,"returnOfNumber")+" "+Api.Str(stock,"reversalOf")+" "+Api.Str(stock,"reversedBy")); grid.Rows[row].Tag=stock;}
                grid.CellDoubleClick+=delegate(object sender,DataGridViewCellEventArgs e){ if(e.RowIndex>=0) ShowModuleDetail("stockDocuments",grid.Rows[e.RowIndex].Tag); };
                var actions=new FlowLayoutPanel{ Dock=DockStyle.Bottom, Height=55 };
                // captured pins the type for each delegate, and the material is passed so
                // registration starts on it.
                foreach(var type in new[]{"in","out","labor"}){string captured=type;actions.Controls.Add(ModuleButton("登记"+ThreeModulePolicy.StockName(type),delegate{return RegisterStock(captured,null,material);},false,WarehouseWrite()));}
                // The detail window is handed to the deletion helper along with the record.
                var deletion=new Button{Text="删除物资档案",AutoSize=true};actions.Controls.Add(deletion);AddRecordDeletionButton(deletion,"materials",material,detail);
                detail.Controls.Add(grid.Rows.Count==0?ModuleEmpty("当前物资暂无流水。参考表数量不会自动计入库存。"):grid);
                detail.Controls.Add(actions);detail.Controls.Add(ModuleHint(Api.Str(material,"name")+" · "+Api.Str(material,"spec")+" · "+Api.Str(material,"unit")+"\r\n当前库存："+ThreeModulePolicy.Quantity(material,"balance")+"；双击流水查看单据原件与历史。",false));detail.ShowDialog(this);
            }
        }

        /// <summary>
        /// Assembles the plain-text relations view: a summary line, one line per item, the three
        /// link fields, every document whose returnOf or reversalOf points at this record, and
        /// every finance receipt whose source is this record.
        /// </summary>
        private string StockRelations(object record){
            var parts=new StringBuilder();
            var returnOf=Api.Str(record,"returnOf"); var reversalOf=Api.Str(record,"reversalOf"); var reversedBy=Api.Str(record,"reversedBy");
            parts.AppendLine(ThreeModulePolicy.StockName(Api.Str(record,"type"))+" · "+Api.Str(record,"warehouseName")+" · "+Api.Str(record,"handler")+" / "+Api.Str(record,"confirmer"));
            foreach(var item in Values(Map(record),"items")) parts.AppendLine("  "+Api.Str(item,"name")+" "+Api.Str(item,"spec")+" · "+ThreeModulePolicy.Quantity(item,"quantity")+" "+Api.Str(item,"unit"));
            // Each link shows a dash when its field is empty; a return also shows the original
            // document's number before its id.
            parts.AppendLine("关联原领用单："+(returnOf==""?"—":Api.Str(record,"returnOfNumber")+" / "+returnOf));
            parts.AppendLine("本单冲销的原单："+(reversalOf==""?"—":reversalOf));
            parts.AppendLine("原单对应冲销单："+(reversedBy==""?"—":reversedBy));
            foreach(var related in Records("stockDocuments")) if(Api.Str(related,"returnOf")==Id(record)||Api.Str(related,"reversalOf")==Id(record)) parts.AppendLine("关联记录："+Api.Str(related,"number")+" · "+ThreeModulePolicy.StockName(Api.Str(related,"type"))+" · "+Api.Str(related,"date"));
            foreach(var receipt in Records("financeReceipts")) if(Api.Str(receipt,"source")==Id(record)){ parts.AppendLine("\r\n财务来源接收："+State(Api.Str(receipt,"status"))); parts.AppendLine(EventText(receipt)); }
            parts.AppendLine("\r\n财务接收不等于记账、审核或付款。整单更正保留原单：先正常冲销，再重新登记。退料不超过原领用扣除已退料的剩余数量，以主机校验为准。");
            return parts.ToString();
        }

        /// <summary>
        /// Refused with a message unless the module is writable and the user holds the ledger or
        /// manager role; only then is AddMaterial awaited.
        /// </summary>
        private async Task CreateModuleMaterial()
        {
            if (ModuleReadOnly() || (!HasRole("ledger") && !HasRole("manager"))) { MessageBox.Show(this,"物资账档案需要账簿权限。"); return; }
            await AddMaterial();
        }

        private void ModuleWarehouseSettings()
        {
            using (var window = new ResponsiveForm{ Text="库房设置与导出范围",Size=new Size(900,650),MinimumSize=new Size(730,480),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=canvas })
            {
                var grid = ModuleGrid("库房","状态","物资档案数","存在库存");
                // For each warehouse, counts the materials assigned to it and checks for any
                // non-zero balance. A warehouse without an "active" entry is shown as disabled.
                foreach(var wh in Records("warehouses")){var rows=Records("materials").Where(r=>Api.Str(r,"warehouse")==Id(wh)).ToArray();var row=grid.Rows.Add(Api.Str(wh,"name"),Map(wh).ContainsKey("active")&&Convert.ToBoolean(Map(wh)["active"])?"启用":"停用",rows.Length,rows.Any(m=>Convert.ToDecimal(Map(m)["balance"])!=0)?"有库存，不可停用":"余额为零");grid.Rows[row].Tag=wh;}
                // Editing needs a writable module plus the warehouse or manager role; all three
                // buttons share this flag.
                bool canEdit=!ModuleReadOnly()&&(HasRole("warehouse")||HasRole("manager"));
                var actions=new FlowLayoutPanel{ Dock=DockStyle.Bottom, Height=110 };
                actions.Controls.Add(ModuleDialogButton(window,"新增库房",AddWarehouse,true,canEdit,true));
                // Rename and activation toggle both require exactly one selected row; anything
                // else raises the message before the action runs.
                actions.Controls.Add(ModuleDialogButton(window,"调整名称",delegate{if(grid.SelectedRows.Count!=1)throw new Exception("请选择一个库房。");return RenameWarehouse(grid);},false,canEdit,true));
                actions.Controls.Add(ModuleDialogButton(window,"停用 / 重新启用",delegate{if(grid.SelectedRows.Count!=1)throw new Exception("请选择一个库房。");return SetWarehouseActive(grid);},false,canEdit,true));
                window.Controls.Add(grid.Rows.Count == 0 ? ModuleEmpty("当前没有库房。新建库房不会产生库存。") : grid); window.Controls.Add(actions);
                window.Controls.Add(ModuleHint("有库存库房不得停用；保留历史单据。导出 CSV 使用已应用的库房、方向、日期、查询条件；单据原件 ZIP 按授权范围。",false));
                window.ShowDialog(this);
            }
        }

        /// <summary>
        /// The same role gate as material creation, but for the warehouse or manager role;
        /// returnSource and the initial material pass through to StockDialog unchanged.
        /// </summary>
        private async Task RegisterStock(string defaultType, object returnSource, object initialMaterial=null)
        {
            if (ModuleReadOnly() || (!HasRole("warehouse") && !HasRole("manager"))) { MessageBox.Show(this,"登记物资账需要库房或主任权限。"); return; }
            await StockDialog(defaultType,returnSource,initialMaterial);
        }

        /// <summary>
        /// An editor's active submission carries the call, with its confirmation callback;
        /// otherwise the API is called directly.
        /// </summary>
        private Task<object> CallForEditor(string path,object payload,Func<object,bool> confirmed = null)
        {
            return CallForSubmission(path,payload,confirmed);
        }

        /// <summary>
        /// Three-way modal prompt. result starts as Cancel, so closing the window without pressing
        /// a button counts as cancel and keeps editing.
        /// </summary>
        private Engineering.ClientUi.UnsavedChoice EditorCloseChoice(Form owner,string actionText){
            using(var window=new ResponsiveForm{ Text="尚有未提交内容",ClientSize=new Size(620,225),Font=Font,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false,ShowInTaskbar=false }){
                var result=Engineering.ClientUi.UnsavedChoice.Cancel;
                var message=new Label{ Text="填写内容尚未由主机确认。选择“"+actionText+"”将执行当前页面的真实操作及原有核对；并非保存一份批准前的草稿。\r\n放弃仅丢弃本机填写，取消继续编辑。", Dock=DockStyle.Fill, Padding=new Padding(18) };
                // The flow runs right to left, so the first button added (cancel) sits at the far
                // right and the action button at the left; each button records its choice before
                // closing.
                var buttons=new FlowLayoutPanel{ Dock=DockStyle.Bottom,Height=75,Padding=new Padding(12),FlowDirection=FlowDirection.RightToLeft }; Action<string,Engineering.ClientUi.UnsavedChoice> addButton=delegate(string text, Engineering.ClientUi.UnsavedChoice value){ var button=new Button{ Text=text,AutoSize=true,MinimumSize=new Size(110,38) }; button.Click+=delegate{result=value;window.Close();}; buttons.Controls.Add(button); }; addButton("取消",Engineering.ClientUi.UnsavedChoice.Cancel); addButton("放弃并关闭",Engineering.ClientUi.UnsavedChoice.Discard); addButton(actionText,Engineering.ClientUi.UnsavedChoice.Save);window.Controls.Add(message); window.Controls.Add(buttons);
                window.ShowDialog(owner);return result;
            }
        }

        /// <summary>
        /// Shows caller-built fields with a hint, runs submit once through a UiSubmission, and
        /// reports the outcome in place. The returned task is already complete and holds whether
        /// the host acknowledged the operation.
        /// </summary>
        private Task<bool> SubmitFields(string title,string hint,string actionText,string[] labels,Control[] fields,Func<Task> submit,string confirmation=null)
        {
            // Only one submission may be in flight across the whole form; a second dialog is
            // refused before it opens.
            if(activeSubmission!=null)throw new InvalidOperationException("请先完成当前提交，不另开竞争编辑操作。");
            using(var window=new ResponsiveForm{ Text=title,Size=new Size(760,660),MinimumSize=new Size(580,450),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=canvas,Icon=Icon })
            {
                var panel=new TableLayoutPanel{ Dock=DockStyle.Fill,AutoScroll=true,ColumnCount=1,Padding=new Padding(20) };
                panel.Controls.Add(new Label{ Text=hint,AutoSize=true,MaximumSize=new Size(680,0),ForeColor=muted });
                // labels and fields are parallel; labels must have at least as many entries as
                // fields.
                for(int i=0;i<fields.Length;i++){ panel.Controls.Add(new Label{Text=labels[i],AutoSize=true,Margin=new Padding(0,12,0,5)}); fields[i].Width=680;fields[i].Anchor=AnchorStyles.Left|AnchorStyles.Right;panel.Controls.Add(fields[i]); }
                var message=new Label{ AutoSize=true,MaximumSize=new Size(680,0),Margin=new Padding(0,16,0,10) };panel.Controls.Add(message);
                var footer=new FlowLayoutPanel{ Dock=DockStyle.Bottom,Height=65,Padding=new Padding(12) };
                var save=new Button{ Text=actionText,AutoSize=true,MinimumSize=new Size(125,40),BackColor=blue,ForeColor=Color.White,FlatStyle=FlatStyle.Flat };var cancel=new Button{ Text="取消 / 关闭",AutoSize=true,MinimumSize=new Size(105,40) };footer.Controls.Add(save); footer.Controls.Add(cancel); cancel.Click+=delegate{window.Close();};
                // original is the state at opening, used by the close check; sent is the state of
                // the latest attempt. One UiSubmission lives for the dialog's lifetime, so each
                // retry reuses the same request.
                var original=CaptureInputState(fields); var sent=original; var transaction=new UiSubmission();
                // A click while a submission is already active does nothing, which absorbs double
                // clicks.
                save.Click+=async delegate{ if(activeSubmission!=null)return;try{
                    // A retry after a sent, refused attempt must carry exactly what was sent, under the
                    // same request id. Changed content raises UnsafeRetryException, and that retires
                    // this submission.
                    if(transaction.RetryNeeded&&!InputState.Same(sent,CaptureInputState(fields)))throw new ClientUi.UnsafeRetryException("填写内容已改变；旧提交已被终止，不能用另一请求编号重复提交。请复查后重新提交。");
                    // The optional confirmation is asked on each click; cancelling it returns
                    // before anything is sent or disabled.
                    if(confirmation!=null && MessageBox.Show(this,confirmation,"确认提交",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK) return;
                    // Buttons are disabled and the snapshot taken before Execute, so a later retry
                    // is compared against exactly what was sent.
                    message.Text="";save.Enabled=cancel.Enabled=false;activeSubmission=transaction;sent=CaptureInputState(fields);
                    // Afterwards, success clears the slot and closes. An unknown or acknowledged
                    // result keeps save disabled for good, and a plain refusal re-enables it with
                    // the input kept. DialogResult None keeps the window open in each failure
                    // case.
                    await transaction.Execute(submit);
                    // The window refuses to close while a submission is active, so it is ended first.
                    if(transaction.LastError==null){activeSubmission=null;window.Close();}
                    else{message.Text=(transaction.Unknown?"结果未确认；禁止重复提交，请核对主机记录。\r\n":transaction.Acknowledged?"主机已确认操作，但后续处理未完成；本次不会再发送。\r\n":"未保存，填写内容已保留。\r\n")+ClientUi.UiText.Friendly(transaction.LastError);save.Enabled=!transaction.Unknown&&!transaction.Acknowledged;cancel.Enabled=true;window.DialogResult=DialogResult.None;}
                }catch(ClientUi.UnsafeRetryException){try{transaction.Retire();message.Text=ClientUi.UiText.Friendly(new ClientUi.UnsafeRetryException("请复查后重新提交。"))+"\r\n点取消关闭或返回列表；旧编号不能再次使用。";}catch(ClientUi.UnsafeRetryException unsafeRetire){message.Text=ClientUi.UiText.Friendly(unsafeRetire)+"\r\n请重启客户端后复查主机状态；点取消回到列表前不得按新内容重复提交。";}save.Enabled=false;cancel.Enabled=true;window.DialogResult=DialogResult.None;}catch(Exception error){message.Text=ClientUi.UiText.Friendly(error);save.Enabled=cancel.Enabled=true;window.DialogResult=DialogResult.None;}if(activeSubmission==transaction)activeSubmission=null;};
                // Closing is blocked while a submission is active. No prompt is shown once the
                // host has acknowledged or when nothing changed. Choosing Save cancels this close
                // and clicks save, which closes the window itself on success; Discard lets the
                // close go ahead.
                window.FormClosing+=delegate(object sender, FormClosingEventArgs e){ if(activeSubmission!=null){ e.Cancel=true;return; } if(transaction.Acknowledged||InputState.Same(original,CaptureInputState(fields)))return;var choice=EditorCloseChoice(window,actionText);if(choice==ClientUi.UnsavedChoice.Cancel){e.Cancel=true;return;}if(choice==ClientUi.UnsavedChoice.Save){e.Cancel=true;window.DialogResult=DialogResult.None;save.PerformClick();return;}}; window.Controls.Add(panel);window.Controls.Add(footer);window.ShowDialog(this);
                // The caller's fields are detached before the using disposes the window, so
                // disposing it does not dispose them and the caller can still read or reuse them.
                foreach(var field in fields) panel.Controls.Remove(field);return Task.FromResult(transaction.Acknowledged);
            }
        }

        /// <summary>
        /// One notes box is the only field, and its text is read when submit runs, not when the
        /// dialog opens.
        /// </summary>
        private Task<bool> SubmitText(string title,string hint,string actionText,Func<string,Task> submit,string confirmation=null){ var input=Notes();return SubmitFields(title,hint,actionText,new[]{"填写内容"},new Control[]{input},() => submit(input.Text),confirmation); }
    
        /// <summary>
        /// The decoded image is copied into a new Bitmap so it stays valid after its stream is
        /// closed; a missing resource yields null.
        /// </summary>
        internal static Image AssetImage(string name){using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)){if(stream==null)return null;using(var source=Image.FromStream(stream))return new Bitmap(source);}}
        /// <summary>
        /// The same copy-and-release pattern as AssetImage, for one fixed resource name.
        /// </summary>
        internal static Image BrandImage(){using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("engineering-brand.png")){if(stream==null)return null;using(var source=Image.FromStream(stream))return new Bitmap(source);}}
    }
}
