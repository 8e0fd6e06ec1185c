// Stand-in for the engineering collaboration host server, for local runs and tests.
// Client collaboration (page 甲方协同), written from the client's calls. client.submit freezes a
// task, diary or acceptance into a submission {source, type, handler, viewers, status pending,
// snapshot {title, description, …}}; its handler (client_review for review, client_accept for
// acceptance) decides it or hands it to another handler, and the constructor side replies. A
// task goes client_ready → client_review; a confirmed review makes it client_ready for acceptance,
// a confirmed acceptance closes it, a return sends it back to working under its owner.
using System.Text.Json.Nodes;

static class ClientCommands {
    static readonly string[] Sources = { "tasks", "diaries", "acceptances" };

    [CommandAction("client.submit")]
    static JsonNode? Submit(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "manager", "reviewer");
        var id = Http.Text(payload, "source");
        var collection = Sources.FirstOrDefault(c => Records.List(project, c).OfType<JsonObject>().Any(r => Http.Text(r, "id") == id))
            ?? throw new Refusal(404, "RECORD_NOT_FOUND", "记录不存在或已删除，请刷新。");
        var source = Records.Find(project, collection, id);
        var type = Http.Text(payload, "type");
        var expected = collection == "tasks" ? Http.Text(source, "clientStage") : collection == "diaries" ? "diary" : "acceptance";
        if (collection == "tasks" && Http.Text(source, "status") != "client_ready") throw new Refusal(409, "BAD_STATUS", "事项须先通过内部复检并选择甲方路径。");
        if (type != expected) throw new Refusal(400, "BAD_TYPE", "提交类型与记录的甲方路径不符。");
        var note = Records.Required(payload, "note", "请填写提交说明。");
        if (Records.List(project, "submissions").OfType<JsonObject>().Any(s => Http.Text(s, "source") == id && Http.Text(s, "status") == "pending"))
            throw new Refusal(409, "ALREADY_SUBMITTED", "该记录已有待甲方办理的提交。");
        var handler = TaskCommands.Holder(project, Records.Required(payload, "handler", "请选择甲方办理人。"), Roles(type));
        var viewers = new JsonArray();
        foreach (var viewer in payload["viewers"] as JsonArray ?? new JsonArray())
            viewers.Add(TaskCommands.Holder(project, viewer?.ToString() ?? "", "client_view", "client_review", "client_accept"));
        var snapshot = (JsonObject)source.DeepClone();
        foreach (var key in new[] { "id", "history", "comments", "versions" }) snapshot.Remove(key);
        snapshot["title"] = new[] { "title", "name", "date" }.Select(k => Http.Text(source, k)).FirstOrDefault(t => t != "") ?? "";
        // A diary is frozen as its current version with its fields and originals.
        if (collection == "diaries") snapshot = Diaries.Submission(project, user, id, note);
        snapshot["description"] = Http.Text(source, "description");
        var submission = Records.New(project, user, new JsonObject {
            ["source"] = id, ["sourceKind"] = collection, ["type"] = type, ["title"] = snapshot["title"]!.DeepClone(), ["discipline"] = Http.Text(source, "discipline"), ["status"] = "pending",
            ["handler"] = handler, ["handlerName"] = Name(state, handler), ["viewers"] = viewers, ["note"] = note, ["snapshot"] = snapshot });
        Records.Log(submission, user, "提交甲方", note);
        if (collection == "tasks") {
            source["status"] = "client_review";
            Records.Log(source, user, type == "review" ? "提交甲方复核" : "提交甲方验收", note);
        }
        Records.List(project, "submissions").Add(submission);
        return Records.Saved(submission);
    }

    [CommandAction("client.decide")]
    static JsonNode? Decide(ServerState state, Project project, User user, JsonObject payload) {
        var submission = Handled(project, user, payload);
        var note = Records.Required(payload, "note", "请填写意见。");
        bool pass = Http.Flag(payload, "pass");
        submission["status"] = pass ? "confirmed" : "returned";
        Records.Log(submission, user, pass ? "甲方确认" : "甲方退回", note);
        if (Http.Text(submission, "sourceKind") == "tasks") {
            var task = Records.Find(project, "tasks", Http.Text(submission, "source"));
            var type = Http.Text(submission, "type");
            if (!pass) task["status"] = "working";
            else if (type == "review") { task["status"] = "client_ready"; task["clientStage"] = "acceptance"; }
            else task["status"] = "closed";
            Records.Log(task, user, (type == "review" ? "甲方复核" : "甲方验收") + (pass ? "确认" : "退回"), note);
        }
        return Records.Saved(submission);
    }

    [CommandAction("client.transfer")]
    static JsonNode? Transfer(ServerState state, Project project, User user, JsonObject payload) {
        var submission = Handled(project, user, payload);
        var handler = TaskCommands.Holder(project, Records.Required(payload, "handler", "请选择新甲方办理人。"), Roles(Http.Text(submission, "type")));
        if (handler == user.Id) throw new Refusal(400, "SAME_HANDLER", "新办理人与当前办理人相同。");
        var note = Records.Required(payload, "note", "请填写转接原因。");
        var previous = Http.Text(submission, "handlerName");
        submission["handler"] = handler;
        submission["handlerName"] = Name(state, handler);
        Records.Log(submission, user, "甲方办理人转接", previous + " → " + Name(state, handler) + "：" + note);
        return Records.Saved(submission);
    }

    /// <summary>The constructor side's reply on a submission (any status).</summary>
    [CommandAction("client.reply")]
    static JsonNode? Reply(ServerState state, Project project, User user, JsonObject payload) {
        var submission = Records.Find(project, "submissions", Http.Text(payload, "id"));
        var source = Records.List(project, Http.Text(submission, "sourceKind")).OfType<JsonObject>().FirstOrDefault(r => Http.Text(r, "id") == Http.Text(submission, "source"));
        if (source == null || !Records.Owns(source, user)) Records.Need(project, user, "manager", "reviewer");
        Records.Log(submission, user, "施工方回复", Records.Required(payload, "note", "请填写回复内容。"));
        return Records.Saved(submission);
    }

    /// <summary>The pending submission of the payload's id, when the user is its handler with the type's role.</summary>
    static JsonObject Handled(Project project, User user, JsonObject payload) {
        var submission = Records.Find(project, "submissions", Http.Text(payload, "id"));
        Records.Need(project, user, Roles(Http.Text(submission, "type")));
        if (Http.Text(submission, "handler") != user.Id) throw new Refusal(403, "NOT_HANDLER", "只有当前甲方办理人可以办理此提交。");
        if (Http.Text(submission, "status") != "pending") throw new Refusal(409, "BAD_STATUS", "该提交已办理完毕。");
        return submission;
    }

    static string[] Roles(string type) => type == "review" ? new[] { "client_review" } : type == "acceptance" ? new[] { "client_accept" } : new[] { "client_review", "client_accept" };

    static string Name(ServerState state, string id) => state.Users.FirstOrDefault(u => u.Id == id)?.Name ?? "";
}
