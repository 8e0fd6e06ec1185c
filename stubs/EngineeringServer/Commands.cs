// Stand-in for the engineering collaboration host server, for local runs and tests.
// POST /api/projects/{id}/command {revision, action, payload, requestId}. Actions are added in
// their own files (Commands.Tasks.cs, ...) as static methods marked [CommandAction("task.create")]
// with the CommandHandler signature; they are found at start. A handler changes the project and
// returns its result (or null), or throws a Refusal; after a refusal or any other failure the
// project's data, files and authorization are put back as they were.
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

delegate JsonNode? CommandHandler(ServerState state, Project project, User user, JsonObject payload);

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
sealed class CommandActionAttribute(string action) : Attribute {
    public string Action => action;
}

static class Commands {
    static readonly Dictionary<string, CommandHandler> handlers = typeof(Commands).Assembly.GetTypes()
        .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        .SelectMany(method => method.GetCustomAttributes<CommandActionAttribute>().Select(mark => (mark.Action, Handler: method.CreateDelegate<CommandHandler>())))
        .ToDictionary(entry => entry.Action, entry => entry.Handler);

    /// <summary>
    /// A requestId already answered returns that first answer (the same account and action only);
    /// otherwise the revision must be the project's current one. Success raises the revision and
    /// answers {ok, revision, result}, with the result's own fields also copied to the top level.
    /// </summary>
    public static JsonObject Run(ServerState state, Project project, User user, JsonObject body) {
        string requestId = Http.Text(body, "requestId"), action = Http.Text(body, "action");
        if (!Regex.IsMatch(requestId, "^[A-Za-z0-9_-]{16,120}$")) throw new Refusal(400, "BAD_REQUEST", "请求编号无效。");
        if (project.Requests.TryGetValue(requestId, out var first)) {
            if (first.UserId != user.Id || first.Action != action) throw new Refusal(409, "REQUEST_ID_REUSED", "请求编号已用于另一项操作。");
            return (JsonObject)first.Body.DeepClone();
        }
        if (!long.TryParse(body["revision"]?.ToString(), out var revision) || revision != project.Revision) throw new Refusal(409, "STALE_REVISION", "项目已被他人更新，请刷新后重新核对。");
        if (!handlers.TryGetValue(action, out var handler)) throw new Refusal(400, "UNKNOWN_ACTION", "主机不支持此操作：" + action);
        var (data, files, authorization) = (project.Data.DeepClone(), project.Files.DeepClone(), project.Authorization.DeepClone());
        JsonNode? result;
        try {
            result = handler(state, project, user, body["payload"]?.DeepClone() as JsonObject ?? new JsonObject());
        } catch {
            (project.Data, project.Files, project.Authorization) = ((JsonObject)data, (JsonArray)files, (JsonObject)authorization);
            throw;
        }
        project.Revision++;
        var answer = new JsonObject();
        if (result is JsonObject fields) foreach (var field in fields) answer[field.Key] = field.Value?.DeepClone();
        answer["ok"] = true;
        answer["revision"] = project.Revision;
        answer["result"] = result?.DeepClone();
        project.Requests[requestId] = new Answer { UserId = user.Id, Action = action, Body = answer };
        state.Save();
        return (JsonObject)answer.DeepClone();
    }
}
