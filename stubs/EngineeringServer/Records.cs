// Stand-in for the engineering collaboration host server, for local runs and tests.
// Shared record rules for the command actions: every record has an id, its creator, creation time,
// linked file ids and a history; roles come from the project membership.
using System.Text.Json.Nodes;

static class Records {
    public static string Now() => DateTimeOffset.UtcNow.ToString("o");

    /// <summary>A new record of the user, with the given fields (copied).</summary>
    public static JsonObject New(Project project, User user, JsonObject fields) {
        var record = (JsonObject)fields.DeepClone();
        record["id"] = Secrets.NewId();
        record["creator"] = user.Id;
        record["creatorName"] = user.Name;
        record["created"] = Now();
        record["files"] ??= new JsonArray();
        record["history"] = new JsonArray();
        return record;
    }

    /// <summary>Adds {at, by, name, action, note} to the record's history.</summary>
    public static void Log(JsonObject record, User user, string action, string note = "") {
        if (record["history"] is not JsonArray history) record["history"] = history = new JsonArray();
        history.Add(new JsonObject { ["at"] = Now(), ["by"] = user.Id, ["name"] = user.Name, ["action"] = action, ["note"] = note });
    }

    public static JsonArray List(Project project, string collection) =>
        collection == "finance" ? (JsonArray)project.Data["finance"]!["entries"]! : project.Data[collection] as JsonArray ?? (JsonArray)(project.Data[collection] = new JsonArray());

    /// <summary>The record with this id, or 404.</summary>
    public static JsonObject Find(Project project, string collection, string id) =>
        List(project, collection).OfType<JsonObject>().FirstOrDefault(r => Http.Text(r, "id") == id && id != "")
        ?? throw new Refusal(404, "RECORD_NOT_FOUND", "记录不存在或已删除，请刷新。");

    /// <summary>403 unless the user holds one of the roles in this project.</summary>
    public static void Need(Project project, User user, params string[] roles) {
        if (!project.RolesOf(user.Id).Intersect(roles).Any()) throw new Refusal(403, "ROLE_REQUIRED", "当前账号在本项目没有此操作的权限。");
    }

    /// <summary>400 when the payload's text field is empty.</summary>
    public static string Required(JsonObject payload, string key, string message) {
        var text = Http.Text(payload, key).Trim();
        if (text == "") throw new Refusal(400, "FIELD_REQUIRED", message);
        return text;
    }

    /// <summary>The answer to a create or change: the record's id and the record.</summary>
    public static JsonObject Saved(JsonObject record) => new() { ["id"] = record["id"]!.DeepClone(), ["record"] = record.DeepClone() };

    /// <summary>The structured fields: at most 30, names of 1 to 80 characters, values up to 20000.</summary>
    public static JsonObject Fields(JsonObject payload) {
        var fields = new JsonObject();
        foreach (var field in payload["fields"] as JsonObject ?? new JsonObject()) {
            var key = field.Key.Trim(); var value = field.Value?.ToString() ?? "";
            if (key == "" || key.Length > 80 || value.Length > 20000 || fields.ContainsKey(key)) throw new Refusal(400, "BAD_FIELDS", "字段名称为空、重复、过长或内容超过 20000 字。");
            fields[key] = value;
        }
        if (fields.Count > 30) throw new Refusal(400, "BAD_FIELDS", "最多 30 个字段。");
        return fields;
    }

    public static bool Owns(JsonObject record, User user) => Http.Text(record, "creator") == user.Id || Http.Text(record, "owner") == user.Id;
}
