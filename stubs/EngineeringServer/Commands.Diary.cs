// Stand-in for the engineering collaboration host server, for local runs and tests.
// Construction diaries: diary.create and diary.save store the fields as a new numbered version each
// time ("current" names the one shown), diary.restore makes an earlier version's fields current
// again (the linked files stay); file.remove unlinks an original from a record with a reason (the
// original and the history stay). Submission is the diary part of client.submit.
using System.Text.Json.Nodes;

static class Diaries {
    static readonly string[] Disciplines = { "土建", "机电", "矿建", "通用" };

    [CommandAction("diary.create")]
    static JsonNode? Create(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "manager", "executor");
        var date = Records.Required(payload, "date", "请填写日志日期。");
        if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", out _)) throw new Refusal(400, "BAD_DATE", "日志日期无效。");
        var discipline = Records.Required(payload, "discipline", "请选择日志专业。");
        if (!Disciplines.Contains(discipline)) throw new Refusal(400, "BAD_DISCIPLINE", "日志专业无效。");
        var diary = Records.New(project, user, new JsonObject { ["date"] = date, ["discipline"] = discipline, ["versions"] = new JsonArray() });
        if (Http.Text(payload, "scopeId") != "") diary["scopeId"] = Http.Text(payload, "scopeId");
        AddVersion(diary, user, Fields(payload));
        Records.Log(diary, user, "diary.create");
        Records.List(project, "diaries").Add(diary);
        return Records.Saved(diary);
    }

    [CommandAction("diary.save")]
    static JsonNode? Save(ServerState state, Project project, User user, JsonObject payload) {
        var diary = Editable(project, user, Http.Text(payload, "id"));
        AddVersion(diary, user, Fields(payload));
        Records.Log(diary, user, "diary.save", "V" + diary["current"]);
        return Records.Saved(diary);
    }

    [CommandAction("diary.restore")]
    static JsonNode? Restore(ServerState state, Project project, User user, JsonObject payload) {
        var diary = Editable(project, user, Http.Text(payload, "id"));
        var note = Records.Required(payload, "note", "请填写恢复原因。");
        var version = ((JsonArray)diary["versions"]!).OfType<JsonObject>().FirstOrDefault(v => v["n"]?.ToString() == payload["version"]?.ToString())
            ?? throw new Refusal(404, "VERSION_NOT_FOUND", "历史版本不存在。");
        diary["fields"] = version["fields"]!.DeepClone();
        diary["current"] = version["n"]!.DeepClone();
        Records.Log(diary, user, "diary.restore", "V" + version["n"] + "：" + note);
        return Records.Saved(diary);
    }

    [CommandAction("file.remove")]
    static JsonNode? RemoveFile(ServerState state, Project project, User user, JsonObject payload) {
        if (!FileEndpoints.Collections.TryGetValue(Http.Text(payload, "kind"), out var collection)) throw new Refusal(400, "BAD_KIND", "附件所属记录类型无效。");
        var record = Records.Find(project, collection, Http.Text(payload, "id"));
        var roles = project.RolesOf(user.Id);
        if (!roles.Contains("manager") && !(Records.Owns(record, user) && roles.Any(r => !r.StartsWith("client_")))) throw new Refusal(403, "ROLE_REQUIRED", "不能修改他人记录的附件。");
        var note = Records.Required(payload, "note", "请填写移除原因。");
        var holder = collection == "templates" ? record["draft"] as JsonObject ?? new JsonObject() : record;
        var link = (holder["files"] as JsonArray ?? new JsonArray()).FirstOrDefault(f => f?.ToString() == Http.Text(payload, "file"))
            ?? throw new Refusal(404, "FILE_NOT_LINKED", "该附件未关联本记录。");
        ((JsonArray)holder["files"]!).Remove(link);
        var name = project.Files.OfType<JsonObject>().Where(f => Http.Text(f, "id") == Http.Text(payload, "file")).Select(f => Http.Text(f, "name")).FirstOrDefault();
        Records.Log(record, user, "file.remove", name + "：" + note);
        return new JsonObject { ["id"] = record["id"]!.DeepClone() };
    }

    /// <summary>
    /// The diary part of client.submit (type "diary"): a manager or reviewer freezes the current
    /// content; the answer is the submission's snapshot {title, date, discipline, version, fields,
    /// files}, and the diary's history notes the submission.
    /// </summary>
    public static JsonObject Submission(Project project, User user, string source, string note) {
        Records.Need(project, user, "manager", "reviewer");
        var diary = Records.Find(project, "diaries", source);
        Records.Log(diary, user, "client.submit", note);
        return new JsonObject { ["title"] = Title(diary), ["date"] = Http.Text(diary, "date"), ["discipline"] = Http.Text(diary, "discipline"),
            ["version"] = diary["current"]?.DeepClone(), ["fields"] = diary["fields"]?.DeepClone(), ["files"] = diary["files"]?.DeepClone() };
    }

    public static string Title(JsonObject diary) => Http.Text(diary, "discipline") + "施工日志 · " + Http.Text(diary, "date");

    /// <summary>A manager, or an executor on a diary of their own.</summary>
    static JsonObject Editable(Project project, User user, string id) {
        var diary = Records.Find(project, "diaries", id);
        var roles = project.RolesOf(user.Id);
        if (!roles.Contains("manager") && !(roles.Contains("executor") && Records.Owns(diary, user))) throw new Refusal(403, "ROLE_REQUIRED", "不能修改他人记录。");
        return diary;
    }

    /// <summary>1 to 30 named text fields.</summary>
    static JsonObject Fields(JsonObject payload) {
        if (payload["fields"] is not JsonObject fields || fields.Count == 0 || fields.Count > 30) throw new Refusal(400, "FIELDS_REQUIRED", "请填写日志，最多30个字段。");
        if (fields.Any(f => f.Key.Trim() == "" || f.Value is not JsonValue value || !value.TryGetValue(out string? _))) throw new Refusal(400, "BAD_FIELDS", "日志字段须为有名称的文字。");
        return (JsonObject)fields.DeepClone();
    }

    static void AddVersion(JsonObject diary, User user, JsonObject fields) {
        var versions = (JsonArray)diary["versions"]!;
        diary["fields"] = fields;
        diary["current"] = versions.Count + 1;
        versions.Add(new JsonObject { ["n"] = versions.Count + 1, ["at"] = Records.Now(), ["by"] = user.Id, ["name"] = user.Name,
            ["fields"] = fields.DeepClone(), ["files"] = diary["files"]!.DeepClone() });
    }
}
