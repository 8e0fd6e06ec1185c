// Stand-in for the engineering collaboration host server, for local runs and tests.
// Supplementary records: personnel safety files (people, role safety) and internal acceptance
// applications (acceptances). An acceptance links 1 to 100 closed tasks, is edited and submitted by
// its applicant (manager or executor) while draft or returned, and is reviewed by a manager or
// reviewer who is not the applicant: pass → approved, return → returned.
using System.Text.Json.Nodes;

static class RecordCommands {
    static readonly string[] Disciplines = { "土建", "矿建", "机电", "通用" };

    [CommandAction("person.create")]
    static JsonNode? CreatePerson(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "safety");
        var person = Records.New(project, user, new JsonObject {
            ["name"] = Records.Required(payload, "name", "请填写人员姓名。"), ["discipline"] = Discipline(payload),
            ["fields"] = Records.Fields(payload), ["note"] = Http.Text(payload, "note").Trim(), ["status"] = "approved" });
        Records.Log(person, user, "person.create");
        Records.List(project, "people").Add(person);
        return Records.Saved(person);
    }

    [CommandAction("person.save")]
    static JsonNode? SavePerson(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "safety");
        var person = Records.Find(project, "people", Http.Text(payload, "id"));
        person["fields"] = Records.Fields(payload);
        Records.Log(person, user, "person.save");
        return Records.Saved(person);
    }

    [CommandAction("acceptance.create")]
    static JsonNode? CreateAcceptance(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "manager", "executor");
        var name = Records.Required(payload, "name", "请填写验收申请名称。");
        var tasks = (payload["tasks"] as JsonArray ?? new JsonArray()).Select(t => t is JsonValue v && v.TryGetValue(out string? id) ? id : "").Distinct().ToArray();
        if (tasks.Length == 0 || tasks.Length > 100) throw new Refusal(400, "TASKS_REQUIRED", "请关联1至100条已闭环事项。");
        foreach (var id in tasks)
            if (Http.Text(Records.Find(project, "tasks", id), "status") != "closed") throw new Refusal(409, "TASK_NOT_CLOSED", "只能关联已闭环事项。");
        var acceptance = Records.New(project, user, new JsonObject {
            ["name"] = name, ["discipline"] = Http.Text(payload, "discipline") == "" ? "" : Discipline(payload), ["level"] = Http.Text(payload, "level").Trim(),
            ["description"] = Http.Text(payload, "description").Trim(), ["tasks"] = new JsonArray(tasks.Select(t => (JsonNode)t).ToArray()),
            ["owner"] = user.Id, ["status"] = "draft" });
        Records.Log(acceptance, user, "acceptance.create");
        Records.List(project, "acceptances").Add(acceptance);
        return Records.Saved(acceptance);
    }

    [CommandAction("acceptance.save")]
    static JsonNode? SaveAcceptance(ServerState state, Project project, User user, JsonObject payload) {
        var acceptance = Editable(project, user, payload);
        acceptance["description"] = Records.Required(payload, "description", "请填写验收范围和补充说明。");
        Records.Log(acceptance, user, "acceptance.save");
        return Records.Saved(acceptance);
    }

    [CommandAction("acceptance.submit")]
    static JsonNode? SubmitAcceptance(ServerState state, Project project, User user, JsonObject payload) {
        var acceptance = Editable(project, user, payload);
        acceptance["status"] = "review";
        Records.Log(acceptance, user, "acceptance.submit");
        return Records.Saved(acceptance);
    }

    [CommandAction("acceptance.review")]
    static JsonNode? ReviewAcceptance(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "manager", "reviewer");
        var acceptance = Records.Find(project, "acceptances", Http.Text(payload, "id"));
        if (Http.Text(acceptance, "status") != "review") throw new Refusal(409, "NOT_IN_REVIEW", "该申请不在待复核状态，请刷新。");
        if (Records.Owns(acceptance, user)) throw new Refusal(403, "APPLICANT_REVIEW", "申请人不能复核本人的验收申请。");
        var note = Records.Required(payload, "note", "请填写复核意见。");
        if (payload["pass"] is not JsonValue value || !value.TryGetValue(out bool pass)) throw new Refusal(400, "BAD_REQUEST", "复核结果无效。");
        acceptance["status"] = pass ? "approved" : "returned";
        acceptance["review"] = pass ? "pass" : "return";
        acceptance["reviewNote"] = note;
        acceptance["reviewer"] = user.Id;
        Records.Log(acceptance, user, pass ? "acceptance.pass" : "acceptance.return", note);
        return Records.Saved(acceptance);
    }

    /// <summary>The applicant's own acceptance while it is a draft or returned.</summary>
    static JsonObject Editable(Project project, User user, JsonObject payload) {
        Records.Need(project, user, "manager", "executor");
        var acceptance = Records.Find(project, "acceptances", Http.Text(payload, "id"));
        if (!Records.Owns(acceptance, user)) throw new Refusal(403, "NOT_APPLICANT", "只有申请人可以修改或提交本申请。");
        if (Http.Text(acceptance, "status") is not ("draft" or "returned")) throw new Refusal(409, "NOT_EDITABLE", "该申请已提交复核或已办结，不能直接修改。");
        return acceptance;
    }

    static string Discipline(JsonObject payload) {
        var discipline = Http.Text(payload, "discipline");
        if (!Disciplines.Contains(discipline)) throw new Refusal(400, "BAD_DISCIPLINE", "专业无效。");
        return discipline;
    }
}
