// Stand-in for the engineering collaboration host server, for local runs and tests.
// Templates and the task documents made from them. A template (template_admin) keeps a draft
// {fields, files}; publishing fixes the draft as version n and makes it active, disabling ends its use
// for new copies. document.create copies the latest published version of an active template for an
// open task its owner handles (executor or manager); document.save/submit while draft or returned
// (its handler or a manager), submit fixing a version; document.review {id, pass, note} by a manager
// or reviewer who is neither the task owner nor the author of that version (pass archives, otherwise
// returned); document.revise reopens an archived document for its handler.
using System.Text.Json.Nodes;

static class DocumentCommands {
    static JsonObject Template(Project project, User user, JsonObject payload) {
        Records.Need(project, user, "template_admin");
        return Records.Find(project, "templates", Http.Text(payload, "id"));
    }

    static JsonObject? Latest(JsonObject record) => (record["versions"] as JsonArray)?.LastOrDefault() as JsonObject;

    /// <summary>The open task of the document (or payload), refused when it is gone or closed.</summary>
    static JsonObject OpenTask(Project project, string id) {
        var task = Records.Find(project, "tasks", id);
        if (Http.Text(task, "status") == "closed") throw new Refusal(409, "TASK_CLOSED", "关联事项已闭环，不能再办理资料。");
        return task;
    }

    static bool Handles(Project project, User user, JsonObject task) =>
        Http.Text(task, "owner") == user.Id && project.RolesOf(user.Id).Intersect(new[] { "executor", "manager" }).Any();

    /// <summary>A document its handler or a manager may still change: draft or returned.</summary>
    static JsonObject Editable(Project project, User user, JsonObject payload) {
        var document = Records.Find(project, "documents", Http.Text(payload, "id"));
        if (!Handles(project, user, OpenTask(project, Http.Text(document, "task"))) && !project.RolesOf(user.Id).Contains("manager")) throw new Refusal(403, "NOT_HANDLER", "只有关联事项负责人或项目经理可以办理此资料。");
        if (Http.Text(document, "status") is not ("draft" or "returned")) throw new Refusal(409, "BAD_STATE", "资料已提交或归档，不能直接修改。");
        return document;
    }

    static JsonObject Version(JsonObject record, User user, JsonObject content, string note) => new() {
        ["n"] = ((record["versions"] as JsonArray)?.Count ?? 0) + 1, ["at"] = Records.Now(), ["by"] = user.Id, ["name"] = user.Name, ["note"] = note,
        ["fields"] = content["fields"]?.DeepClone() ?? new JsonObject(), ["files"] = content["files"]?.DeepClone() ?? new JsonArray() };

