/*
 * Lets an employee pick one stock operation from a menu, collects its fields through dialogs, and
 * sends a named workflow request with an anonymous payload. The menu index decides the path.
 * Warehouse creation, reversal and attachment viewing branch off first. Rename, enable/disable,
 * material creation and stock movement first ask for a warehouse id. Balances are never edited
 * here: a movement is a document whose lines come from a grid offering only that warehouse's
 * materials, listed as MaterialChoice items.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Engineering.Employee
{
    public partial class EmployeeForm : Form
    {
        /// <summary>
        /// Each branch returns right after its request, and a cancelled dialog or null input
        /// returns without sending anything.
        /// </summary>
        async Task CreateStock()
        {
            string[] actions = { "建立库房", "建立物资", "登记出入库", "整单冲销", "库房改名", "库房启停", "查看单据 / 附件" };
            var operation = Options(actions);
            if (!FormFields("物资仓库", "库存由主机根据单据计算；不直接修改余额。", new[] { "操作" }, operation)) return;
            // The SelectedIndex checks follow the order of the actions array, so reordering that
            // array means updating every check.
            if (operation.SelectedIndex == 0)
            {
                var name = Input("建立库房", "库房名称", false);
                if (name != null) await SendWorkflow("stock.warehouse.create", new { name });
                return;
            }
            if (operation.SelectedIndex == 3)
            {
                var selected = PickRecord("stockDocuments", "整单冲销");
                if (selected == null) return;
                var reason = Input("确认整单冲销", "将生成反向单据并保留原单。填写冲销原因：", false);
                if (reason != null) await SendWorkflow("stock.reverse", new { id = Id(selected), note = reason });
                return;
            }
            if (operation.SelectedIndex == 6)
            {
                var selected = PickRecord("stockDocuments", "选择库存单据");
                if (selected != null) await UploadFile("stock", selected, false);
                return;
            }
            // Only indexes 1, 2, 4 and 5 reach this point, and each of them needs a warehouse id.
            var warehouses = RecordChoices("warehouses", null);
            if (!FormFields("选择库房", "库房启停及库存限制由主机检查。", new[] { "库房" }, warehouses)) return;
            var warehouse = Id(Choice(warehouses));
            if (operation.SelectedIndex == 4)
            {
                var name = Input("库房改名", "新名称", false);
                var reason = Input("库房改名", "原因", false);
                // Both prompts are always shown, but the request is sent only when neither was
                // cancelled.
                if (name != null && reason != null) await SendWorkflow("stock.warehouse.rename", new { id = warehouse, name, note = reason });
                return;
            }
            if (operation.SelectedIndex == 5)
            {
                var status = Options(new[] { "停用", "启用" });
                var reason = Notes();
                // active is true only when the second option, "启用", is chosen.
                if (FormFields("库房启停", "有库存时不能直接停用。", new[] { "状态", "原因" }, status, reason)) await SendWorkflow("stock.warehouse.active", new { id = warehouse, active = status.SelectedIndex == 1, note = reason.Text });
                return;
            }
            if (operation.SelectedIndex == 1)
            {
                var name = new TextBox();
                var spec = new TextBox();
                var unit = new TextBox();
                if (FormFields("建立物资", "物资建立后通过出入库单登记数量。", new[] { "名称", "规格", "单位" }, name, spec, unit)) await SendWorkflow("material.create", new { name = name.Text, spec = spec.Text, unit = unit.Text, warehouse });
                return;
            }
            // The position of each option maps to the type codes "in", "out" and "labor" in the
            // final request.
            var mode = Options(new[] { "入库", "出库", "劳保领用" });
            // MaxDate of today keeps the picker from accepting future dates.
            var date = new DateTimePicker { Format = DateTimePickerFormat.Short, MaxDate = DateTime.Today };
            var person = new TextBox();
            var keeper = new TextBox();
            var source = new TextBox();
            var related = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // This placeholder row is selected by default, so the task field is taken from its id
            // when no task is linked.
            related.Items.Add(new Row { Label = "不关联事项", Data = new Dictionary<string, object> { { "id", "" } } });
            foreach (var task in Records("tasks")) related.Items.Add(new Row { Label = Api.Str(task, "title"), Data = task });
            related.SelectedIndex = 0;
            var detailNotes = Notes();
            var grid = new DataGridView { Height = 240, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            var material = new DataGridViewComboBoxColumn
            {
                HeaderText = "物资",
                ValueMember = "Id",
                DisplayMember = "Name",
                DataSource = new List<MaterialChoice>()
            };
            // The cast gets back the column's own list, so materials added here become the combo
            // choices, and ValueMember makes each cell's value the material id.
            var materials = (List<MaterialChoice>)material.DataSource;
            // Only materials whose warehouse field equals the chosen warehouse id are offered.
            foreach (var item in Records("materials"))
                if (Api.Str(item, "warehouse") == warehouse)
                    materials.Add(new MaterialChoice { Id = Id(item), Name = Api.Str(item, "name") + " " + Api.Str(item, "spec") + " / " + Api.Str(item, "unit") });
            grid.Columns.Add(material);
            grid.Columns.Add("quantity", "数量（最多三位小数）");
            if (!FormFields("登记出入库单", "人员姓名仅为业务登记信息，不代表电子签章。", new[] { "方向", "日期", "入库 / 领取人员", "确认 / 发放人员", "来源或去向", "关联事项（可选）", "物资明细", "备注" }, mode, date, person, keeper, source, related, grid, detailNotes)) return;
            // Committing the current edit makes sure the cell still being typed into is included
            // when the rows are read.
            grid.EndEdit();
            var lines = new List<object>();
            foreach (DataGridViewRow row in grid.Rows)
                if (!row.IsNewRow) lines.Add(new { material = Convert.ToString(row.Cells[0].Value), quantity = Convert.ToString(row.Cells[1].Value) });
            await SendWorkflow("stock.create", new { warehouse, type = new[] { "in", "out", "labor" }[mode.SelectedIndex], date = date.Value.ToString("yyyy-MM-dd"), handler = person.Text, confirmer = keeper.Text, sourceOrDestination = source.Text, task = Id(Choice(related)), note = detailNotes.Text, items = lines });
        }
    }
}
namespace Engineering.Employee
{
    /// <summary>
    /// One material offered in a stock grid's picker: the record id and its shown name.
    /// </summary>
    public sealed class MaterialChoice
    {
        /// <summary>
        /// Id is stored as the grid cell's value, and Name is the shown text made from name, spec
        /// and unit.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
