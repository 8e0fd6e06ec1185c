// Stand-in for the engineering collaboration host server, for local runs and tests.
// Remote mode: the self-signed HTTPS certificate, the connection and invite files for the client,
// device enrolment with a one-time invite, and the device signature on requests that carry
// X-Engineering-Device (every /api/ request in remote mode). An enrolled device stays "pending"
// (only /device/ paths) until the host approves it with --approve-device ID.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

static class DeviceEndpoints {
    const long Window = 5 * 60 * 1000;
    static readonly Dictionary<string, long> nonces = new();

    public static void Map(WebApplication app, ServerState state) {
        app.MapPost("/device/enroll", async (HttpContext context) => {
            var body = await Http.Json(context);
            lock (state) {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var token = Secrets.Sha256(Http.Text(body, "invite"));
                var invite = state.Invites.FirstOrDefault(i => Secrets.SameText(i.TokenHash, token));
                if (invite == null || invite.Used || invite.ExpiresAt < now) throw new Refusal(403, "INVITE_INVALID", "邀请无效、已经使用或已经过期，请向主机管理员重新领取。");
                invite.Used = true;
                var device = new Device { Id = Secrets.NewId(), Secret = Secrets.NewToken(), Username = invite.Username, EnrolledAt = now,
                    Label = Shorten(Http.Text(body, "label")), Platform = Shorten(Http.Text(body, "platform")) };
                state.Devices.Add(device);
                state.Save();
                return new JsonObject { ["id"] = device.Id, ["secret"] = device.Secret, ["username"] = device.Username };
            }
        });
        app.MapGet("/device/status", (HttpContext context) => {
            if (context.Items["device"] is not Device device) throw new Refusal(401, "DEVICE_REQUIRED", "请求未带设备签名。");
            lock (state) return new JsonObject { ["state"] = device.State, ["username"] = device.Username, ["id"] = device.Id };
        });
    }

    static string Shorten(string text) => text.Length > 100 ? text[..100] : text;

    /// <summary>
    /// Checks a request carrying X-Engineering-Device as the client's Api.Sign builds it: HMAC-SHA256
    /// keyed with the bytes of the hex secret over "engineering-device-v1", id, time, nonce, method,
    /// path with query, and the body's SHA-256, joined by newlines. The time must lie within five
    /// minutes of the host's, and a nonce is accepted once. In remote mode (HTTPS) every /api/
    /// request must come from an enrolled device.
    /// </summary>
    public static async Task Verify(HttpContext context, ServerState state, bool https) {
        var headers = context.Request.Headers;
        string id = headers["X-Engineering-Device"].ToString();
        if (id == "" && https && context.Request.Path.StartsWithSegments("/api")) throw new Refusal(403, "DEVICE_REQUIRED", "此电脑尚未登记，请先导入管理员提供的个人邀请。");
        if (id == "") return;
        var body = await Http.Body(context);
        string time = headers["X-Engineering-Time"].ToString(), nonce = headers["X-Engineering-Nonce"].ToString();
        string path = context.Features.Get<IHttpRequestFeature>()!.RawTarget, hash = Secrets.Sha256(body);
        lock (state) {
            var device = state.Devices.FirstOrDefault(d => d.Id == id) ?? throw new Refusal(401, "DEVICE_UNKNOWN", "设备登记无效，请重新导入邀请。");
            using var mac = new HMACSHA256(Convert.FromHexString(device.Secret));
            var expected = Convert.ToHexStringLower(mac.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", "engineering-device-v1", id, time, nonce, context.Request.Method, path, hash))));
            if (!Secrets.SameText(headers["X-Engineering-Signature"].ToString(), expected) || headers["X-Engineering-Content-SHA256"].ToString() != hash) throw new Refusal(401, "DEVICE_SIGNATURE", "设备签名无效。");
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (!long.TryParse(time, out var at) || Math.Abs(now - at) > Window) throw new Refusal(401, "DEVICE_TIME", "电脑时间与主机相差超过 5 分钟，请校准时间后重试。");
            foreach (var old in nonces.Where(n => n.Value < now - Window).Select(n => n.Key).ToList()) nonces.Remove(old);
            if (!Regex.IsMatch(nonce, "^[a-f0-9]{32,128}$") || !nonces.TryAdd(id + "/" + nonce, at)) throw new Refusal(401, "DEVICE_REPLAY", "重复的设备请求已拒绝。");
            if (device.State != "approved" && path.StartsWith("/api/")) throw new Refusal(403, "DEVICE_NOT_APPROVED", "设备登记尚待主机管理员批准。");
            context.Items["device"] = device;
        }
    }
}

static class RemoteMode {
    /// <summary>The host certificate kept beside the state file, made on first use or when it nears its end.</summary>
    public static X509Certificate2 Certificate(string folder) {
        var file = Path.Combine(folder, "engineering-host-certificate.pfx");
        if (File.Exists(file)) {
            var kept = X509CertificateLoader.LoadPkcs12FromFile(file, null);
            if (kept.NotAfter > DateTime.Now.AddDays(1)) return kept;
        }
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Engineering host stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using (var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2))) {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(file, made.Export(X509ContentType.Pfx));
        }
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return X509CertificateLoader.LoadPkcs12FromFile(file, null);
    }

    /// <summary>
    /// Writes employee-connection.json (origin and certificate pin) and employee-invite.json with a
    /// new one-time invite for the account, valid seven days.
    /// </summary>
    public static string WriteConnectionFiles(ServerState state, X509Certificate2 certificate, string origin, string folder, string username) {
        if (state.UserNamed(username) == null) throw new Exception("--invite-user: no account " + username);
        var pin = Secrets.Sha256(certificate.RawData);
        var token = Secrets.NewToken();
        var expiresAt = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeMilliseconds();
        state.Invites.Add(new Invite { TokenHash = Secrets.Sha256(token), Username = username, ExpiresAt = expiresAt });
        state.Save();
        Directory.CreateDirectory(folder);
        var options = new JsonSerializerOptions { WriteIndented = true };
        string connection = Path.Combine(folder, "employee-connection.json"), invite = Path.Combine(folder, "employee-invite.json");
        File.WriteAllText(connection, new JsonObject { ["origin"] = origin, ["certificateSha256"] = pin }.ToJsonString(options));
        File.WriteAllText(invite, new JsonObject { ["product"] = "engineering-employee", ["format"] = 1, ["origin"] = origin, ["certificateSha256"] = pin,
            ["certificate"] = certificate.ExportCertificatePem(), ["expiresAt"] = expiresAt, ["invite"] = token }.ToJsonString(options));
        return connection + " and " + invite + " (invite for " + username + ")";
    }
}
