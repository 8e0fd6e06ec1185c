// Stand-in for the engineering collaboration host server, for local runs and tests.
// Originals: POST /api/projects/{id}/files?kind&record&revision&name stores the body (octet-stream,
// 1 byte to 200 MB) beside the state file, lists it in the project's files with its size and SHA-256,
// links it to the record (a template's draft) and raises the revision; GET .../files/{fid}[?inline=1]
// returns the bytes with X-Content-SHA256.
using System.Text.Json.Nodes;

static class FileEndpoints {
    /// <summary>The upload kind and the collection its records live in.</summary>
    public static readonly Dictionary<string, string> Collections = new() {
        ["task"] = "tasks", ["diary"] = "diaries", ["library"] = "library", ["document"] = "documents", ["template"] = "templates",
        ["stock"] = "stockDocuments", ["person"] = "people", ["acceptance"] = "acceptances", ["finance"] = "finance" };

    public static string Store(ServerState state) => Path.Combine(state.Folder, "files");

    public static void Map(WebApplication app, ServerState state) {
        app.MapPost("/api/projects/{id}/files", async (HttpContext context, string id, string? kind, string? record, string? revision, string? name) => {
            var bytes = await Http.Body(context);
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                var project = ProjectEndpoints.Member(state, id, user);
                if (revision != project.Revision.ToString() || context.Request.Headers["X-Project-Revision"].ToString() != revision) throw new Refusal(409, "STALE_REVISION", "项目已被他人更新，请刷新后重新上传。");
                if (kind == null || !Collections.TryGetValue(kind, out var collection)) throw new Refusal(400, "BAD_KIND", "附件所属记录类型无效。");
                if (bytes.Length == 0) throw new Refusal(400, "EMPTY_FILE", "原件为空，未保存。");
                if (bytes.Length > 200L * 1024 * 1024) throw new Refusal(413, "FILE_TOO_LARGE", "附件超过 200 MB 上限。");
                var fileName = Path.GetFileName(name ?? "").Trim();
                if (fileName == "") throw new Refusal(400, "BAD_NAME", "原件名称无效。");
                if (project.RolesOf(user.Id).All(r => r.StartsWith("client_"))) throw new Refusal(403, "ROLE_REQUIRED", "当前账号在本项目只读。");
                var target = Records.Find(project, collection, record ?? "");
                var file = new JsonObject { ["id"] = Secrets.NewId(), ["name"] = fileName, ["size"] = bytes.LongLength, ["hash"] = Secrets.Sha256(bytes), ["kind"] = kind, ["record"] = target["id"]!.DeepClone(), ["uploadedBy"] = user.Id, ["uploaderName"] = user.Name, ["at"] = Records.Now() };
                Directory.CreateDirectory(Store(state));
                File.WriteAllBytes(Path.Combine(Store(state), Http.Text(file, "id")), bytes);
                var holder = kind == "template" ? (JsonObject)(target["draft"] ??= new JsonObject()) : target;
                if (holder["files"] is not JsonArray links) holder["files"] = links = new JsonArray();
                links.Add(Http.Text(file, "id"));
                Records.Log(target, user, "file.upload", fileName);
                project.Files.Add(file);
                project.Revision++;
                state.Save();
                return new JsonObject { ["ok"] = true, ["id"] = file["id"]!.DeepClone(), ["revision"] = project.Revision };
            }
        });
        app.MapGet("/api/projects/{id}/files/{file}", (HttpContext context, string id, string file) => {
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                var project = ProjectEndpoints.Member(state, id, user);
                var listed = project.Files.OfType<JsonObject>().FirstOrDefault(f => Http.Text(f, "id") == file) ?? throw new Refusal(404, "FILE_NOT_FOUND", "原件不存在。");
                var bytes = File.ReadAllBytes(Path.Combine(Store(state), Http.Text(listed, "id")));
                context.Response.Headers["X-Content-SHA256"] = Secrets.Sha256(bytes);
                return Results.File(bytes, "application/octet-stream", context.Request.Query.ContainsKey("inline") ? null : Http.Text(listed, "name"));
            }
        });
    }
}
