/*
 * Handles the sign-in side of the employee window: running user-started operations one at a time,
 * enrolling this device from an imported invite, checking device status, logging in or switching
 * business accounts, and changing the password. Run locks the main controls around an operation
 * and unlocks them afterwards. It turns a 401 raised outside login into SessionExpired and any
 * other failure into a message box. LoginCredentials signs in on a new Api instance and installs
 * it as api only after any old session's logout is confirmed or found already expired.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Engineering.Employee {
public partial class EmployeeForm : Form {
    async void LoginClicked(object sender, EventArgs e) {
        await Run(Login);
    }

    /// <summary>
    /// Wraps an operation as an event handler so that it also passes through Run's one-at-a-time
    /// guard.
    /// </summary>
    EventHandler Act(Func<Task> action) {
        return async (s, e) => await Run(action);
    }

    /// <summary>Serializes explicit user-started host operations.</summary>
    async Task Run(Func<Task> action) {
        // A click made while another operation is pending is dropped, not queued; busy is cleared
        // only in the finally block.
        if (busy) return;
        LoadDiagnostics.Operation operation = LoadDiagnostics.BeginOperation();
        busy = true;
        projectChoice.Enabled = false;
        pageActions.Enabled = false;
        tasks.Enabled = false;
        bar.Enabled = false;
        MainMenuStrip.Enabled = false;
        status.Text = "正在处理…";
        try {
            await action();
            LoadDiagnostics.ActionSucceeded(operation);
            // The ready text replaces only the placeholder, so a status message set by the action
            // itself is kept.
            if (status.Text == "正在处理…") {
                status.Text = "就绪；当前显示内容按账号权限提供。";
            }
        } catch (Exception ex) {
            ApiFailure failure = ex as ApiFailure;
            // During login a 401 means rejected credentials, not an expired session, so
            // authenticating routes it to the ordinary error message instead.
            if (failure != null && failure.StatusCode == 401 && !authenticating) {
                SessionExpired();
            } else {
                status.Text = "未完成：" + ex.Message;
                MessageBox.Show(this, ex.Message, "操作未完成", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        } finally {
            // authenticating is reset here as well because LoginCredentials leaves it set when the
            // login call throws.
            authenticating = false;
            busy = false;
            projectChoice.Enabled = true;
            pageActions.Enabled = true;
            tasks.Enabled = true;
            bar.Enabled = true;
            MainMenuStrip.Enabled = true;
            PrepareLoadPaint(operation);
        }
    }

    async Task ImportInvite() {
        if (localHost) {
            throw new Exception("此窗口连接本机业务，无需导入远程邀请。");
        }
        using (var dialog = new OpenFileDialog { Filter = "工程协同邀请|*.json", Title = "选择管理员提供的个人邀请" }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            string text = File.ReadAllText(dialog.FileName);
            Connection profile = Api.Import(text);
            // The user must confirm the host origin and certificate fingerprint from the invite
            // before any request is sent to that host.
            if (MessageBox.Show(this, "请与主机管理员核对：\n" + profile.origin + "\n证书 SHA-256：\n" + profile.certificateSha256 + "\n\n导入将替换此电脑的接入登记，旧主机上的登记须另行撤销。\n继续申请登记？", "核对主机身份", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            Api enrolling = new Api { Profile = profile };
            // Enrollment runs on a separate Api instance, which becomes api only after the host
            // returns id, secret and username; a failed call leaves api unchanged.
            object result = await enrolling.Call("/device/enroll", new { invite = Api.Str(Api.Json.DeserializeObject(text), "invite"), label = Environment.MachineName, platform = "windows" });
            profile.id = Api.Str(result, "id");
            profile.secret = Api.Str(result, "secret");
            profile.username = Api.Str(result, "username");
            api = enrolling;
            Save();
            // Data from the previous registration is discarded; the device has no business access
            // until an administrator approves it.
            project = null;
            projects.Items.Clear();
            tasks.Items.Clear();
            files.Items.Clear();
            details.Clear();
            SyncProjectChoices();
            signedInUser = null;
            identity.Text = "尚未登录";
            RenderReferencePage();
            status.Text = "登记成功，等待主机管理员批准；尚未获得业务访问权限。";
        }
    }

    async Task DeviceStatus() {
        object state = await api.Call("/device/status", null);
        status.Text = "设备状态：" + Api.Str(state, "state") + "；绑定账号：" + Api.Str(state, "username");
        MessageBox.Show(this, Api.Str(state, "id"), "与主机管理员核对完整设备标识");
    }

    async Task Login() {
        // An existing session is never re-authenticated here; changing accounts goes through
        // SwitchAccount.
        if (signedInUser != null) {
            status.Text = "当前账号：" + Api.Str(signedInUser, "username") + "；更换账号请使用设置中的“切换账号”。";
            return;
        }
        await LoginCredentials();
    }

    async Task SwitchAccount() {
        if (signedInUser == null) {
            await Login();
            return;
        }
        // Open owned editor windows may hold the current account's unsaved work, so switching is
        // refused while any exist.
        if (OwnedForms.Length > 0) {
            throw new Exception("请先保存或取消当前编辑窗口，再切换账号。");
        }
        if (MessageBox.Show(this, "切换后将清除当前账号的项目显示。请先保存或取消未提交内容；取消后保留当前登录。", "切换业务账号", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        await LoginCredentials();
    }

    async Task LoginCredentials() {
        if (api.Profile == null) {
            throw new Exception("安装包缺少主机连接资料。");
        }
        string username, password;
        bool remember;
        if (!BusinessLoginDialog.TryShow(this, api.Profile.origin, api.Profile.username, true, out username, out password, out remember)) return;
        // previous is kept so the old session can be logged out once the new login succeeds, and
        // api stays untouched if that login fails.
        Api previous = api;
        Api next;
        if (!localHost) {
            next = new Api { Profile = api.Profile, ExpectedOrigin = api.ExpectedOrigin };
        } else {
            next = new Api(api.Profile.origin);
        }
        authenticating = true;
        object result = await next.Call("/api/login", new { username = username, password = password });
        next.Csrf = Api.Str(result, "csrf");
        authenticating = false;
        // When switching, the old session must end before the new one is adopted. A 401 from
        // logout means it had already expired and counts as confirmed. Any other failure logs out
        // and clears the new session, then aborts the switch.
        if (signedInUser != null) {
            bool unconfirmed = false;
            try {
                await previous.Call("/api/logout", new { });
            } catch (ApiFailure failure) {
                unconfirmed = failure.StatusCode != 401;
            } catch {
                unconfirmed = true;
            }
            if (unconfirmed) {
                try {
                    await next.Call("/api/logout", new { });
                } catch {
                }
                next.ClearSession();
                throw new Exception("旧账号退出未获确认，未切换账号。请刷新并确认连接后重试。");
            }
        }
        ClearIdentity();
        api = next;
        try {
            // The password is stored only if remember was chosen and no temporary-password change
            // is pending; otherwise any saved entry is removed. A vault error is reported but does
            // not undo the login.
            if (remember && !Convert.ToBoolean(Api.Obj(Api.Obj(result)["user"])["mustChange"])) {
                BusinessCredentialVault.SaveConfirmed(api.Profile.origin, username, password);
            } else {
                BusinessCredentialVault.Clear(api.Profile.origin, username);
            }
        } catch {
            MessageBox.Show(this, "业务登录成功，但系统密码保存设置未完成。当前业务会话保持正常。", "记住密码", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        password = null;
        if (localHost) {
            api.Profile.username = username;
        }
        sessionNotice = false;
        SetReferenceIdentity(Api.Obj(result)["user"]);
        // A temporary password stops projects from loading until it is changed in settings.
        if (Convert.ToBoolean(Api.Obj(Api.Obj(result)["user"])["mustChange"])) {
            RenderReferencePage();
            status.Text = "请先在设置中修改临时密码。";
            return;
        }
        await LoadProjects();
    }

    Func<Task> PasswordChange(TextBox old, TextBox next) {
        return async () => {
            // Origin and account are read before the password call so that the vault entry of the
            // account signed in at that point is the one cleared.
            string origin = api.Profile.origin;
            string account = Api.Str(signedInUser, "username");
            await CallForEditor("/api/password", new { old = old.Text, password = next.Text }, null);
            // The status message depends on the boolean result of Finish, which receives the vault
            // clearing and ClearIdentity.
            bool cleared = BusinessSessionLifecycle.Finish(true, () => BusinessCredentialVault.Clear(origin, account), ClearIdentity);
            status.Text = cleared ? "密码已修改，已清除本机保存的旧密码，请重新登录。" : "密码已修改并退出，但系统保存的旧密码未能清除。请取消记住并手动输入新密码。";
        };
    }
}
}