    [CommandAction("template.create")]
    static JsonNode? CreateTemplate(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "template_admin");
        var record = Records.New(project, user, new JsonObject { ["name"] = Records.Required(payload, "name", "请填写模板名称。"), ["discipline"] = Http.Text(payload, "discipline"), ["purpose"] = Http.Text(payload, "purpose"),
            ["active"] = false, ["versions"] = new JsonArray(), ["draft"] = new JsonObject { ["fields"] = Records.Fields(payload), ["files"] = new JsonArray() } });
        Records.Log(record, user, "template.create");
        Records.List(project, "templates").Add(record);
        return Records.Saved(record);
    }

    [CommandAction("template.save")]
    static JsonNode? SaveTemplate(ServerState state, Project project, User user, JsonObject payload) {
        var record = Template(project, user, payload);
        ((JsonObject)(record["draft"] ??= new JsonObject()))["fields"] = Records.Fields(payload);
        Records.Log(record, user, "template.save");
        return Records.Saved(record);
    }

    [CommandAction("template.publish")]
    static JsonNode? Publish(ServerState state, Project project, User user, JsonObject payload) {
        var record = Template(project, user, payload);
        var version = Version(record, user, record["draft"] as JsonObject ?? new JsonObject(), Http.Text(payload, "note"));
        if (((JsonObject)version["fields"]!).Count == 0) throw new Refusal(400, "EMPTY_TEMPLATE", "模板草稿没有结构化字段，未发布。");
        ((JsonArray)(record["versions"] ??= new JsonArray())).Add(version);
        record["active"] = true;
        Records.Log(record, user, "template.publish", "V" + version["n"] + " " + Http.Text(payload, "note"));
        return new JsonObject { ["id"] = record["id"]!.DeepClone(), ["version"] = version["n"]!.DeepClone() };
    }

    [CommandAction("template.disable")]
    static JsonNode? Disable(ServerState state, Project project, User user, JsonObject payload) {
        var record = Template(project, user, payload);
        var note = Records.Required(payload, "note", "请填写停用原因。");
        if (!Http.Flag(record, "active")) throw new Refusal(409, "BAD_STATE", "模板未发布或已停用。");
        record["active"] = false;
        Records.Log(record, user, "template.disable", note);
        return Records.Saved(record);
    }

    [CommandAction("document.create")]
    static JsonNode? Create(ServerState state, Project project, User user, JsonObject payload) {
        var task = OpenTask(project, Http.Text(payload, "task"));
        if (!Handles(project, user, task)) throw new Refusal(403, "NOT_HANDLER", "只有关联事项负责人可以调用模板。");
        var template = Records.Find(project, "templates", Http.Text(payload, "template"));
        var source = Latest(template);
        if (!Http.Flag(template, "active") || source == null) throw new Refusal(409, "TEMPLATE_NOT_PUBLISHED", "模板未发布或已停用。");
        if (!Http.Flag(payload, "another") && Records.List(project, "documents").Any(d => Http.Text(d!.AsObject(), "task") == Http.Text(task, "id"))) throw new Refusal(409, "DOCUMENT_EXISTS", "该事项已有资料；另建副本须明确确认。");
        var record = Records.New(project, user, new JsonObject { ["name"] = Records.Required(payload, "name", "请填写资料名称。"), ["task"] = task["id"]!.DeepClone(), ["source"] = template["id"]!.DeepClone(),
            ["sourceVersion"] = source["n"]!.DeepClone(), ["discipline"] = template["discipline"]?.DeepClone(), ["status"] = "draft", ["fields"] = source["fields"]?.DeepClone(), ["versions"] = new JsonArray() });
        // The originals of the template version are copied, so the copy keeps its own files.
        foreach (var id in (source["files"] as JsonArray ?? new JsonArray()).Select(f => f?.ToString())) {
            var file = (JsonObject?)project.Files.OfType<JsonObject>().FirstOrDefault(f => Http.Text(f, "id") == id)?.DeepClone();
            if (file == null) continue;
            (file["id"], file["kind"], file["record"], file["uploadedBy"], file["uploaderName"], file["at"]) = (Secrets.NewId(), "document", record["id"]!.DeepClone(), user.Id, user.Name, Records.Now());
            File.Copy(Path.Combine(FileEndpoints.Store(state), id!), Path.Combine(FileEndpoints.Store(state), Http.Text(file, "id")));
            project.Files.Add(file);
            ((JsonArray)record["files"]!).Add(Http.Text(file, "id"));
        }
        Records.Log(record, user, "document.create", Http.Text(template, "name") + " V" + source["n"]);
        Records.List(project, "documents").Add(record);
        return Records.Saved(record);
    }

    [CommandAction("document.save")]
    static JsonNode? Save(ServerState state, Project project, User user, JsonObject payload) {
        var document = Editable(project, user, payload);
        document["fields"] = Records.Fields(payload);
        Records.Log(document, user, "document.save");
        return Records.Saved(document);
    }

    [CommandAction("document.submit")]
    static JsonNode? Submit(ServerState state, Project project, User user, JsonObject payload) {
        var document = Editable(project, user, payload);
        var version = Version(document, user, document, "");
        ((JsonArray)(document["versions"] ??= new JsonArray())).Add(version);
        document["status"] = "review";
        Records.Log(document, user, "document.submit", "V" + version["n"]);
        return new JsonObject { ["id"] = document["id"]!.DeepClone(), ["version"] = version["n"]!.DeepClone() };
    }

    [CommandAction("document.review")]
    static JsonNode? Review(ServerState state, Project project, User user, JsonObject payload) {
        var document = Records.Find(project, "documents", Http.Text(payload, "id"));
        Records.Need(project, user, "manager", "reviewer");
        var task = OpenTask(project, Http.Text(document, "task"));
        if (Http.Text(document, "status") != "review") throw new Refusal(409, "BAD_STATE", "资料不在待审核状态。");
        if (Http.Text(task, "owner") == user.Id || Http.Text(Latest(document)!, "by") == user.Id) throw new Refusal(403, "REVIEWER_CONFLICT", "审核人不得是关联事项负责人或此固定版本提交人。");
        var note = Records.Required(payload, "note", "请填写审核意见。");
        bool pass = Http.Flag(payload, "pass");
        document["status"] = pass ? "archived" : "returned";
        Latest(document)!["review"] = new JsonObject { ["pass"] = pass, ["by"] = user.Id, ["name"] = user.Name, ["at"] = Records.Now(), ["note"] = note };
        Records.Log(document, user, pass ? "document.pass" : "document.return", note);
        return Records.Saved(document);
    }

    [CommandAction("document.revise")]
    static JsonNode? Revise(ServerState state, Project project, User user, JsonObject payload) {
        var document = Records.Find(project, "documents", Http.Text(payload, "id"));
        if (!Handles(project, user, OpenTask(project, Http.Text(document, "task")))) throw new Refusal(403, "NOT_HANDLER", "只有关联事项负责人可以发起修订。");
        if (Http.Text(document, "status") != "archived") throw new Refusal(409, "BAD_STATE", "只有已归档资料可以发起修订。");
        var note = Records.Required(payload, "note", "请填写修订原因。");
        document["status"] = "draft";
        Records.Log(document, user, "document.revise", note);
        return Records.Saved(document);
    }
}
