// Stand-in for the engineering collaboration host server, for local runs and tests.
// Task actions (page 我的工作), written from the client's calls. A task goes
// pending → working (task.start by its owner) → internal_review (task.submit) → task.review by a
// manager/reviewer who is not its owner: a return sends it back to working; a pass closes an internal
// task, otherwise makes it client_ready with clientStage "acceptance" (confirmation acceptance) or
// the stage task.inspection_route picks (review / acceptance). The client.* actions
// (Commands.Client.cs) take it through client_review to closed.
using System.Text.Json.Nodes;

static class TaskCommands {
    static readonly string[] Kinds = { "工作任务", "整改事项", "资料事项" };
    static readonly string[] Confirmations = { "review", "acceptance", "internal" };

    [CommandAction("task.create")]
    static JsonNode? Create(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "manager");
        return Add(state, project, user, payload, Holder(project, Records.Required(payload, "owner", "请选择负责人。"), "executor", "manager"), Http.Text(payload, "confirmation"));
    }

    /// <summary>A site report: a work task the reporter owns, to go through internal review.</summary>
    [CommandAction("task.report")]
    static JsonNode? Report(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "executor", "manager");
        return Add(state, project, user, payload, user.Id, "review");
    }

    static JsonNode? Add(ServerState state, Project project, User user, JsonObject payload, string owner, string confirmation) {
        var title = Records.Required(payload, "title", "请填写事项名称。");
        var kind = Http.Text(payload, "kind");
        if (!Kinds.Contains(kind)) throw new Refusal(400, "BAD_KIND", "事项类型无效。");
        if (!Confirmations.Contains(confirmation)) throw new Refusal(400, "BAD_ROUTE", "确认流程无效。");
        if (confirmation == "internal" && kind != "工作任务") throw new Refusal(400, "ROUTE_NOT_ALLOWED", "整改和资料事项不能采用内部闭环。");
        var task = Records.New(project, user, new JsonObject {
            ["title"] = title, ["description"] = Http.Text(payload, "description"), ["kind"] = kind, ["discipline"] = Http.Text(payload, "discipline"),
            ["due"] = Http.Text(payload, "due"), ["confirmation"] = confirmation, ["status"] = "pending", ["clientStage"] = "", ["comments"] = new JsonArray() });
        SetOwner(state, task, owner);
        Records.Log(task, user, "创建事项", title);
        Records.List(project, "tasks").Add(task);
        return Records.Saved(task);
    }

    [CommandAction("task.start")]
    static JsonNode? Start(ServerState state, Project project, User user, JsonObject payload) =>
        Move(project, user, payload, "pending", "working", "开始处理", "只有待处理的事项可以开始处理。");

    [CommandAction("task.submit")]
    static JsonNode? Submit(ServerState state, Project project, User user, JsonObject payload) =>
        Move(project, user, payload, "working", "internal_review", "提交内部复核", "只有处理中的事项可以提交内部复核。");

    [CommandAction("task.review")]
    static JsonNode? Review(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "manager", "reviewer");
        var task = Records.Find(project, "tasks", Http.Text(payload, "id"));
        if (Http.Text(task, "owner") == user.Id) throw new Refusal(403, "OWNER_CANNOT_REVIEW", "内部复检须由非当前负责人的授权人员办理。");
        if (Http.Text(task, "status") != "internal_review") throw new Refusal(409, "BAD_STATUS", "事项不在待内部复核状态。");
        var note = Records.Required(payload, "note", "请填写复检意见。");
        bool pass = Http.Flag(payload, "pass");
        if (!pass) task["status"] = "working";
        else if (Http.Text(task, "confirmation") == "internal") task["status"] = "closed";
        else {
            task["status"] = "client_ready";
            if (Http.Text(task, "clientStage") == "" && Http.Text(task, "confirmation") == "acceptance") task["clientStage"] = "acceptance";
        }
        Records.Log(task, user, pass ? "内部复检通过" : "内部复检退回", note);
        return Records.Saved(task);
    }

    [CommandAction("task.inspection_route")]
    static JsonNode? Route(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "manager", "reviewer");
        var task = Records.Find(project, "tasks", Http.Text(payload, "id"));
        if (Http.Text(task, "status") != "client_ready") throw new Refusal(409, "BAD_STATUS", "事项须先通过内部复检，且尚未提交甲方。");
        var note = Records.Required(payload, "note", "请填写原因。");
        bool review = Http.Flag(payload, "submitReview");
        task["clientStage"] = review ? "review" : "acceptance";
        Records.Log(task, user, review ? "甲方路径：先提交甲方复核" : "甲方路径：进入待甲方验收", note);
        return Records.Saved(task);
    }

    [CommandAction("task.transfer")]
    static JsonNode? Transfer(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "manager");
        var task = Records.Find(project, "tasks", Http.Text(payload, "id"));
        if (Http.Text(task, "status") == "closed") throw new Refusal(409, "BAD_STATUS", "已闭环的事项不能转接。");
        var owner = Holder(project, Records.Required(payload, "owner", "请选择新负责人。"), "executor", "manager");
        if (owner == Http.Text(task, "owner")) throw new Refusal(400, "SAME_OWNER", "新负责人与当前负责人相同。");
        var note = Records.Required(payload, "note", "请填写转接原因。");
        var previous = Http.Text(task, "ownerName");
        SetOwner(state, task, owner);
        Records.Log(task, user, "负责人转接", previous + " → " + Http.Text(task, "ownerName") + "：" + note);
        return Records.Saved(task);
    }

    /// <summary>A supplementary note on the task, kept in its comments.</summary>
    [CommandAction("receipt.note")]
    static JsonNode? Note(ServerState state, Project project, User user, JsonObject payload) {
        var task = Records.Find(project, "tasks", Http.Text(payload, "id"));
        if (!Records.Owns(task, user)) Records.Need(project, user, "manager", "reviewer");
        var text = Records.Required(payload, "note", "请填写记录内容。");
        ((JsonArray)(task["comments"] ??= new JsonArray())).Add(new JsonObject { ["at"] = Records.Now(), ["by"] = user.Id, ["name"] = user.Name, ["text"] = text });
        Records.Log(task, user, "补充记录");
        return Records.Saved(task);
    }

    /// <summary>The member's id when they hold one of the roles in the project; 400 otherwise.</summary>
    public static string Holder(Project project, string id, params string[] roles) {
        if (!project.RolesOf(id).Intersect(roles).Any()) throw new Refusal(400, "NOT_ELIGIBLE", "所选人员在本项目没有相应角色。");
        return id;
    }

    static void SetOwner(ServerState state, JsonObject task, string owner) {
        task["owner"] = owner;
        task["ownerName"] = state.Users.FirstOrDefault(u => u.Id == owner)?.Name ?? "";
    }

    /// <summary>Moves the task of the payload's id from one status to the next, when the user is its owner.</summary>
    static JsonNode? Move(Project project, User user, JsonObject payload, string from, string to, string action, string message) {
        Records.Need(project, user, "executor", "manager");
        var task = Records.Find(project, "tasks", Http.Text(payload, "id"));
        if (Http.Text(task, "owner") != user.Id) throw new Refusal(403, "NOT_OWNER", "只有当前负责人可以办理此事项。");
        if (Http.Text(task, "status") != from) throw new Refusal(409, "BAD_STATUS", message);
        task["status"] = to;
        Records.Log(task, user, action);
        return Records.Saved(task);
    }

}
