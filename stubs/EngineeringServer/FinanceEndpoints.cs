// Stand-in for the engineering collaboration host server, for local runs and tests.
// GET /api/finance-hierarchy: the levels the account may see (each project where it holds a finance view role,
// as its 项目部, and the project's 土建/机电/矿建 disciplines); GET /api/finance-hierarchy/{id}: the level's
// totals in hundredths, computed from the approved entries: with its lower levels, its own direct part, and each
// lower level's. Also the project data as one account sees it: the finance ledger only for finance view roles,
// allocation results only for allocation_view, and only the publications addressed to it.
using System.Text.Json.Nodes;

static class FinanceEndpoints {
    public static readonly string[] ViewRoles = { "finance", "finance_view", "finance_entry", "finance_review", "budgeter", "cashier", "manager" };
    static readonly string[] Disciplines = { "土建", "机电", "矿建" };

    public static void Map(WebApplication app, ServerState state) {
        app.MapGet("/api/finance-hierarchy", (HttpContext context) => {
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                var nodes = new JsonArray();
                foreach (var project in Viewable(state, user)) {
                    nodes.Add(new JsonObject { ["id"] = project.Id, ["name"] = project.Name, ["level"] = "department" });
                    for (int i = 0; i < Disciplines.Length; i++) nodes.Add(new JsonObject { ["id"] = project.Id + "-" + i, ["name"] = project.Name + " · " + Disciplines[i], ["level"] = "discipline" });
                }
                // The levels are derived from the projects and the disciplines, so no setup is left to complete.
                return new JsonObject { ["setupComplete"] = true, ["nodes"] = nodes };
            }
        });
        app.MapGet("/api/finance-hierarchy/{id}", (HttpContext context, string id) => {
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                var project = Viewable(state, user).FirstOrDefault(p => id == p.Id || id.StartsWith(p.Id + "-")) ?? throw new Refusal(404, "NODE_NOT_FOUND", "层级不存在或无权查看。");
                var entries = Approved(project).ToList();
                JsonObject Of(Func<string, bool> discipline) => Totals(project, entries.Where(e => discipline(Inherited(project, e, "discipline"))));
                if (id == project.Id) return new JsonObject {
                    ["name"] = project.Name, ["inclusive"] = Totals(project, entries), ["direct"] = Of(d => !Disciplines.Contains(d)), ["asOf"] = Records.Now(),
                    ["breakdown"] = new JsonArray(Disciplines.Select(d => (JsonNode)new JsonObject { ["name"] = d, ["totals"] = Of(x => x == d) }).ToArray()) };
                if (!int.TryParse(id[(project.Id.Length + 1)..], out var index) || index < 0 || index >= Disciplines.Length || id != project.Id + "-" + index) throw new Refusal(404, "NODE_NOT_FOUND", "层级不存在或无权查看。");
                return new JsonObject { ["name"] = project.Name + " · " + Disciplines[index], ["inclusive"] = Of(d => d == Disciplines[index]), ["direct"] = Of(d => d == Disciplines[index]), ["breakdown"] = new JsonArray(), ["asOf"] = Records.Now() };
            }
        });
    }

    static IEnumerable<Project> Viewable(ServerState state, User user) => state.Projects.Where(p => p.RolesOf(user.Id).Intersect(ViewRoles).Any());

    public static IEnumerable<JsonObject> Approved(Project project) => Records.List(project, "finance").OfType<JsonObject>().Where(e => e["approved"] is JsonObject);

    /// <summary>The approved field, or when the entry has none, its source's (a change takes its contract's direction).</summary>
    static string Inherited(Project project, JsonObject entry, string key) {
        JsonObject? current = entry;
        for (int depth = 0; current != null && depth < 10; depth++) {
            var fields = (JsonObject)current["approved"]!;
            if (Http.Text(fields, key) != "") return Http.Text(fields, key);
            current = Approved(project).FirstOrDefault(e => Http.Text(e, "id") == Http.Text(fields, "source"));
        }
        return "";
    }

    /// <summary>Budget, income (income contracts and their changes), spending (settlements and expenses), received and paid (cash less its reversals).</summary>
    public static Dictionary<string, long> Sums(Project project, IEnumerable<JsonObject> entries) {
        var sums = new[] { "budget", "income", "spending", "received", "paid" }.ToDictionary(k => k, k => 0L);
        foreach (var entry in entries) {
            long amount = (long)entry["approved"]!["amount"]!;
            bool income = Inherited(project, entry, "direction") == "in";
            switch (Http.Text(entry, "kind")) {
                case "budget": sums["budget"] += amount; break;
                case "contract": case "change": if (income) sums["income"] += amount; break;
                case "settlement": case "expense": sums["spending"] += amount; break;
                case "cash": sums[income ? "received" : "paid"] += amount; break;
                case "reversal": sums[income ? "received" : "paid"] -= amount; break;
            }
        }
        return sums;
    }

    static JsonObject Totals(Project project, IEnumerable<JsonObject> entries) {
        var sums = Sums(project, entries);
        return new JsonObject { ["budget"] = sums["budget"], ["spending"] = sums["spending"], ["received"] = sums["received"], ["paid"] = sums["paid"],
            ["receivable"] = sums["income"] - sums["received"], ["payable"] = sums["spending"] - sums["paid"] };
    }

    /// <summary>The project's data as the account may see it.</summary>
    public static JsonObject Visible(Project project, User user) {
        var data = (JsonObject)project.Data.DeepClone();
        var roles = project.RolesOf(user.Id);
        if (!roles.Intersect(ViewRoles).Any()) data.Remove("finance");
        if (!roles.Contains("allocation_view")) data.Remove("allocationLedger");
        data["financePublications"] = new JsonArray(Records.List(project, "financePublications").OfType<JsonObject>()
            .Where(p => (p["recipients"] as JsonArray ?? new JsonArray()).Any(r => r?.ToString() == user.Id)).Select(p => (JsonNode)p.DeepClone()).ToArray());
        return data;
    }
}
