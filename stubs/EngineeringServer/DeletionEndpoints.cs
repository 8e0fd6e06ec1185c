// Stand-in for the engineering collaboration host server, for local runs and tests.
// GET /api/projects/{id}/deleted-records: the deleted records the account may restore, with who
// deleted them, when and why, and the project revision the restore must be sent against.
using System.Text.Json.Nodes;

static class DeletionEndpoints {
    public static void Map(WebApplication app, ServerState state) {
        app.MapGet("/api/projects/{id}/deleted-records", (HttpContext context, string id) => {
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                var project = ProjectEndpoints.Member(state, id, user);
                var records = project.Deleted.OfType<JsonObject>().Where(d => DeletionCommands.May(project, user, (JsonObject)d["record"]!))
                    .Select(d => (JsonNode)new JsonObject { ["kind"] = Http.Text(d, "kind"), ["deletionId"] = Http.Text(d, "deletionId"), ["name"] = Http.Text(d, "name"),
                        ["deletedAt"] = Http.Text(d, "deletedAt"), ["actorName"] = Http.Text(d, "actorName"), ["reason"] = Http.Text(d, "reason") });
                return new JsonObject { ["projectId"] = project.Id, ["revision"] = project.Revision, ["records"] = new JsonArray(records.ToArray()) };
            }
        });
    }
}
