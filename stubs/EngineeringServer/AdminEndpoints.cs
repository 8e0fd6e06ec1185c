// Stand-in for the engineering collaboration host server, for local runs and tests.
// Business administration at /api/admin: accounts (a temporary password on create and on reset,
// renaming, disabling, deleting a disabled account), projects, project members and their roles,
// and the handover of a disabled account's responsibilities, which the named account accepts or
// declines itself. Every write but that answer needs a business administrator. Previews carry a
// digest of what they showed; a write whose digest a later change made stale is refused.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

sealed class Transfer {
    public string Id = "", SourceId = "", SourceName = "", SourceUsername = "", TargetId = "", Note = "", PlanDigest = "", State = "pending";
    public long Version = 1;
}

static class AdminEndpoints {
    /// <summary>The project roles the host knows.</summary>
    public static readonly string[] Roles = { "manager", "executor", "reviewer", "viewer", "template_admin", "safety", "warehouse", "ledger",
        "finance", "finance_view", "finance_entry", "finance_review", "finance_publish", "finance_summary", "finance_export", "budgeter", "cashier",
        "allocation_entry", "allocation_review", "allocation_view", "allocation_export", "client_view", "client_review", "client_accept" };

    public static void Map(WebApplication app, ServerState state) {
        app.MapGet("/api/admin", (HttpContext context, string? accountPreview, string? deletePreview, string? transferInbox) => {
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                if (transferInbox != null) return new JsonObject { ["transfers"] = List(state.Transfers.Where(t => t.State == "pending" && t.TargetId == user.Id).Select(t => new JsonObject {
                    ["id"] = t.Id, ["source"] = new JsonObject { ["name"] = t.SourceName, ["username"] = t.SourceUsername },
                    ["note"] = t.Note, ["target_id"] = t.TargetId, ["version"] = t.Version, ["plan_digest"] = t.PlanDigest })) };
                RequireAdmin(user);
                if (accountPreview != null) {
                    var source = Account(state, accountPreview);
                    var pending = Pending(state, source);
                    return new JsonObject { ["plan"] = Plan(state, source), ["pendingTransfer"] = pending == null ? null : new JsonObject {
                        ["id"] = pending.Id, ["version"] = pending.Version, ["target_id"] = pending.TargetId, ["note"] = pending.Note } };
                }
                if (deletePreview != null) {
                    var account = Account(state, deletePreview);
                    var blockers = Blockers(state, account);
                    return new JsonObject { ["eligible"] = blockers.Count == 0, ["blockers"] = new JsonArray(blockers.Select(b => (JsonNode)b).ToArray()), ["expectedDigest"] = DeleteDigest(state, account) };
                }
                return new JsonObject {
                    ["users"] = List(state.Users.Select(Row)),
                    ["projects"] = List(state.Projects.Select(p => new JsonObject { ["id"] = p.Id, ["name"] = p.Name })),
                    ["roles"] = new JsonArray(Roles.Select(r => (JsonNode)r).ToArray()),
                    ["memberships"] = List(state.Projects.SelectMany(p => p.Members.Select(m => new JsonObject {
                        ["project_id"] = p.Id, ["user_id"] = m.Id, ["roles"] = new JsonArray(m.Roles.Select(r => (JsonNode)r).ToArray()) }))) };
            }
        });
        app.MapPost("/api/admin", async (HttpContext context) => {
            var body = await Http.Json(context);
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                var action = Http.Text(body, "action");
                if (action != "user.transfer.accept" && action != "user.transfer.decline") RequireAdmin(user);
                // Every action checks all it needs before it changes anything, so a refusal leaves the state as it was.
                var result = action switch {
                    "user.create" => CreateUser(state, body),
                    "user.name" => Rename(state, user, body),
                    "user.active" => SetActive(state, user, body),
                    "user.reset" => Reset(state, user, body),
                    "user.delete" => Delete(state, user, body),
                    "project.create" => CreateProject(state, body),
                    "member.set" => SetMember(state, body),
                    "user.transfer.request" => RequestTransfer(state, user, body),
                    "user.transfer.cancel" => CancelTransfer(state, body),
                    "user.transfer.accept" => Decide(state, user, body, true),
                    "user.transfer.decline" => Decide(state, user, body, false),
                    _ => throw new Refusal(400, "UNKNOWN_ACTION", "主机不支持此操作：" + action) };
                state.Save();
                result["ok"] = true;
                return result;
            }
        });
    }

    static void RequireAdmin(User user) {
        if (!user.Admin) throw new Refusal(403, "ADMIN_REQUIRED", "账号和项目管理需要业务管理员身份。");
    }

    static JsonArray List(IEnumerable<JsonObject> rows) => new(rows.Select(r => (JsonNode)r).ToArray());

    static JsonObject Row(User user) => new() { ["id"] = user.Id, ["name"] = user.Name, ["username"] = user.Username, ["unit"] = user.Unit, ["admin"] = user.Admin, ["active"] = user.Active };

    static User Account(ServerState state, string id) => state.Users.FirstOrDefault(u => u.Id == id) ?? throw new Refusal(404, "USER_NOT_FOUND", "账号不存在或已删除，请刷新。");

    /// <summary>Another account that is not a business administrator, as the account actions require.</summary>
    static User Ordinary(ServerState state, User caller, JsonObject body) {
        var account = Account(state, Http.Text(body, "id"));
        if (account.Admin || account.Id == caller.Id) throw new Refusal(403, "ORDINARY_ACCOUNT_REQUIRED", "此处只能处理其他普通员工账号。");
        return account;
    }

    static Transfer? Pending(ServerState state, User source) => state.Transfers.FirstOrDefault(t => t.State == "pending" && t.SourceId == source.Id);

    static string Digest(JsonObject body) => Http.Text(body, "expectedDigest");

    static bool SameVersion(JsonObject body, Transfer transfer) => long.TryParse(body["expectedVersion"]?.ToString(), out var version) && version == transfer.Version;

    static JsonObject CreateUser(ServerState state, JsonObject body) {
        string username = Http.Text(body, "username").Trim(), name = Http.Text(body, "name").Trim();
        if (!Regex.IsMatch(username, "^[A-Za-z0-9._-]{3,64}$")) throw new Refusal(400, "USERNAME_RULE", "登录名须为 3 至 64 个字母、数字或 . _ - 字符。");
        if (name.Length == 0 || name.Length > 80) throw new Refusal(400, "NAME_RULE", "姓名须为 1 至 80 个字符。");
        if (state.Users.Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase))) throw new Refusal(409, "USERNAME_TAKEN", "登录名已被使用。");
        var temporary = Secrets.NewToken()[..16];
        var user = new User { Id = Secrets.NewId(), Username = username, Name = name, Unit = Http.Text(body, "unit").Trim(), PasswordHash = Secrets.HashPassword(temporary), MustChange = true };
        state.Users.Add(user);
        return new JsonObject { ["user"] = Row(user), ["temporaryPassword"] = temporary };
    }

    static JsonObject Rename(ServerState state, User caller, JsonObject body) {
        var account = Ordinary(state, caller, body);
        var name = Http.Text(body, "name").Trim();
        if (name.Length == 0 || name.Length > 80) throw new Refusal(400, "NAME_RULE", "姓名须为 1 至 80 个字符。");
        if (Http.Text(body, "expectedName") != account.Name) throw new Refusal(409, "STALE_NAME", "姓名已被他人修改，请重新打开后核对。");
        account.Name = name;
        account.Version++;
        return new JsonObject { ["user"] = Row(account) };
    }

    /// <summary>Disabling ends every session of the account; a disabled account cannot sign in.</summary>
    static JsonObject SetActive(ServerState state, User caller, JsonObject body) {
        var account = Ordinary(state, caller, body);
        if (body["active"] is not JsonValue value || !value.TryGetValue(out bool active)) throw new Refusal(400, "BAD_REQUEST", "请求格式无效。");
        account.Active = active;
        account.Version++;
        if (!active) SessionEndpoints.EndSessions(account);
        return new JsonObject { ["user"] = Row(account) };
    }

    /// <summary>The administrator's new initial password; the account must change it at its next sign-in.</summary>
    static JsonObject Reset(ServerState state, User caller, JsonObject body) {
        var account = Ordinary(state, caller, body);
        var password = Http.Text(body, "password");
        if (password.Length < 8 || password.Length > 1024 || password == account.Username) throw new Refusal(400, "PASSWORD_RULE", "初始密码须为 8 至 1024 个字符，且不能与账号相同。");
        account.PasswordHash = Secrets.HashPassword(password);
        account.MustChange = true;
        account.Version++;
        SessionEndpoints.EndSessions(account);
        return new JsonObject { ["user"] = Row(account) };
    }

    static JsonObject CreateProject(ServerState state, JsonObject body) {
        var name = Http.Text(body, "name").Trim();
        if (name.Length == 0 || name.Length > 120) throw new Refusal(400, "NAME_RULE", "项目名称须为 1 至 120 个字符。");
        if (state.Projects.Any(p => p.Name == name)) throw new Refusal(409, "PROJECT_EXISTS", "已有同名项目。");
        var project = new Project { Id = Secrets.NewId(), Name = name };
        state.Projects.Add(project);
        return new JsonObject { ["id"] = project.Id, ["project"] = new JsonObject { ["id"] = project.Id, ["name"] = project.Name } };
    }

    /// <summary>Replaces the member's roles, when the roles the editor loaded are still the saved ones.</summary>
    static JsonObject SetMember(ServerState state, JsonObject body) {
        var project = state.Projects.FirstOrDefault(p => p.Id == Http.Text(body, "project")) ?? throw new Refusal(404, "PROJECT_NOT_FOUND", "项目不存在。");
        var account = Account(state, Http.Text(body, "user"));
        List<string> Texts(string key) => (body[key] as JsonArray ?? new JsonArray()).Select(r => r?.ToString() ?? "").Distinct().ToList();
        var roles = Texts("roles");
        if (roles.Count == 0) throw new Refusal(400, "ROLES_REQUIRED", "请选择至少一个角色；此处不移除成员。");
        if (roles.Except(Roles).Any()) throw new Refusal(400, "UNKNOWN_ROLE", "主机不认识角色：" + string.Join("、", roles.Except(Roles)));
        if (roles.Any(r => r.StartsWith("client_")) && roles.Any(r => !r.StartsWith("client_"))) throw new Refusal(400, "ROLE_MIX", "甲方角色与施工方角色不得混用。");
        var member = project.Members.FirstOrDefault(m => m.Id == account.Id);
        if (!Texts("expectedRoles").ToHashSet().SetEquals(member?.Roles ?? new())) throw new Refusal(409, "STALE_ROLES", "该成员的角色已被他人修改，请重新打开后核对。");
        if (member == null) project.Members.Add(member = new Member { Id = account.Id, Unit = account.Unit });
        member.Roles = roles;
        project.Revision++;
        account.Version++;
        return new JsonObject { ["project"] = project.Id, ["user"] = account.Id, ["roles"] = new JsonArray(roles.Select(r => (JsonNode)r).ToArray()) };
    }

    /// <summary>The records the account is responsible for: its custodian, or else its creator.</summary>
    static List<(Project Project, string Collection, JsonObject Record)> Responsibilities(ServerState state, User user) =>
        state.Projects.SelectMany(p => p.Data.Where(d => d.Value is JsonArray || d.Key == "finance").Select(d => d.Key).ToList()
            .SelectMany(c => Records.List(p, c).OfType<JsonObject>().Select(r => (Project: p, Collection: c, Record: r))))
            .Where(x => (Http.Text(x.Record, "custodianId") is var custodian && custodian != "" ? custodian : Http.Text(x.Record, "creator")) == user.Id).ToList();

    /// <summary>What a handover moves: the account's projects with its roles, and its records; the digest covers both.</summary>
    static JsonObject Plan(ServerState state, User source) {
        var records = Responsibilities(state, source);
        var plan = new JsonObject {
            ["account"] = source.Id,
            ["projects"] = List(state.Projects.Where(p => p.Members.Any(m => m.Id == source.Id) || records.Any(r => r.Project == p)).Select(p => new JsonObject {
                ["id"] = p.Id, ["name"] = p.Name, ["roles"] = new JsonArray(p.RolesOf(source.Id).Select(r => (JsonNode)r).ToArray()) })),
            ["records"] = List(records.Select(r => new JsonObject { ["project"] = r.Project.Id, ["collection"] = r.Collection, ["id"] = Http.Text(r.Record, "id") })) };
        plan["digest"] = Secrets.Sha256(plan.ToJsonString());
        return plan;
    }

    static List<string> Blockers(ServerState state, User account) {
        var blockers = new List<string>();
        if (account.Active) blockers.Add("账号仍在启用，请先停用");
        if (Pending(state, account) != null) blockers.Add("有待接收的责任移交，请等待接收人处理或先取消");
        var records = Responsibilities(state, account).Count;
        if (records > 0) blockers.Add("仍负责 " + records + " 条业务记录，请先移交责任并由接收人确认");
        return blockers;
    }

    static string DeleteDigest(ServerState state, User account) =>
        Secrets.Sha256(string.Join("|", account.Id, account.Version, account.Active, Pending(state, account)?.Id, Http.Text(Plan(state, account), "digest")));

    /// <summary>Removes the sign-in account and its memberships; records keep their author names, transfers their source.</summary>
    static JsonObject Delete(ServerState state, User caller, JsonObject body) {
        var account = Ordinary(state, caller, body);
        if (Http.Text(body, "confirm") != account.Username) throw new Refusal(400, "CONFIRM_MISMATCH", "确认文字须为完整登录名。");
        if (Digest(body) != DeleteDigest(state, account)) throw new Refusal(409, "STALE_PREVIEW", "账号在核对后已有变化，请重新核对后再删除。");
        var blockers = Blockers(state, account);
        if (blockers.Count > 0) throw new Refusal(409, "DELETE_BLOCKED", string.Join("；", blockers));
        foreach (var project in state.Projects.Where(p => p.Members.RemoveAll(m => m.Id == account.Id) > 0)) project.Revision++;
        state.Users.Remove(account);
        return new JsonObject { ["id"] = account.Id };
    }

    static JsonObject RequestTransfer(ServerState state, User caller, JsonObject body) {
        var source = Ordinary(state, caller, body);
        if (source.Active) throw new Refusal(409, "ACCOUNT_ACTIVE", "请先停用账号，再移交责任。");
        if (Pending(state, source) != null) throw new Refusal(409, "TRANSFER_PENDING", "该账号已有待接收的移交。");
        var target = Account(state, Http.Text(body, "targetId"));
        if (!target.Active || target.Id == source.Id) throw new Refusal(400, "TRANSFER_TARGET", "接收人须为另一个启用中的账号。");
        var digest = Http.Text(Plan(state, source), "digest");
        if (Digest(body) != digest) throw new Refusal(409, "STALE_PREVIEW", "原账号的责任在核对后已有变化，请重新打开移交。");
        var transfer = new Transfer { Id = Secrets.NewId(), SourceId = source.Id, SourceName = source.Name, SourceUsername = source.Username, TargetId = target.Id, Note = Http.Text(body, "note").Trim(), PlanDigest = digest };
        state.Transfers.Add(transfer);
        return new JsonObject { ["id"] = transfer.Id, ["version"] = transfer.Version };
    }

    static Transfer PendingTransfer(ServerState state, JsonObject body) {
        var transfer = state.Transfers.FirstOrDefault(t => t.Id == Http.Text(body, "id") && t.State == "pending") ?? throw new Refusal(404, "TRANSFER_NOT_FOUND", "移交不存在或已处理，请刷新。");
        if (!SameVersion(body, transfer)) throw new Refusal(409, "STALE_TRANSFER", "移交已有变化，请刷新后核对。");
        return transfer;
    }

    static JsonObject CancelTransfer(ServerState state, JsonObject body) {
        var transfer = PendingTransfer(state, body);
        transfer.State = "cancelled";
        transfer.Version++;
        return new JsonObject { ["id"] = transfer.Id, ["version"] = transfer.Version };
    }

    /// <summary>
    /// The named account answers for itself. Accepting needs the plan unchanged since the request and
    /// the account already a member of every project in it (no roles are copied); the records then
    /// name it as their custodian, with a line in their history.
    /// </summary>
    static JsonObject Decide(ServerState state, User user, JsonObject body, bool accept) {
        var transfer = PendingTransfer(state, body);
        if (transfer.TargetId != user.Id) throw new Refusal(403, "TRANSFER_TARGET", "只有指定的接收人本人可以处理这笔移交。");
        if (Http.Text(body, "confirm") != (accept ? "确认接收" : "拒绝接收")) throw new Refusal(400, "CONFIRM_MISMATCH", "确认文字不匹配。");
        if (accept) {
            var source = Account(state, transfer.SourceId);
            var plan = Plan(state, source);
            if (Digest(body) != transfer.PlanDigest || Http.Text(plan, "digest") != transfer.PlanDigest) throw new Refusal(409, "STALE_PREVIEW", "原账号的责任在发起后已有变化，请管理员取消后重新发起。");
            var missing = state.Projects.Where(p => plan["projects"]!.AsArray().Any(x => Http.Text((JsonObject)x!, "id") == p.Id) && !p.Members.Any(m => m.Id == user.Id)).Select(p => p.Name).ToList();
            if (missing.Count > 0) throw new Refusal(409, "TARGET_NOT_MEMBER", "接收人尚未加入项目：" + string.Join("、", missing) + "。请管理员先授予对应项目角色。");
            foreach (var (project, _, record) in Responsibilities(state, source)) {
                record["custodianId"] = user.Id;
                record["custodianName"] = user.Name;
                Records.Log(record, user, "user.transfer", "接收 " + source.Name + " 的责任");
                project.Revision++;
            }
        }
        transfer.State = accept ? "accepted" : "declined";
        transfer.Version++;
        return new JsonObject { ["id"] = transfer.Id, ["version"] = transfer.Version };
    }
}
