// Stand-in for the engineering collaboration host server, for local runs and tests.
// Sign-in, sign-out, password changes and the administrator's recovery credential. Sessions live
// in memory (an HttpOnly cookie plus a CSRF token that every non-GET request must carry).
using System.Text.Json.Nodes;

sealed class Session {
    public string Token = "", UserId = "", Csrf = "";
}

static class SessionEndpoints {
    const string Cookie = "engineering_session";
    static readonly Dictionary<string, Session> open = new();

    public static void Map(WebApplication app, ServerState state, bool https) {
        app.MapPost("/api/login", async (HttpContext context) => {
            var body = await Http.Json(context);
            string username = Http.Text(body, "username").Trim(), password = Http.Text(body, "password");
            lock (state) {
                var user = state.UserNamed(username);
                if (user == null || !Secrets.VerifyPassword(password, user.PasswordHash)) throw new Refusal(401, "LOGIN_FAILED", "账号或密码不正确。");
                if (!user.Active) throw new Refusal(403, "ACCOUNT_DISABLED", "账号已停用，请联系业务管理员。");
                if (context.Items["device"] is Device device && device.Username != user.Username) throw new Refusal(403, "DEVICE_ACCOUNT", "此设备登记绑定另一个业务账号。");
                var session = new Session { Token = Secrets.NewToken(), UserId = user.Id, Csrf = Secrets.NewToken() };
                open[session.Token] = session;
                context.Response.Cookies.Append(Cookie, session.Token, new CookieOptions { HttpOnly = true, Secure = https, SameSite = SameSiteMode.Strict, Path = "/" });
                return Signed(session, user);
            }
        });
        app.MapGet("/api/me", (HttpContext context) => {
            lock (state) { var (session, user) = Require(context, state, true); return Signed(session, user); }
        });
        app.MapPost("/api/logout", (HttpContext context) => {
            lock (state) {
                var (session, _) = Require(context, state, true);
                open.Remove(session.Token);
                context.Response.Cookies.Delete(Cookie);
                return new JsonObject { ["ok"] = true };
            }
        });
        app.MapPost("/api/password", async (HttpContext context) => {
            var body = await Http.Json(context);
            lock (state) return ChangePassword(context, state, Http.Text(body, "old"), Http.Text(body, "password"));
        });
        app.MapPost("/api/change-business-password", async (HttpContext context) => {
            var body = await Http.Json(context);
            lock (state) return ChangePassword(context, state, Http.Text(body, "current"), Http.Text(body, "next"));
        });
        app.MapPost("/api/recovery/issue", async (HttpContext context) => {
            var body = await Http.Json(context);
            lock (state) {
                var (_, user) = Require(context, state, false);
                if (!user.Admin) throw new Refusal(403, "ADMIN_REQUIRED", "只有业务管理员可以签发恢复凭据。");
                if (!Secrets.VerifyPassword(Http.Text(body, "currentPassword"), user.PasswordHash)) throw new Refusal(403, "PASSWORD_MISMATCH", "当前业务密码不正确。");
                var credential = Secrets.NewToken();
                user.RecoveryHash = Secrets.Sha256(credential);
                state.Save();
                return new JsonObject { ["credential"] = credential };
            }
        });
        // Used while signed out, so there is no session and no CSRF token to check.
        app.MapPost("/api/recovery/reset", async (HttpContext context) => {
            var body = await Http.Json(context);
            string next = Http.Text(body, "newPassword");
            lock (state) {
                var user = state.UserNamed(Http.Text(body, "username").Trim());
                if (user?.RecoveryHash == null || !Secrets.SameText(Secrets.Sha256(Http.Text(body, "credential").Trim()), user.RecoveryHash)) throw new Refusal(403, "RECOVERY_REFUSED", "账号或恢复凭据无效，或凭据已经使用。");
                if (next != Http.Text(body, "confirmPassword")) throw new Refusal(400, "PASSWORD_CONFIRM", "两次输入的新密码不一致。");
                SetPassword(state, user, next);
                user.RecoveryHash = null;
                state.Save();
                return new JsonObject { ["ok"] = true, ["saved"] = true };
            }
        });
    }

    /// <summary>
    /// The signed-in session and its user, or a refusal: 401 without a session, 403 when a non-GET
    /// request lacks the session's CSRF token, 403 while the password must still be changed
    /// (unless <paramref name="beforePasswordChange"/>).
    /// </summary>
    public static (Session, User) Require(HttpContext context, ServerState state, bool beforePasswordChange) {
        var token = context.Request.Cookies[Cookie];
        if (token == null || !open.TryGetValue(token, out var session)) throw new Refusal(401, "SIGNED_OUT", "登录已失效，请重新登录。");
        var user = state.Users.FirstOrDefault(u => u.Id == session.UserId);
        if (user == null) { open.Remove(token); throw new Refusal(401, "SIGNED_OUT", "登录已失效，请重新登录。"); }
        if (!HttpMethods.IsGet(context.Request.Method) && !Secrets.SameText(context.Request.Headers["X-CSRF-Token"].ToString(), session.Csrf)) throw new Refusal(403, "CSRF", "请求缺少有效的会话校验，请重新登录。");
        if (user.MustChange && !beforePasswordChange) throw new Refusal(403, "PASSWORD_CHANGE_REQUIRED", "请先修改临时密码。");
        return (session, user);
    }

    public static JsonObject UserJson(User user) => new() {
        ["id"] = user.Id, ["username"] = user.Username, ["name"] = user.Name, ["displayName"] = user.Name, ["admin"] = user.Admin, ["mustChange"] = user.MustChange };

    static JsonObject Signed(Session session, User user) => new() { ["csrf"] = session.Csrf, ["user"] = UserJson(user) };

    /// <summary>After a change every session of the account ends, so it signs in again.</summary>
    static JsonObject ChangePassword(HttpContext context, ServerState state, string current, string next) {
        var (_, user) = Require(context, state, true);
        if (!Secrets.VerifyPassword(current, user.PasswordHash)) throw new Refusal(403, "PASSWORD_MISMATCH", "当前业务密码不正确。");
        if (Secrets.VerifyPassword(next, user.PasswordHash)) throw new Refusal(400, "PASSWORD_RULE", "新密码不能与当前密码相同。");
        SetPassword(state, user, next);
        state.Save();
        context.Response.Cookies.Delete(Cookie);
        return new JsonObject { ["ok"] = true };
    }

    static void SetPassword(ServerState state, User user, string next) {
        if (next.Length < 12 || next.Length > 128 || next == user.Username) throw new Refusal(400, "PASSWORD_RULE", "新密码须为 12 至 128 个字符，且不能与账号相同。");
        user.PasswordHash = Secrets.HashPassword(next);
        user.MustChange = false;
        EndSessions(user);
    }

    public static void EndSessions(User user) {
        foreach (var token in open.Where(s => s.Value.UserId == user.Id).Select(s => s.Key).ToList()) open.Remove(token);
    }
}
