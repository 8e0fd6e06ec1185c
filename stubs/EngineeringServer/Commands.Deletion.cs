// Stand-in for the engineering collaboration host server, for local runs and tests.
// Record deletion and restore. record.delete {kind, id, confirm, note} takes the record out of its
// collection (its originals stay in the project's files) and keeps it in the project's deleted list
// with who deleted it, when and why; the typed confirmation must be the record's name. A manager may
// delete any record, another non-client member only their own. record.restore {kind, deletionId, note}
// puts it back under the same rule. The core refuses either when the revision moved.
using System.Text.Json.Nodes;

static class DeletionCommands {
    /// <summary>The deletable kinds and the collections their records live in.</summary>
    public static readonly Dictionary<string, string> Collections = new() {
        ["task"] = "tasks", ["diary"] = "diaries", ["template"] = "templates", ["document"] = "documents",
        ["acceptance"] = "acceptances", ["library"] = "library", ["person"] = "people", ["material"] = "materials" };

    [CommandAction("record.delete")]
    static JsonNode? Delete(ServerState state, Project project, User user, JsonObject payload) {
        var kind = Kind(payload);
        var record = Records.Find(project, Collections[kind], Http.Text(payload, "id"));
        if (!May(project, user, record)) throw new Refusal(403, "DELETE_REFUSED", "当前账号不能删除这条记录。");
        var name = Name(kind, record);
        if (Http.Text(payload, "confirm") != name) throw new Refusal(400, "CONFIRM_MISMATCH", "确认名称与记录名称不符，未删除。");
        var reason = Records.Required(payload, "note", "请填写删除原因。");
        Records.Log(record, user, "record.delete", reason);
        Records.List(project, Collections[kind]).Remove(record);
        var deletionId = Secrets.NewId();
        project.Deleted.Add(new JsonObject { ["deletionId"] = deletionId, ["kind"] = kind, ["record"] = record, ["name"] = name,
            ["deletedAt"] = Records.Now(), ["actor"] = user.Id, ["actorName"] = user.Name, ["reason"] = reason });
        return new JsonObject { ["id"] = Http.Text(record, "id"), ["deletionId"] = deletionId };
    }

    [CommandAction("record.restore")]
    static JsonNode? Restore(ServerState state, Project project, User user, JsonObject payload) {
        var kind = Kind(payload);
        var deleted = project.Deleted.OfType<JsonObject>().FirstOrDefault(d => Http.Text(d, "deletionId") == Http.Text(payload, "deletionId") && Http.Text(d, "kind") == kind)
            ?? throw new Refusal(404, "DELETION_NOT_FOUND", "已删除记录不存在或已恢复，请刷新列表。");
        var record = (JsonObject)deleted["record"]!;
        if (!May(project, user, record)) throw new Refusal(403, "RESTORE_REFUSED", "当前账号不能恢复这条记录。");
        var list = Records.List(project, Collections[kind]);
        if (list.OfType<JsonObject>().Any(r => Http.Text(r, "id") == Http.Text(record, "id"))) throw new Refusal(409, "RECORD_EXISTS", "同一记录已在列表中。");
        var note = Records.Required(payload, "note", "请填写恢复原因。");
        project.Deleted.Remove(deleted);
        deleted.Remove("record");
        Records.Log(record, user, "record.restore", note);
        list.Add(record);
        return Records.Saved(record);
    }

    /// <summary>Any record for a manager; one's own for another member who is not a client.</summary>
    public static bool May(Project project, User user, JsonObject record) {
        var roles = project.RolesOf(user.Id);
        return roles.Contains("manager") || roles.Any(r => !r.StartsWith("client_")) && Records.Owns(record, user);
    }

    /// <summary>The name the user types to confirm: the name, else the title, a diary's label, the id.</summary>
    static string Name(string kind, JsonObject record) {
        var name = Http.Text(record, "name");
        if (name == "") name = Http.Text(record, "title");
        if (name == "" && kind == "diary") name = Http.Text(record, "discipline") + "施工日志 " + Http.Text(record, "date");
        return name == "" ? Http.Text(record, "id") : name;
    }

    static string Kind(JsonObject payload) {
        var kind = Http.Text(payload, "kind");
        if (!Collections.ContainsKey(kind)) throw new Refusal(400, "BAD_KIND", "记录类型无效。");
        return kind;
    }
}
