// Stand-in for the engineering collaboration host server, for local runs and tests.
// Projects as the signed-in account sees them: only those it is a member of, with its own roles.
using System.Text.Json.Nodes;

static class ProjectEndpoints {
    public static void Map(WebApplication app, ServerState state) {
        app.MapGet("/api/projects", (HttpContext context, string? selected) => {
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                var mine = state.Projects.Where(p => p.Members.Any(m => m.Id == user.Id)).ToList();
                var chosen = mine.FirstOrDefault(p => p.Id == selected) ?? mine.FirstOrDefault();
                return new JsonObject {
                    ["kind"] = "engineering-project-bootstrap-v1",
                    ["projects"] = new JsonArray(mine.Select(p => (JsonNode)new JsonObject { ["id"] = p.Id, ["name"] = p.Name }).ToArray()),
                    ["project"] = chosen == null ? null : Detail(state, chosen, user) };
            }
        });
        app.MapGet("/api/projects/{id}", (HttpContext context, string id) => {
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                return Detail(state, Member(state, id, user), user);
            }
        });
        app.MapPost("/api/projects/{id}/command", async (HttpContext context, string id) => {
            var body = await Http.Json(context);
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                return Commands.Run(state, Member(state, id, user), user, body);
            }
        });
    }

    /// <summary>The project, when the user is one of its members: 404 when unknown, 403 otherwise.</summary>
    public static Project Member(ServerState state, string id, User user) {
        var project = state.Projects.FirstOrDefault(p => p.Id == id) ?? throw new Refusal(404, "PROJECT_NOT_FOUND", "项目不存在。");
        if (!project.Members.Any(m => m.Id == user.Id)) throw new Refusal(403, "NOT_A_MEMBER", "当前账号不是该项目成员。");
        return project;
    }

    static JsonObject Detail(ServerState state, Project project, User user) => new() {
        ["id"] = project.Id,
        ["name"] = project.Name,
        ["revision"] = project.Revision,
        ["files"] = project.Files.DeepClone(),
        ["authorization"] = project.Authorization.DeepClone(),
        ["roles"] = new JsonArray(project.RolesOf(user.Id).Select(r => (JsonNode)r).ToArray()),
        ["members"] = new JsonArray(project.Members.Select(m => (JsonNode)new JsonObject {
            ["id"] = m.Id,
            ["name"] = state.Users.FirstOrDefault(u => u.Id == m.Id)?.Name ?? "",
            ["username"] = state.Users.FirstOrDefault(u => u.Id == m.Id)?.Username ?? "",
            ["unit"] = m.Unit,
            ["roles"] = new JsonArray(m.Roles.Select(r => (JsonNode)r).ToArray()) }).ToArray()),
        ["catalogs"] = project.Catalogs.DeepClone(),
        // Deletion: a manager may delete any record, other non-client members their own.
        ["can"] = new JsonObject { ["deleteAny"] = project.RolesOf(user.Id).Contains("manager"), ["deleteOwn"] = project.RolesOf(user.Id).Any(r => !r.StartsWith("client_")) },
        ["data"] = FinanceEndpoints.Visible(project, user) };
}
