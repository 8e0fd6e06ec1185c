// Stand-in for the engineering collaboration host server, for local runs and tests.
// The signed-in account's own assignments (one per project membership: its roles, since when) and the
// permissions they give in one project, each with the membership role it comes from.
using System.Text.Json.Nodes;

static class AuthorizationEndpoints {
    /// <summary>What each role allows, as "resources: operations" groups; an operation ending in -own covers one's own records only.</summary>
    static readonly Dictionary<string, string[]> Grants = new() {
        ["manager"] = new[] { "task diary document library template acceptance person material movement stock: view create edit-others review download export delete-others restore" },
        ["executor"] = new[] { "task diary document library acceptance: view create edit-own download delete-own" },
        ["reviewer"] = new[] { "task diary document acceptance: view review download" },
        ["viewer"] = new[] { "task diary document library acceptance: view download" },
        ["template_admin"] = new[] { "template: view create edit-others export" },
        ["safety"] = new[] { "person: view create edit-others download delete-own" },
        ["warehouse"] = new[] { "material movement stock: view create export" },
        ["ledger"] = new[] { "material movement stock: view export" },
        ["finance"] = new[] { "finance: view create review export" },
        ["finance_view"] = new[] { "finance: view" },
        ["finance_entry"] = new[] { "finance: view create edit-own" },
        ["finance_review"] = new[] { "finance: view review" },
        ["finance_publish"] = new[] { "finance: view export" },
        ["finance_summary"] = new[] { "allocation: view" },
        ["finance_export"] = new[] { "finance: view export" },
        ["budgeter"] = new[] { "finance: view create edit-own" },
        ["cashier"] = new[] { "finance: view create edit-own" },
        ["allocation_entry"] = new[] { "allocation: view create edit-own" },
        ["allocation_review"] = new[] { "allocation: view review" },
        ["allocation_view"] = new[] { "allocation: view" },
        ["allocation_export"] = new[] { "allocation: view export" },
        ["client_view"] = new[] { "client: view" },
        ["client_review"] = new[] { "client: view review" },
        ["client_accept"] = new[] { "client acceptance: view review" } };

    public static void Map(WebApplication app, ServerState state) {
        app.MapGet("/api/authorization/assignments", (HttpContext context) => {
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                return new JsonObject { ["assignments"] = new JsonArray(state.Projects.Where(p => p.Members.Any(m => m.Id == user.Id)).Select(p => (JsonNode)new JsonObject {
                    ["id"] = Assignment(p, user), ["scope"] = Scope(p), ["roles"] = new JsonArray(p.RolesOf(user.Id).Select(r => (JsonNode)r).ToArray()), ["activeNow"] = user.Active, ["starts"] = p.Members.First(m => m.Id == user.Id).Since }).ToArray()) };
            }
        });
        app.MapGet("/api/authorization/permissions", (HttpContext context, string? scope) => {
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                var project = ProjectEndpoints.Member(state, scope ?? "", user);
                var granted = project.RolesOf(user.Id).Where(Grants.ContainsKey)
                    .SelectMany(role => Grants[role].SelectMany(group => group.Split(':')[0].Split(' ').SelectMany(resource => group.Split(':')[1].Trim().Split(' ').Select(operation => (resource, operation, role)))));
                return new JsonObject { ["scope"] = Scope(project), ["version"] = project.Revision, ["permissions"] = new JsonArray(granted.GroupBy(g => (g.resource, g.operation)).Select(g => (JsonNode)new JsonObject {
                    ["resource"] = g.Key.resource, ["operation"] = g.Key.operation, ["all"] = !g.Key.operation.EndsWith("-own"),
                    ["sources"] = new JsonArray(g.Select(s => (JsonNode)new JsonObject { ["grantId"] = Assignment(project, user) + ":" + s.role,
                        ["chain"] = new JsonArray(new JsonObject { ["person"] = user.Name, ["scopeName"] = project.Name, ["grantId"] = Assignment(project, user) }) }).ToArray()) }).ToArray()) };
            }
        });
    }

    static JsonObject Scope(Project project) => new() { ["id"] = project.Id, ["name"] = project.Name };

    /// <summary>A membership's id: derived from the project and the account, so it stays the same while the membership lasts.</summary>
    static string Assignment(Project project, User user) => "m-" + Secrets.Sha256(project.Id + "|" + user.Id)[..16];
}
