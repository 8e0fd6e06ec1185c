/*
 * Keeps a WinForms window alive in the system tray and lets a later launch by the same user bring
 * that window back instead of starting a second copy. ClientInstance takes a named mutex keyed by
 * product, user and session. In the owning process, ClientTray listens on a named pipe for the
 * five ASCII bytes "SHOW\n", restores the window and answers with one byte of value 1, which
 * TryShow in the other process waits for. Close-box, tray-menu and Request calls all pass through
 * the same pending, blocked and confirmed checks before reaching the CloseFlow object. Listening
 * starts only once the window is shown, and FormClosed disposes the tray.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Engineering.ClientUi {
    internal enum CloseChoice { Cancel, Hide, Exit }

    internal sealed class ClientTray : IDisposable {
        private readonly Form window;
        private readonly Action<string> status;
        private readonly Func<bool> blocked;
        private readonly Func<Task<bool>> exit;
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip menu;
        private readonly string pipeName;
        private NamedPipeServerStream pipe;
        private bool disposed;
        private Rectangle bounds;
        private readonly CloseFlow flow;

        /// <summary>
        /// The window's starting bounds become the first fallback that Restore uses when the window
        /// ends up off screen.
        /// </summary>
        internal ClientTray(Form window, string title, string pipeName, Func<bool> blocked, Func<Task<bool>> exit, Action<string> status, string exitHint) {
            this.window = window; this.status = status; this.blocked = blocked; this.exit = exit; this.pipeName = pipeName;
            bounds = window.Bounds;
            flow = new CloseFlow(blocked, Hide, () => window.Close(), exit);
            menu = new ContextMenuStrip();
            menu.Items.Add("打开" + title, null, delegate { RestoreSafely(); });
            menu.Items.Add("收起到托盘", null, async delegate { await Request(CloseChoice.Hide); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("直接退出" + title, null, async delegate { await Request(CloseChoice.Exit); });
            tray = new NotifyIcon {
                Icon = window.Icon,
                Text = "工程协同 · " + title,
                ContextMenuStrip = menu,
                Visible = true
            };
            tray.DoubleClick += delegate { RestoreSafely(); };
            // The handler is async void, so e.Cancel must be set before the first await; set
            // later, the close would already have gone ahead.
            window.FormClosing += async (s, e) => {
                if (flow.ExitConfirmed) return;
                e.Cancel = true;
                if (flow.RequestPending) { status("正在等待正常退出结果，请勿重复退出；窗口和连接保持不变。"); return; }
                if (blocked()) { status("操作或编辑尚未完成，请先保存或取消当前编辑；窗口和连接保持不变。"); return; }
                // Closes the user did not start, such as system shutdown or Application.Exit, only
                // get a status message and never open the close dialog.
                if (e.CloseReason != CloseReason.UserClosing) { status("请先使用正常退出操作；未确认的操作不会被强行中断。"); return; }
                await Request(ClientDialogs.Close(window, "关闭工程协同 · " + title, exitHint));
            };
            window.FormClosed += delegate { Dispose(); };
            window.Shown += delegate { Listen(); };
        }

        internal async Task Request(CloseChoice choice) {
            if (choice == CloseChoice.Cancel) return;
            // Exiting from the tray first brings the window back, and stops if that cannot be
            // confirmed.
            if (choice == CloseChoice.Exit && !window.Visible && !RestoreSafely()) return;
            if (flow.RequestPending) { status("正在等待正常退出结果，请勿重复退出；窗口和连接保持不变。"); return; }
            if (blocked()) { status("操作或编辑尚未完成，请先保存或取消当前编辑；窗口和连接保持不变。"); return; }
            try {
                if (choice == CloseChoice.Exit) status("正在退出员工端，按你的选择处理保存的密码；服务器注销只发送一次，网络等待最长约8秒。");
                await flow.Request(choice);
                // If Request returns without ExitConfirmed being set, the exit is treated as
                // cancelled or unfinished and nothing is forced.
                if (choice == CloseChoice.Exit && !flow.ExitConfirmed) status("正常退出尚未完成或已取消；窗口和会话已保留，未强制退出。");
            } catch (Exception ex) {
                RestoreSafely();
                // The error text is flattened to one line and cut to at most 300 characters so it
                // fits the status line.
                string message = (ex.Message ?? "原因未确认").Replace("\r", " ").Replace("\n", " ");
                if (message.Length > 300) message = message.Substring(0, 300);
                status("正常退出未确认：" + message + " 窗口和托盘已保留，未强制退出或自动重试。");
            }
        }

        private void Hide() {
            // Bounds are only saved while the window is Normal and visible, so a minimized or
            // off-screen rectangle never becomes the place the window is restored to.
            if (window.WindowState == FormWindowState.Normal && OnScreen(window.Bounds)) bounds = window.Bounds;
            window.Hide();
            window.ShowInTaskbar = false;
        }
        internal bool Restore() {
            if (disposed || window.IsDisposed || flow.ExitConfirmed) return false;
            window.ShowInTaskbar = true;
            window.Show();
            window.WindowState = FormWindowState.Normal;
            // If neither the current nor the saved bounds are on screen, the window is clipped to
            // the primary work area and centred; for example, 800x600 in a 1920x1040 area goes to
            // left 560, top 220.
            if (!OnScreen(window.Bounds)) {
                if (OnScreen(bounds)) window.Bounds = bounds;
                else {
                    Rectangle area = Screen.PrimaryScreen.WorkingArea;
                    int width = Math.Min(window.Width, area.Width), height = Math.Min(window.Height, area.Height);
                    window.Bounds = new Rectangle(area.Left + Math.Max(0, (area.Width - width) / 2), area.Top + Math.Max(0, (area.Height - height) / 2), width, height);
                }
            }
            window.Activate();
            // Reports success only if the window really ended up visible, not minimized and on
            // some screen.
            return window.Visible && window.WindowState != FormWindowState.Minimized && OnScreen(window.Bounds);
        }
        private bool RestoreSafely() {
            // Any exception from Restore counts as a failure, which reports a status message and
            // returns false.
            try { if (Restore()) return true; } catch { }
            status("原窗口恢复未确认，请使用托盘重试；未新建窗口或修改连接。"); return false;
        }
        private static bool OnScreen(Rectangle rectangle) {
            foreach (Screen screen in Screen.AllScreens) {
                Rectangle view = Rectangle.Intersect(rectangle, screen.WorkingArea);
                // A rectangle counts as on screen only if it overlaps some working area by at
                // least 160x80; a window with 100 pixels showing counts as off screen.
                if (view.Width >= 160 && view.Height >= 80) return true;
            }
            return false;
        }
        /// <summary>
        /// Serves one connection at a time. After a clean connection it waits for the next one
        /// straight away; after an error it pauses 250 ms before trying again. Disposing the pipe
        /// ends a pending wait, and the disposed flag ends the loop. The byte 1 is only written
        /// after a valid message and a confirmed restore.
        /// </summary>
        private async void Listen() {
            while (!disposed) {
                bool failed = false;
                try {
                    using (pipe = ClientInstance.Server(pipeName)) {
                        await pipe.WaitForConnectionAsync();
                        if (await ClientInstance.ReadShow(pipe, 1500) && RestoreSafely()) { pipe.WriteByte(1); pipe.Flush(); }
                    }
                } catch {
                    if (disposed) break;
                    failed = true;
                } finally { pipe = null; }
                if (!failed) continue;
                await Task.Delay(250);
            }
        }
        /// <summary>
        /// Safe to call more than once; only the first call releases the pipe, tray icon and menu.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            disposed = true;
            if (pipe != null) pipe.Dispose();
            tray.Visible = false; tray.Dispose(); menu.Dispose();
        }
    }

    internal sealed class ClientInstance : IDisposable {
        private readonly Mutex mutex;
        internal readonly string PipeName;
        internal bool Owned { get; private set; }
        /// <summary>
        /// Keying by user and session id keeps separate users and sessions from sharing one
        /// instance, and the mutex also lies in the session-local namespace.
        /// </summary>
        internal ClientInstance(string product) { string userSession = UserKey() + "-" + Process.GetCurrentProcess().SessionId; PipeName = "EngineeringClientShow-" + product + "-" + userSession;
            bool created; mutex = new Mutex(true, "Local\\EngineeringClient-" + product + "-" + userSession, out created);
            // Mono's named mutexes are not shared between processes; there a first window that
            // answers on the pipe owns the instance.
            Owned = created && !(Type.GetType("Mono.Runtime") != null && TryShow(PipeName)); }
        /// <summary>
        /// The user's SID; Mono has none (NotImplementedException), so the account name keys the user there.
        /// </summary>
        internal static string UserKey() { try { return WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { return "name-" + Environment.UserName; } }
        /// <summary>
        /// The show pipe, closed to other users; where the platform has no pipe ACL (Mono), a plain one.
        /// </summary>
        internal static NamedPipeServerStream Server(string name) {
            // Only not-implemented and not-supported errors fall back to a pipe with no ACL; any
            // other error reaches the caller, which in Listen leads to a retry.
            try { return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 256, 256, UserSecurity()); }
            catch (Exception error) when (error is NotImplementedException || error is PlatformNotSupportedException) { return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 256, 256); }
        }
        /// <summary>
        /// Inheritance is turned off and no inherited rules are kept, so the current user's SID is
        /// the only account granted read and write.
        /// </summary>
        internal static PipeSecurity UserSecurity() { PipeSecurity result = new PipeSecurity(); result.SetAccessRuleProtection(true, false); result.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow)); return result; }
        /// <summary>
        /// Reads exactly five bytes. The timeout applies to each read separately, so the total wait
        /// can be longer. End of stream or a timeout returns false.
        /// </summary>
        internal static async Task<bool> ReadShow(Stream stream, int timeout) { byte[] buffer = new byte[5]; int received = 0;
            while (received < buffer.Length) { Task<int> read = stream.ReadAsync(buffer, received, buffer.Length - received); Task first = await Task.WhenAny(read, Task.Delay(timeout));
                // The abandoned read keeps running, and this continuation observes its exception
                // so that it is not left unobserved.
                if (first != read) { read.ContinueWith(t => GC.KeepAlive(t.Exception), TaskContinuationOptions.OnlyOnFaulted); return false; } int n = await read; if (n == 0) return false; received += n; }
            return Encoding.ASCII.GetString(buffer) == "SHOW\n"; }
        /// <summary>
        /// Connecting and waiting for the reply each allow up to 1500 ms. The call returns true
        /// only when exactly one byte of value 1 comes back, and any exception gives false.
        /// </summary>
        internal static bool TryShow(string name) { try { using (NamedPipeClientStream p = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous)) {
                    p.Connect(1500); byte[] m = Encoding.ASCII.GetBytes("SHOW\n"); p.Write(m, 0, m.Length); p.Flush();
                    byte[] ack = new byte[1]; Task<int> read = p.ReadAsync(ack, 0, 1);
            if (!read.Wait(1500)) { read.ContinueWith(t => GC.KeepAlive(t.Exception), TaskContinuationOptions.OnlyOnFaulted); return false; }
            return read.Result == 1 && ack[0] == 1; } } catch { return false; } }
        /// <summary>
        /// Releases only when the mutex is owned, because releasing a mutex the thread does not
        /// hold throws.
        /// </summary>
        public void Dispose() { if (Owned) { mutex.ReleaseMutex(); Owned = false; } mutex.Dispose(); }
    }

    internal enum UnsavedChoice { Cancel, Save, Discard }
}
