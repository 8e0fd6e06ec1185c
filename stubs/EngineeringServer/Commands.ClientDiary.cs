// Stand-in for the engineering collaboration host server, for local runs and tests.
// client.submit for diaries only, until the full client.submit (Commands.Client.cs) lands; at that
// merge this file goes and client.submit takes its snapshot from Diaries.Submission for type "diary".
using System.Text.Json.Nodes;

static class ClientDiary {
    [CommandAction("client.submit")]
    static JsonNode? Submit(ServerState state, Project project, User user, JsonObject payload) {
        if (Http.Text(payload, "type") != "diary") throw new Refusal(400, "BAD_TYPE", "提交类型无效。");
        var note = Records.Required(payload, "note", "请填写提交说明。");
        var handler = Http.Text(payload, "handler");
        if (!project.RolesOf(handler).Any(r => r == "client_review" || r == "client_accept")) throw new Refusal(400, "BAD_HANDLER", "请选择甲方办理人。");
        var snapshot = Diaries.Submission(project, user, Http.Text(payload, "source"), note);
        var submission = Records.New(project, user, new JsonObject { ["type"] = "diary", ["source"] = Http.Text(payload, "source"), ["handler"] = handler,
            ["viewers"] = payload["viewers"]?.DeepClone() ?? new JsonArray(), ["note"] = note, ["status"] = "pending", ["snapshot"] = snapshot });
        Records.List(project, "submissions").Add(submission);
        return new JsonObject { ["id"] = submission["id"]!.DeepClone(), ["record"] = submission.DeepClone() };
    }
}
