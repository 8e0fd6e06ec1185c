// Stand-in for the engineering collaboration host server, for local runs and tests.
// The state: accounts, projects, devices, invites and account transfers, kept in one JSON file that is rewritten
// (through a temporary file) after every change. Passwords are stored only as PBKDF2 hashes,
// recovery credentials and invite tokens only as SHA-256 hashes.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

sealed class User {
    public string Id = "", Username = "", Name = "", PasswordHash = "", Unit = "";
    public bool Admin, MustChange, Active = true;
    /// <summary>Raised by every administrative change of the account; previews carry it in their digest.</summary>
    public long Version;
    public string? RecoveryHash;
}

sealed class Member {
    public string Id = "", Unit = "";
    public List<string> Roles = new();
    /// <summary>When the membership began (Unix milliseconds).</summary>
    public long Since = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

/// <summary>The first answer to a command, returned again when its requestId comes back.</summary>
sealed class Answer {
    public string UserId = "", Action = "";
    public JsonObject Body = new();
}

sealed class Project {
    public string Id = "", Name = "";
    public long Revision = 1;
    public List<Member> Members = new();
    public JsonArray Files = new();
    public JsonObject Authorization = new() { ["enabled"] = false };
    public JsonObject Data = EmptyData();
    /// <summary>The library's catalogue: domain → group → categories.</summary>
    public JsonObject Catalogs = new() { ["libraryTree"] = new JsonObject {
        ["专业资料"] = new JsonObject { ["方法与流程"] = new JsonArray("施工方法", "工艺流程"), ["方案审批与交底"] = new JsonArray("专项方案", "技术交底"), ["过程资料"] = new JsonArray("检验批", "隐蔽验收") },
        ["工程组织"] = new JsonObject { ["合同与签证"] = new JsonArray("合同", "签证") },
        ["现场影像资料"] = new JsonObject { ["现场影像"] = new JsonArray("照片或视频") } } };
    public Dictionary<string, Answer> Requests = new();
    /// <summary>Deleted records: {deletionId, kind, record, name, deletedAt, actor, actorName, reason}.</summary>
    public JsonArray Deleted = new();

    public List<string> RolesOf(string userId) => Members.FirstOrDefault(m => m.Id == userId)?.Roles ?? new();

    static JsonObject EmptyData() {
        var data = new JsonObject();
        foreach (var name in new[] { "tasks", "diaries", "library", "documents", "submissions", "people", "acceptances", "warehouses", "materials", "stockDocuments", "financeReceipts", "financePublications" })
            data[name] = new JsonArray();
        data["finance"] = new JsonObject { ["entries"] = new JsonArray() };
        data["allocationLedger"] = new JsonObject { ["reports"] = new JsonArray() };
        return data;
    }
}

sealed class Device {
    public string Id = "", Secret = "", Username = "", Label = "", Platform = "", State = "pending";
    public long EnrolledAt;
}

sealed class Invite {
    public string TokenHash = "", Username = "";
    public long ExpiresAt;
    public bool Used;
}

/// <summary>A refused request: the HTTP status and the {error, code} body the client reads.</summary>
sealed class Refusal(int status, string code, string message) : Exception(message) {
    public int Status => status;
    public string Code => code;
}

sealed class ServerState {
    public List<User> Users = new();
    public List<Project> Projects = new();
    public List<Device> Devices = new();
    public List<Invite> Invites = new();
    public List<Transfer> Transfers = new();
    string file = "";
    /// <summary>The folder of the state file; stored originals and other host files live under it.</summary>
    public string Folder => Path.GetDirectoryName(file)!;

    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true, IncludeFields = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static ServerState Load(string file, out Dictionary<string, string>? seeded) {
        seeded = null;
        var state = File.Exists(file) ? JsonSerializer.Deserialize<ServerState>(File.ReadAllText(file), Options)! : Seed(out seeded);
        state.file = file;
        if (seeded != null) state.Save();
        return state;
    }

    public void Save() {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temporary = file + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, Options));
        File.Move(temporary, file, true);
    }

    public User? UserNamed(string username) => Users.FirstOrDefault(u => u.Username == username);

    static ServerState Seed(out Dictionary<string, string> passwords) {
        var seed = passwords = new() { ["admin"] = "Admin-Pass-2026", ["zhang"] = "Employee-Pass-1", ["li"] = "Employee-Pass-2", ["wang"] = "Employee-Pass-3" };
        var state = new ServerState();
        User Add(string username, string name, bool admin) {
            var user = new User { Id = Secrets.NewId(), Username = username, Name = name, Admin = admin, PasswordHash = Secrets.HashPassword(seed[username]) };
            state.Users.Add(user);
            return user;
        }
        Add("admin", "业务管理员", true);
        var zhang = Add("zhang", "张工", false);
        var li = Add("li", "李工", false);
        var wang = Add("wang", "王工", false);
        state.Projects.Add(new Project { Id = Secrets.NewId(), Name = "城东综合楼工程", Members = {
            new Member { Id = zhang.Id, Unit = "施工单位", Roles = { "manager", "reviewer", "safety", "warehouse", "ledger", "template_admin", "finance_summary" } },
            new Member { Id = li.Id, Unit = "施工单位", Roles = { "executor", "finance_entry", "finance", "budgeter", "cashier", "finance_publish", "allocation_view" } },
            new Member { Id = wang.Id, Unit = "建设单位", Roles = { "client_view", "client_review", "client_accept" } } } });
        state.Projects.Add(new Project { Id = Secrets.NewId(), Name = "河西泵站改造工程", Members = {
            new Member { Id = li.Id, Unit = "施工单位", Roles = { "manager", "executor", "reviewer", "warehouse", "ledger", "finance_entry" } },
            new Member { Id = zhang.Id, Unit = "建设单位", Roles = { "client_view", "client_review", "client_accept" } } } });
        return state;
    }
}

static class Secrets {
    const int Iterations = 100_000;

    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    public static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    public static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    public static string Sha256(string text) => Sha256(System.Text.Encoding.UTF8.GetBytes(text));
    public static bool SameText(string a, string b) => CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b));

    /// <summary>Stored as "pbkdf2-sha256$iterations$salt$key" (salt and key in base64).</summary>
    public static string HashPassword(string password) {
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2-sha256${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }

    public static bool VerifyPassword(string password, string stored) {
        var parts = stored.Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2-sha256") return false;
        var key = Convert.FromBase64String(parts[3]);
        return CryptographicOperations.FixedTimeEquals(Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[2]), int.Parse(parts[1]), HashAlgorithmName.SHA256, key.Length), key);
    }
}
