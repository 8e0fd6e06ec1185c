// Stand-in for the engineering collaboration host server, for local runs and tests.
// GET /api/projects/{id}/export?kind&format[&record][&version][&offline=1]: the stored records of the
// collection the kind names (project: every collection), or one record, or that record's fixed version n.
// Formats: zip (records.json and the linked originals), csv (one row a record: its plain values and
// fields), json (records.json with the originals in base64), docx (a plain Word body of the same values),
// print (one self-contained HTML page). Answers carry X-Content-SHA256; client-only accounts are refused.
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class ExportEndpoints {
    public static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Map(WebApplication app, ServerState state) {
        app.MapGet("/api/projects/{id}/export", (HttpContext context, string id, string? kind, string? format, string? record, string? version) => {
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                var project = ProjectEndpoints.Member(state, id, user);
                if (project.RolesOf(user.Id).All(r => r.StartsWith("client_"))) throw new Refusal(403, "ROLE_REQUIRED", "当前账号不能导出资料。");
                var collections = kind == "project" ? project.Data.Where(p => p.Value is JsonArray).Select(p => p.Key).ToArray()
                    : new[] { kind == "material" ? "materials" : FileEndpoints.Collections.GetValueOrDefault(kind ?? "") ?? throw new Refusal(400, "BAD_KIND", "导出类型无效。") };
                var records = collections.SelectMany(c => Records.List(project, c).OfType<JsonObject>()).Where(r => string.IsNullOrEmpty(record) || Http.Text(r, "id") == record).Select(r => (JsonObject)r.DeepClone()).ToList();
                if (!string.IsNullOrEmpty(record) && records.Count == 0) throw new Refusal(404, "RECORD_NOT_FOUND", "记录不存在或已删除，请刷新。");
                if (!string.IsNullOrEmpty(version)) {
                    var fixedVersion = (records.Count == 1 ? records[0]["versions"] as JsonArray : null)?.OfType<JsonObject>().FirstOrDefault(v => v["n"]?.ToString() == version) ?? throw new Refusal(404, "VERSION_NOT_FOUND", "该固定版本不存在。");
                    (records[0]["version"], records[0]["fields"], records[0]["files"]) = (fixedVersion["n"]!.DeepClone(), fixedVersion["fields"]?.DeepClone(), fixedVersion["files"]?.DeepClone());
                }
                var title = project.Name + " · " + kind + (records.Count == 1 && !string.IsNullOrEmpty(record) ? " · " + Title(records[0]) : "");
                var (bytes, type) = format switch {
                    "zip" => (Zip(state, project, records, title), "application/zip"),
                    "json" => (Encoding.UTF8.GetBytes(Manifest(state, project, records, title, true).ToJsonString(Indented)), "application/json"),
                    "csv" => (Csv(records), "text/csv"),
                    "docx" => (Docx(records, title), "application/vnd.openxmlformats-officedocument.wordprocessingml.document"),
                    "print" => (Encoding.UTF8.GetBytes(Print(records, title)), "text/html"),
                    _ => throw new Refusal(400, "BAD_FORMAT", "导出格式无效。") };
                context.Response.Headers["X-Content-SHA256"] = Secrets.Sha256(bytes);
                return Results.File(bytes, type, kind + "." + (format == "print" ? "html" : format));
            }
        });
    }

    static string Title(JsonObject record) => new[] { "name", "title", "number", "date" }.Select(k => Http.Text(record, k)).FirstOrDefault(t => t != "") ?? Http.Text(record, "id");

    /// <summary>The record's plain top-level values, then its structured fields.</summary>
    static IEnumerable<KeyValuePair<string, string>> Values(JsonObject record) =>
        record.Where(p => p.Value is JsonValue).Select(p => new KeyValuePair<string, string>(p.Key, p.Value!.ToString()))
            .Concat((record["fields"] as JsonObject ?? new JsonObject()).Select(p => new KeyValuePair<string, string>(p.Key, p.Value?.ToString() ?? "")));

    /// <summary>The listed originals linked to the records: current, a template's draft, every version.</summary>
    static List<JsonObject> Originals(Project project, List<JsonObject> records) {
        var ids = records.SelectMany(r => new[] { r["files"], r["draft"]?["files"] }.Concat((r["versions"] as JsonArray ?? new JsonArray()).Select(v => v?["files"])))
            .OfType<JsonArray>().SelectMany(a => a).Select(f => f?.ToString()).ToHashSet();
        return project.Files.OfType<JsonObject>().Where(f => ids.Contains(Http.Text(f, "id"))).ToList();
    }

    static JsonObject Manifest(ServerState state, Project project, List<JsonObject> records, string title, bool content) => new() {
        ["title"] = title, ["project"] = project.Id, ["exported"] = Records.Now(), ["records"] = new JsonArray(records.Select(r => (JsonNode)r.DeepClone()).ToArray()),
        ["files"] = new JsonArray(Originals(project, records).Select(f => {
            var file = (JsonObject)f.DeepClone();
            file["path"] = "files/" + Http.Text(f, "id") + "-" + Http.Text(f, "name");
            if (content) file["content"] = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(FileEndpoints.Store(state), Http.Text(f, "id"))));
            return (JsonNode)file; }).ToArray()) };

    static byte[] Zip(ServerState state, Project project, List<JsonObject> records, string title) {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true)) {
            var manifest = Manifest(state, project, records, title, false);
            using (var writer = new StreamWriter(zip.CreateEntry("records.json").Open())) writer.Write(manifest.ToJsonString(Indented));
            foreach (var file in ((JsonArray)manifest["files"]!).OfType<JsonObject>())
                zip.CreateEntryFromFile(Path.Combine(FileEndpoints.Store(state), Http.Text(file, "id")), Http.Text(file, "path"));
        }
        return buffer.ToArray();
    }

    static byte[] Csv(List<JsonObject> records) {
        var columns = records.SelectMany(r => Values(r).Select(v => v.Key)).Distinct().ToList();
        string Cell(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
        var text = new StringBuilder(string.Join(",", columns.Select(Cell)) + "\r\n");
        foreach (var row in records.Select(r => Values(r).GroupBy(v => v.Key).ToDictionary(g => g.Key, g => g.First().Value)))
            text.Append(string.Join(",", columns.Select(c => Cell(row.GetValueOrDefault(c, "")))) + "\r\n");
        return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text.ToString())).ToArray();
    }

    static byte[] Docx(List<JsonObject> records, string title) =>
        DiaryEndpoints.Docx(new[] { title }.Concat(records.SelectMany(r => new[] { "", Title(r) }.Concat(Values(r).Select(v => v.Key + "：" + v.Value)))).ToList());

    static string Print(List<JsonObject> records, string title) =>
        "<!DOCTYPE html>\n<html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title) + "</title><style>body{font-family:sans-serif}table{border-collapse:collapse;margin-bottom:24px}th,td{border:1px solid #999;padding:4px 8px;text-align:left;vertical-align:top}</style></head><body><h1>" + WebUtility.HtmlEncode(title) + "</h1>"
        + string.Concat(records.Select(r => "<h2>" + WebUtility.HtmlEncode(Title(r)) + "</h2><table>" + string.Concat(Values(r).Select(v => "<tr><th>" + WebUtility.HtmlEncode(v.Key) + "</th><td>" + WebUtility.HtmlEncode(v.Value) + "</td></tr>")) + "</table>"))
        + "</body></html>\n";
}
