// Stand-in for the engineering collaboration host server, for local runs and tests.
// Finance receipts of stock documents, written from the client's calls (EmployeeForm.ReceiptsAndPublication.cs, EmployeeForm.RecordEditor.cs).
// A warehouse keeper or manager submits a stock document (receipt.submit {source} or
// receipt.submit_finance {document}): the receipt keeps every submitted version of the document as
// a frozen copy {n, at, name, note, source}. A repeat with an unchanged document adds no version; a
// changed one adds the next version and, once finance has acted, marks it source-changed. Finance
// (finance_entry) receives the current version (receipt.receive) and then checks it (receipt.check
// passed → checked, else returned). Nothing here creates a finance entry or a payment.
using System.Text.Json.Nodes;

static class ReceiptCommands {
    [CommandAction("receipt.submit")]
    static JsonNode? Submit(ServerState state, Project project, User user, JsonObject payload) => Send(project, user, payload, Http.Text(payload, "source"));

    [CommandAction("receipt.submit_finance")]
    static JsonNode? SubmitFinance(ServerState state, Project project, User user, JsonObject payload) => Send(project, user, payload, Http.Text(payload, "document"));

    static JsonNode? Send(Project project, User user, JsonObject payload, string id) {
        Records.Need(project, user, "warehouse", "manager");
        var document = Records.Find(project, "stockDocuments", id);
        var note = Records.Required(payload, "note", "请填写提交或更正说明。");
        var source = (JsonObject)document.DeepClone();
        source.Remove("history");
        var receipt = Records.List(project, "financeReceipts").OfType<JsonObject>().FirstOrDefault(r => Http.Text(r, "source") == id);
        if (receipt == null) {
            receipt = Records.New(project, user, new JsonObject { ["source"] = id, ["sourceNumber"] = Http.Text(document, "number"), ["status"] = "submitted", ["versions"] = new JsonArray() });
            Records.List(project, "financeReceipts").Add(receipt);
        }
        var versions = (JsonArray)receipt["versions"]!;
        if (versions.Count > 0 && JsonNode.DeepEquals(versions[^1]!["source"], source)) {
            Records.Log(receipt, user, "重复提交（来源未变，不重复接收）", note);
            return Records.Saved(receipt);
        }
        versions.Add(new JsonObject { ["n"] = versions.Count + 1, ["at"] = Records.Now(), ["by"] = user.Id, ["name"] = user.Name, ["note"] = note, ["source"] = source });
        if (Http.Text(receipt, "status") != "submitted") receipt["status"] = "source-changed";
        Records.Log(receipt, user, versions.Count == 1 ? "提交财务接收" : "提交更正来源 V" + versions.Count, note);
        return Records.Saved(receipt);
    }

    [CommandAction("receipt.receive")]
    static JsonNode? Receive(ServerState state, Project project, User user, JsonObject payload) {
        var receipt = Finance(project, user, payload);
        var status = Http.Text(receipt, "status");
        if (status != "submitted" && status != "source-changed") throw new Refusal(409, "ALREADY_RECEIVED", "当前来源版本已接收。");
        var current = ((JsonArray)receipt["versions"]!).Count;
        receipt["status"] = "received";
        receipt["receivedVersion"] = current;
        Records.Log(receipt, user, "接收来源 V" + current);
        return Records.Saved(receipt);
    }

    [CommandAction("receipt.check")]
    static JsonNode? Check(ServerState state, Project project, User user, JsonObject payload) {
        var receipt = Finance(project, user, payload);
        if (Http.Text(receipt, "status") != "received") throw new Refusal(409, "NOT_RECEIVED", "请先接收当前来源版本再核对。");
        var note = Records.Required(payload, "note", "请填写核对意见。");
        bool passed = Http.Flag(payload, "passed");
        receipt["status"] = passed ? "checked" : "returned";
        Records.Log(receipt, user, (passed ? "核对通过 V" : "核对退回 V") + receipt["receivedVersion"], note);
        return Records.Saved(receipt);
    }

    /// <summary>The receipt the payload's document names (its own id or its stock document's), for finance_entry.</summary>
    static JsonObject Finance(Project project, User user, JsonObject payload) {
        Records.Need(project, user, "finance_entry");
        var id = Http.Text(payload, "document");
        return Records.List(project, "financeReceipts").OfType<JsonObject>().FirstOrDefault(r => id != "" && (Http.Text(r, "id") == id || Http.Text(r, "source") == id))
            ?? throw new Refusal(404, "RECORD_NOT_FOUND", "记录不存在或已删除，请刷新。");
    }
}
