// Stand-in for the engineering collaboration host server, for local runs and tests.
// Finance entries (data.finance.entries): {id, kind, status draft|submitted|returned|approved, draft{fields},
// approved (the fields at the last approval, or null), submittedBy, history}. Amounts arrive in yuan text and
// are kept in hundredths. finance_entry creates, saves and submits; finance_review or manager reviews, never
// their own submission. Each approval adds an allocation report (data.allocationLedger.reports) computed from
// the approved entries; publication.publish hands one report to chosen finance_summary holders.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class FinanceCommands {
    static readonly string[] Kinds = { "budget", "contract", "change", "settlement", "release", "expense", "request", "cash", "invoice", "reversal" };
    static readonly string[] AmountFields = { "amount", "advanceLimit", "retention", "offset" };
    /// <summary>The kinds of approved entry each dependent kind may name as its source.</summary>
    static readonly Dictionary<string, string[]> Sources = new() {
        ["change"] = new[] { "contract" }, ["settlement"] = new[] { "contract" }, ["release"] = new[] { "settlement" },
        ["request"] = new[] { "contract", "settlement", "expense" }, ["cash"] = new[] { "contract", "request" },
        ["invoice"] = new[] { "contract", "settlement", "expense" }, ["reversal"] = new[] { "cash" } };

    [CommandAction("ledger.create")]
    static JsonNode? Create(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "finance_entry");
        var kind = Http.Text(payload, "kind");
        if (!Kinds.Contains(kind)) throw new Refusal(400, "BAD_KIND", "财务单据类型无效。");
        var entry = Records.New(project, user, new JsonObject { ["kind"] = kind, ["status"] = "draft", ["draft"] = Fields(project, kind, payload, ""), ["approved"] = null });
        Records.Log(entry, user, "ledger.create");
        Records.List(project, "finance").Add(entry);
        return Records.Saved(entry);
    }

    [CommandAction("ledger.save")]
    static JsonNode? Save(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "finance_entry");
        var entry = Records.Find(project, "finance", Http.Text(payload, "id"));
        if (Http.Text(entry, "status") is not ("draft" or "returned")) throw new Refusal(409, "NOT_EDITABLE", "只有草稿或已退回的单据可以修改。");
        entry["draft"] = Fields(project, Http.Text(entry, "kind"), payload, Http.Text(entry, "id"));
        entry["status"] = "draft";
        Records.Log(entry, user, "ledger.save");
        return Records.Saved(entry);
    }

    [CommandAction("finance.submit")]
    static JsonNode? Submit(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "finance_entry");
        var entry = Records.Find(project, "finance", Http.Text(payload, "id"));
        if (Http.Text(entry, "status") is not ("draft" or "returned")) throw new Refusal(409, "NOT_SUBMITTABLE", "只有草稿或已退回的单据可以提交。");
        entry["status"] = "submitted";
        entry["submittedBy"] = user.Id;
        Records.Log(entry, user, "finance.submit");
        return new JsonObject { ["id"] = entry["id"]!.DeepClone() };
    }

    [CommandAction("finance.review")]
    static JsonNode? Review(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "finance_review", "manager");
        var entry = Records.Find(project, "finance", Http.Text(payload, "id"));
        if (Http.Text(entry, "status") != "submitted") throw new Refusal(409, "NOT_SUBMITTED", "只有已提交的单据可以审核。");
        if (Http.Text(entry, "submittedBy") == user.Id) throw new Refusal(403, "OWN_SUBMISSION", "不能审核本人提交的单据。");
        bool pass = Http.Flag(payload, "pass");
        var note = Http.Text(payload, "note").Trim();
        if (!pass && note == "") throw new Refusal(400, "FIELD_REQUIRED", "退回须填写意见。");
        entry["status"] = pass ? "approved" : "returned";
        if (pass) entry["approved"] = entry["draft"]!.DeepClone();
        Records.Log(entry, user, pass ? "finance.approve" : "finance.return", note);
        if (pass) AddReport(project);
        return new JsonObject { ["id"] = entry["id"]!.DeepClone() };
    }

    /// <summary>A budget revision: an approved budget goes back to draft; its approved figures count until the revision is approved.</summary>
    [CommandAction("finance.request")]
    static JsonNode? RequestRevision(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "finance_entry");
        var entry = Records.Find(project, "finance", Http.Text(payload, "requestId"));
        var reason = Records.Required(payload, "reason", "请填写调整原因。");
        if (Http.Text(entry, "kind") != "budget" || Http.Text(entry, "status") != "approved") throw new Refusal(409, "NOT_REVISABLE", "只有已批准的预算可以发起修订。");
        entry["status"] = "draft";
        Records.Log(entry, user, "finance.request", reason);
        return new JsonObject { ["id"] = entry["id"]!.DeepClone() };
    }

    [CommandAction("publication.publish")]
    static JsonNode? Publish(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "finance_publish");
        Records.Need(project, user, "allocation_view");
        var report = Reports(project).OfType<JsonObject>().FirstOrDefault(r => Http.Text(r, "id") == Http.Text(payload, "summary"))
            ?? throw new Refusal(404, "RECORD_NOT_FOUND", "核算结果版本不存在，请刷新。");
        var recipients = (payload["recipients"] as JsonArray ?? new JsonArray()).Select(r => r?.ToString() ?? "").Distinct().ToList();
        if (recipients.Count == 0) throw new Refusal(400, "FIELD_REQUIRED", "请至少选择一名获授权接收人。");
        foreach (var id in recipients) {
            var roles = project.Members.Any(m => m.Id == id) ? project.RolesOf(id) : new List<string>();
            if (!roles.Contains("finance_summary") || roles.Any(r => r.StartsWith("client_"))) throw new Refusal(403, "RECIPIENT_NOT_ALLOWED", "接收人未获已发布摘要查看授权。");
        }
        var publications = Records.List(project, "financePublications");
        var summary = new JsonObject { ["projectPeriod"] = new JsonObject { ["start"] = report["start"]?.DeepClone(), ["end"] = report["end"]?.DeepClone() } };
        foreach (var key in new[] { "dataAsOf", "accountingBasis", "income", "cost", "profit" }) summary[key] = report[key]?.DeepClone();
        var publication = new JsonObject {
            ["id"] = Secrets.NewId(), ["version"] = publications.Count + 1, ["report"] = report["id"]!.DeepClone(), ["summary"] = summary,
            ["publisher"] = new JsonObject { ["id"] = user.Id, ["name"] = user.Name }, ["at"] = Records.Now(), ["note"] = Http.Text(payload, "note").Trim(),
            ["recipients"] = new JsonArray(recipients.Select(r => (JsonNode)r).ToArray()) };
        publications.Add(publication);
        return new JsonObject { ["id"] = publication["id"]!.DeepClone() };
    }

    /// <summary>The entry's fields as sent, amounts turned into hundredths; the amount and a kind's source are required.</summary>
    static JsonObject Fields(Project project, string kind, JsonObject payload, string self) {
        var fields = new JsonObject();
        foreach (var field in payload["fields"] as JsonObject ?? new JsonObject()) {
            var text = field.Value is JsonValue value && value.TryGetValue(out string? s) ? s.Trim() : "";
            if (!AmountFields.Contains(field.Key)) fields[field.Key] = text;
            else if (text != "") fields[field.Key] = Hundredths(text);
        }
        if (fields["amount"] == null) throw new Refusal(400, "FIELD_REQUIRED", "金额不能为空。");
        if (Sources.TryGetValue(kind, out var allowed)) {
            var source = Records.List(project, "finance").OfType<JsonObject>().FirstOrDefault(e => Http.Text(e, "id") == Http.Text(fields, "source") && Http.Text(e, "id") != self);
            if (source == null || source["approved"] == null) throw new Refusal(400, "SOURCE_REQUIRED", "请选择已批准的来源单据。");
            if (!allowed.Contains(Http.Text(source, "kind"))) throw new Refusal(400, "SOURCE_KIND", "来源单据类型不符。");
        }
        return fields;
    }

    static long Hundredths(string yuan) {
        if (!Regex.IsMatch(yuan, @"^\d{1,12}(\.\d{1,2})?$") || decimal.Parse(yuan, System.Globalization.CultureInfo.InvariantCulture) == 0)
            throw new Refusal(400, "BAD_AMOUNT", "金额须为大于零、最多两位小数的数字。");
        return (long)(decimal.Parse(yuan, System.Globalization.CultureInfo.InvariantCulture) * 100);
    }

    static JsonArray Reports(Project project) => (JsonArray)(project.Data["allocationLedger"]!["reports"] ??= new JsonArray());

    /// <summary>A new report version of the approved entries: their period, income, cost and profit.</summary>
    static void AddReport(Project project) {
        var entries = FinanceEndpoints.Approved(project).ToList();
        var sums = FinanceEndpoints.Sums(project, entries);
        var dates = entries.Select(e => Http.Text((JsonObject)e["approved"]!, "date")).Where(d => d != "").OrderBy(d => d, StringComparer.Ordinal).ToList();
        var reports = Reports(project);
        long income = sums["income"], cost = sums["spending"];
        reports.Add(new JsonObject {
            ["id"] = Secrets.NewId(), ["n"] = reports.Count + 1, ["start"] = dates.FirstOrDefault() ?? "", ["end"] = dates.LastOrDefault() ?? "",
            ["dataAsOf"] = Records.Now(), ["accountingBasis"] = "已批准单据：合同分摊额为收入合同及其变更，成本为计量结算及非合同费用",
            ["income"] = income, ["cost"] = cost, ["profit"] = income - cost });
    }
}
