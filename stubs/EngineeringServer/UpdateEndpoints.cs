// Stand-in for the engineering collaboration host server, for local runs and tests.
// The update downloads: GET /downloads/manifest.json describes the newest employee package found in
// the "downloads" folder beside the state file (EngineeringEmployee-windows-X.Y.Z.zip), with the
// byte count and SHA-256 computed from the file; GET /downloads/{file} serves it.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class UpdateEndpoints {
    public static void Map(WebApplication app, ServerState state) {
        string folder = Path.Combine(state.Folder, "downloads");
        app.MapGet("/downloads/manifest.json", () => {
            var newest = Packages(folder).OrderByDescending(p => p.Version).FirstOrDefault();
            var files = new JsonArray();
            if (newest.Path != null) {
                var bytes = File.ReadAllBytes(newest.Path);
                files.Add(new JsonObject { ["kind"] = "employee", ["platform"] = "windows", ["version"] = newest.Version.ToString(3), ["file"] = Path.GetFileName(newest.Path), ["sha256"] = Secrets.Sha256(bytes), ["bytes"] = bytes.LongLength });
            }
            return new JsonObject { ["files"] = files };
        });
        app.MapGet("/downloads/{file}", (string file) => {
            var path = Packages(folder).Select(p => p.Path).FirstOrDefault(p => Path.GetFileName(p) == file) ?? throw new Refusal(404, "PACKAGE_NOT_FOUND", "更新包不存在。");
            return Results.File(File.ReadAllBytes(path), "application/zip", file);
        });
    }

    static IEnumerable<(string Path, Version Version)> Packages(string folder) {
        if (!Directory.Exists(folder)) yield break;
        foreach (var path in Directory.GetFiles(folder, "EngineeringEmployee-windows-*.zip")) {
            var match = Regex.Match(Path.GetFileName(path), @"^EngineeringEmployee-windows-(\d{1,4}\.\d{1,4}\.\d{1,4})\.zip$");
            if (match.Success) yield return (path, Version.Parse(match.Groups[1].Value));
        }
    }
}
