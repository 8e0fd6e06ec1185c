// Stand-in for the engineering collaboration host server, for local runs and tests.
// The professional library (and the field media kept in it): library.create {name, discipline, domain,
// group, category, fields}, library.save {id, fields}, library.classify {id, domain, group, category};
// the place must be in the project's catalogue. Creating needs manager, executor or template_admin;
// changing a record needs manager, or executor/template_admin on a record of one's own.
using System.Text.Json.Nodes;

static class LibraryCommands {
    static void Place(Project project, JsonObject payload, JsonObject record) {
        string domain = Http.Text(payload, "domain"), group = Http.Text(payload, "group"), category = Http.Text(payload, "category");
        if (project.Catalogs["libraryTree"]?[domain]?[group] is not JsonArray categories || !categories.Any(c => c?.ToString() == category)) throw new Refusal(400, "BAD_CATEGORY", "所选分类不在主机现有分类中。");
        (record["domain"], record["group"], record["category"]) = (domain, group, category);
    }

    static JsonObject Writable(Project project, User user, JsonObject payload) {
        var record = Records.Find(project, "library", Http.Text(payload, "id"));
        if (!project.RolesOf(user.Id).Contains("manager")) {
            Records.Need(project, user, "executor", "template_admin");
            if (!Records.Owns(record, user)) throw new Refusal(403, "NOT_RESPONSIBLE", "只能修改本人登记的资料。");
        }
        return record;
    }

    [CommandAction("library.create")]
    static JsonNode? Create(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "manager", "executor", "template_admin");
        var record = Records.New(project, user, new JsonObject { ["name"] = Records.Required(payload, "name", "请填写资料名称。"), ["discipline"] = Http.Text(payload, "discipline"), ["fields"] = Records.Fields(payload) });
        Place(project, payload, record);
        Records.Log(record, user, "library.create");
        Records.List(project, "library").Add(record);
        return Records.Saved(record);
    }

    [CommandAction("library.save")]
    static JsonNode? Save(ServerState state, Project project, User user, JsonObject payload) {
        var record = Writable(project, user, payload);
        record["fields"] = Records.Fields(payload);
        Records.Log(record, user, "library.save");
        return Records.Saved(record);
    }

    [CommandAction("library.classify")]
    static JsonNode? Classify(ServerState state, Project project, User user, JsonObject payload) {
        var record = Writable(project, user, payload);
        Place(project, payload, record);
        Records.Log(record, user, "library.classify", Http.Text(record, "domain") + " / " + Http.Text(record, "group") + " / " + Http.Text(record, "category"));
        return Records.Saved(record);
    }
}
