/*
 * Covers the receipt workflow and publication of allocation summaries. Each action collects input
 * in a dialog and sends a named workflow command together with the document or summary id. A stock
 * document moves from project-side submission to finance receiving and checking.
 * FinanceReceiptActionAsync offers the write actions only to holders of "finance_entry".
 * ReceiptDescription renders every stored source version. Publication needs two roles, an existing
 * confirmed report, and recipients chosen from members with "finance_summary".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Engineering.Employee {
    public partial class EmployeeForm {
        private async Task SubmitReceiptFulfillmentAsync() {
            object record = PickRecord("stockDocuments", "选择提交财务的库存单据");
            // Cancelling the picker ends the action without sending anything.
            if (record == null) return;
            await SubmitText("提交财务接收", "提交或更正说明；重复提交不重复接收，不代表记账、审核或付款。", "确认提交财务接收", note => SendWorkflow("receipt.submit_finance", new { document = Id(record), note }));
        }

        private async Task FinanceReceiptActionAsync() {
            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (object item in Records("financeReceipts")) {
                // The label uses the source number of the last version in the array.
                object[] versions = Api.Arr(Api.Obj(item)["versions"]);
                combo.Items.Add(new Row { Data = item, Label = Api.Str(Api.Obj(versions[versions.Length - 1])["source"], "number") + " · " + State(Api.Str(item, "status")) });
            }
            if (combo.Items.Count == 0) throw new Exception("尚无项目端提交的库存单据。");
            combo.SelectedIndex = 0;
            // The option index decides the action later: 0 views, 1 receives, 2 passes a check and
            // 3 returns it. Without "finance_entry" only index 0 exists.
            ComboBox action = HasRole("finance_entry") ? Options("查看来源与核对历史", "接收当前来源版本", "核对通过", "核对退回") : Options("查看来源与核对历史");
            // A false result means the user cancelled.
            if (!FormFields("库存单据接收与核对", "接收和核对不创建财务账目，不代表付款。", new[] { "来源单据", "操作" }, new Control[] { combo, action })) return;
            object selected = Choice(combo);
            if (action.SelectedIndex == 0) {
                using (ResponsiveForm form = new ResponsiveForm { Text = "来源版本与处理历史", Width = 800, Height = 600, StartPosition = FormStartPosition.CenterParent }) {
                    form.Controls.Add(new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Both, Text = ReceiptDescription(selected) });
                    form.ShowDialog(this);
                }
                return;
            }
            if (action.SelectedIndex == 1) {
                // Receiving sends only the document id, with no note fields.
                await SubmitFields("接收当前库存来源版本", "接收不创建财务账目、不代表付款。", "确认接收当前来源", new string[0], new Control[0], () => SendWorkflow("receipt.receive", new { document = Id(selected) }));
                return;
            }
            // Index 2 sends passed = true and index 3 sends passed = false, through the same note
            // dialog.
            await SubmitText("库存单据核对", "核对意见（必填）；不代表付款。", action.SelectedIndex == 2 ? "确认核对通过" : "确认核对退回", note => SendWorkflow("receipt.check", new { document = Id(selected), passed = action.SelectedIndex == 2, note }));
        }

        /// <summary>
        /// Every source version the receipt holds, with its lines, then the handling history.
        /// </summary>
        private string ReceiptDescription(object receipt) {
            var text = new System.Text.StringBuilder();
            foreach (object version in Api.Arr(Api.Obj(receipt)["versions"])) {
                object source = Api.Obj(version)["source"];
                // Each version gets a header line with its number, source number, type, date and
                // recording time, followed by its item lines indented.
                text.AppendLine("V" + Api.Str(version, "n") + " · " + Api.Str(source, "number") + " · " + ThreeModulePolicy.StockName(Api.Str(source, "type")) + " · " + Api.Str(source, "date") + " · " + ReadableDate(Api.Str(version, "at")));
                foreach (object item in Values(Map(source), "items")) text.AppendLine("  " + Api.Str(item, "name") + " " + Api.Str(item, "spec") + " · " + ThreeModulePolicy.Quantity(item, "quantity") + " " + Api.Str(item, "unit"));
            }
            // Status and event history follow a blank line after all the versions.
            return text.AppendLine().AppendLine("状态：" + State(Api.Str(receipt, "status"))).Append(EventText(receipt)).ToString();
        }

        /// <summary>
        /// The project's members holding the role.
        /// </summary>
        private static object[] EligibleMembers(object project, string role) {
            // A member qualifies when any of their roles, after Scalar conversion, exactly equals
            // the role string.
            return Values(Map(project), "members").Where(m => Values(Map(m), "roles").Select(Scalar).Contains(role)).ToArray();
        }

        private async Task PublishAllocationSummaryAsync() {
            // Both roles are required, so either one alone cannot publish.
            if (!HasRole("finance_publish") || !HasRole("allocation_view")) throw new Exception("发布需要独立的摘要发布与核算查看授权。");
            Dictionary<string, object> data = Api.Obj(Api.Obj(project)["data"]);
            // If the ledger is absent from the project data, the account was not given allocation
            // results.
            if (!data.ContainsKey("allocationLedger")) throw new Exception("未获核算结果查看权限。");
            object[] versions = Api.Arr(Api.Obj(data["allocationLedger"])["reports"]);
            // An empty report list blocks publication, so no placeholder amounts go out.
            if (versions.Length == 0) throw new Exception("尚无人工确认的核算结果，不能发布演示金额。");
            ComboBox choices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (object item in versions) choices.Items.Add(new Row { Data = item, Label = "V" + Api.Str(item, "n") + " · " + Api.Str(item, "start") + " 至 " + Api.Str(item, "end") });
            choices.SelectedIndex = 0;
            CheckedListBox recipients = new CheckedListBox { Height = 180, CheckOnClick = true };
            foreach (object person in EligibleMembers(project, "finance_summary")) {
                bool client = false;
                // Any role starting with "client_" removes the member from the recipient list,
                // even when they hold "finance_summary".
                foreach (object role in Api.Arr(Api.Obj(person)["roles"])) if (Convert.ToString(role).StartsWith("client_")) client = true;
                if (!client) recipients.Items.Add(new Row { Data = person, Label = Api.Str(person, "name") });
            }
            TextBox note = Notes();
            await SubmitFields("发布确认结果摘要", "只发布人工确认结果，保留历史；接收人不能据此查看原始账目。", "确认发布此摘要", new[] { "核算结果版本", "获授权接收人", "发布说明" }, new Control[] { choices, recipients, note }, async () => {
                List<string> recipientIds = new List<string>();
                // Ids are collected from the boxes checked at submit time. Nothing here requires
                // any box to be checked.
                foreach (Row selected in recipients.CheckedItems) recipientIds.Add(Id(selected.Data));
                // The chosen version is read when the user confirms, not when the dialog opens.
                await SendWorkflow("publication.publish", new { summary = Id(Choice(choices)), recipients = recipientIds.ToArray(), note = note.Text });
            });
        }
    }
}
