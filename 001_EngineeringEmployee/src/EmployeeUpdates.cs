/*
 * Shows a top-of-window banner when a newer release is offered and lets the user download it or
 * snooze the notice. The form's Shown, Activated and timer events, plus manual requests, call
 * Check, which fetches a small JSON manifest and asks UpdateOffer to turn it into an offer.
 * RefreshBanner decides visibility from that offer, the window state, the host's canShow callback
 * and the snooze key and expiry stored in a local notice.json. Dispose runs when the form closes;
 * it unhooks events and cancels any fetch in flight.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Engineering.Employee
{
    public sealed class Row
    {
        public object Data;
        public string Label;
        /// <summary>
        /// ToString returns Label, so any control that shows this object through ToString displays
        /// the label.
        /// </summary>
        public override string ToString() { return Label; }
    }

    internal sealed class EmployeeUpdates : IDisposable
    {
        private readonly Form owner;
        private readonly Func<bool> mayShow;
        private readonly System.Windows.Forms.Timer timer;
        private readonly Panel banner;
        private readonly Label title;
        private readonly Button download;
        private readonly Button later;
        private readonly string current;
        private readonly string preferencePath;
        private bool checking;
        private bool disposed;
        private DateTime lastAttempt = DateTime.MinValue;
        private CancellationTokenSource active;
        private UpdateOffer offer;
        private string deferredKey = "";
        private long deferredUntil;
        /// <summary>
        /// Field names are lower case so they match the JSON property names written to and read
        /// from notice.json.
        /// </summary>
        public sealed class NoticePreference { public string key; public long until; }
        internal EmployeeUpdates(Form form, Func<bool> canShow)
        {
            owner = form;
            mayShow = canShow;
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            current = version.Major + "." + version.Minor + "." + version.Build;
            preferencePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EngineeringEmployeeUpdates", "notice.json");
            try
            {
                // Files larger than 2048 bytes are skipped, and any read or parse failure leaves
                // the snooze empty, so the banner can still show.
                if (File.Exists(preferencePath) && new FileInfo(preferencePath).Length <= 2048)
                {
                    NoticePreference preference = new JavaScriptSerializer().Deserialize<NoticePreference>(File.ReadAllText(preferencePath));
                    deferredKey = preference.key ?? "";
                    deferredUntil = preference.until;
                }
            }
            catch { }
            banner = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.FromArgb(232, 242, 255), Padding = new Padding(18, 8, 18, 8), Visible = false };
            title = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(19, 47, 71), AutoEllipsis = true };
            download = new Button { Text = "下载更新", Dock = DockStyle.Right, Width = 112 };
            later = new Button { Text = "稍后提醒", Dock = DockStyle.Right, Width = 100 };
            banner.Controls.Add(title); banner.Controls.Add(later); banner.Controls.Add(download);
            // SendToBack keeps the banner docked at the very top, above the form's other docked
            // controls.
            owner.Controls.Add(banner); banner.SendToBack();
            download.Click += (s, e) => { Download(); };
            later.Click += (s, e) => { Defer(); };
            timer = new System.Windows.Forms.Timer { Interval = 30000 };
            // Fires every 30 seconds, but Check throttles automatic fetches to one every 5
            // minutes.
            timer.Tick += (s, e) => { RefreshBanner(); Check(false); };
            owner.Shown += Shown;
            owner.Activated += Activated;
            owner.FormClosed += Closed;
            timer.Start();
        }
        private void Shown(object sender, EventArgs e) { Check(false); }
        private void Activated(object sender, EventArgs e) { RefreshBanner(); Check(false); }
        private void Closed(object sender, FormClosedEventArgs e) { Dispose(); }
        private bool Visible()
        {
            return !disposed && !owner.IsDisposed && owner.Visible && owner.WindowState != FormWindowState.Minimized;
        }
        internal async void Check(bool manual)
        {
            // The checking flag stops overlapping fetches. Automatic calls are skipped if the
            // window is hidden or minimized, or if the last attempt was under 5 minutes ago.
            // Manual calls skip only the throttle.
            if (checking || !Visible() || !manual && DateTime.UtcNow - lastAttempt < TimeSpan.FromMinutes(5)) return;
            checking = true;
            lastAttempt = DateTime.UtcNow;
            active = new CancellationTokenSource();
            // A fetch that has not finished within 10 seconds is cancelled. Dispose can also
            // cancel it early.
            active.CancelAfter(10000);
            try
            {
                string text = await Fetch(active.Token);
                // Dispose may have run during the await, so the controls must not be touched after
                // that.
                if (disposed) return;
                offer = UpdateOffer.Parse(text, current);
                RefreshBanner();
                if (manual)
                {
                    // The code treats a null offer as meaning no newer version. A manual check
                    // that finds an offer clears the snooze in memory only, so the banner appears
                    // again even if it was deferred.
                    if (offer == null) MessageBox.Show(owner, "当前已是最新员工端（" + current + "）。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else { deferredKey = ""; deferredUntil = 0; RefreshBanner(); }
                }
            }
            catch { if (manual && !disposed) MessageBox.Show(owner, "暂时无法检查更新，请稍后重试。当前工作可以继续。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            finally { checking = false; if (active != null) { active.Dispose(); active = null; } }
        }
        private static async Task<string> Fetch(CancellationToken cancellation)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(UpdateOffer.ManifestUrl);
            request.Method = "GET";
            // Redirects are not followed, so a 3xx response fails the status check below.
            request.AllowAutoRedirect = false;
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.Accept = "application/json";
            request.UserAgent = "EngineeringEmployee-UpdateCheck";
            request.Headers["Cache-Control"] = "no-cache";
            using (CancellationTokenRegistration registration = cancellation.Register(() => request.Abort()))
            using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
            {
                // ContentLength is -1 when the server sends no length, which passes this check.
                // The streaming loop below enforces the same 64 KiB cap.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 65536) throw new IOException("UPDATE_HTTP");
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[4096];
                    int read;
                    while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, cancellation)) > 0)
                    {
                        // Exactly 65536 bytes, which is 16 full chunks of 4096, are accepted. One
                        // more byte throws.
                        if (buffer.Length + read > 65536) throw new IOException("UPDATE_LIMIT");
                        buffer.Write(chunk, 0, read);
                    }
                    // The decoder is created to throw on invalid UTF-8 bytes. That exception
                    // reaches Check's catch like any other fetch failure.
                    return new UTF8Encoding(false, true).GetString(buffer.ToArray());
                }
            }
        }
        private void RefreshBanner()
        {
            if (disposed) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Hidden unless there is an offer, the window is visible, the host allows it and
            // UpdateOffer.Deferred reports no active snooze for the current time.
            banner.Visible = offer != null && Visible() && mayShow() && !UpdateOffer.Deferred(offer, deferredKey, deferredUntil, now);
            if (offer != null) title.Text = "员工端有新版本 " + offer.Version + "，当前为 " + current + "。保存并正常退出后，解压运行“安装或更新.exe”，原桌面入口会指向新版。";
        }
        private void Defer()
        {
            if (offer == null) return;
            deferredKey = offer.Key;
            // Snoozes this offer's key for 12 hours from now, stored as Unix milliseconds. The
            // value is saved to disk so it lasts across restarts, and a failed write keeps only
            // the in-memory snooze.
            deferredUntil = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeMilliseconds();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(preferencePath));
                File.WriteAllText(preferencePath, new JavaScriptSerializer().Serialize(new NoticePreference { key = deferredKey, until = deferredUntil }), new UTF8Encoding(false));
            }
            catch { }
            RefreshBanner();
        }
        private void Download()
        {
            if (offer == null || !mayShow()) return;
            // UseShellExecute hands the URL to the system's default handler. If that fails, a
            // message box tells the user to download the update manually.
            try { Process.Start(new ProcessStartInfo(offer.DownloadUrl) { UseShellExecute = true }); }
            catch { MessageBox.Show(owner, "请打开官网 dalbera.cn 下载员工端更新。", "下载更新"); }
        }
        public void Dispose()
        {
            // Safe to call more than once. Form closing calls it, and callers may too.
            if (disposed) return;
            disposed = true;
            timer.Stop(); timer.Dispose();
            owner.Shown -= Shown; owner.Activated -= Activated; owner.FormClosed -= Closed;
            // Cancelling makes the pending fetch in Check throw. Check's finally then disposes the
            // token source, and no message box appears because disposed is already set.
            if (active != null) active.Cancel();
        }
    }
}
