/*
 * Records timing for one user-triggered load at a time, kept only in memory and guarded by a
 * single lock. Arm sets a flag that BeginOperation consumes to create the active operation. The
 * request callbacks attach transport and server-timing data to that operation. UiPrepared moves it
 * from active to pending, and a paint, a no-frame outcome, a new interaction or backgrounding then
 * finishes it into a rolling sample buffer. ClearContext bumps the epoch so handles still held by
 * callers stop matching. Report serializes the samples as JSON and Summary gives a short status
 * text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
namespace Engineering.Employee {
// Opt-in, memory-only read diagnostics.
internal static class LoadDiagnostics {
    /// <summary>
    /// MaxRequests caps how many requests are stored per operation; extra ones are still counted
    /// but mark it Truncated. MaxSamples is the size of the rolling sample buffer.
    /// </summary>
    internal const int MaxRequests = 32, MaxSamples = 4;
    /// <summary>
    /// Request categories; their numeric values are emitted as "kind" and line up with the
    /// requestKindLegend order in Report.
    /// </summary>
    const int Session = 0, Projects = 1, Diary = 2, Attachment = 3, Finance = 4, Other = 5, Device = 6;
    const int Read = 0, Head = 1, Write = 2;
    /// <summary>
    /// HeaderState values describing how the server-timing header parsed.
    /// </summary>
    const int NotPresent = 0, Present = 1, Malformed = 2, Inconsistent = 3;
    /// <summary>
    /// FrameState values set when an operation finishes; their numbers index frameStateLegend in
    /// Report.
    /// </summary>
    const int TimedOut = 2, Superseded = 3, Backgrounded = 4, Painted = 5, Unavailable = 6;
    static readonly object Sync = new object();
    /// <summary>
    /// sequence gives each operation an increasing Id. An operation is only Valid while its Epoch
    /// equals epoch, so incrementing epoch disowns every outstanding handle.
    /// </summary>
    static long sequence, epoch = 1;
    static bool armed;
    /// <summary>
    /// active collects requests from BeginOperation until UiPrepared, and pending then waits for a
    /// frame outcome; each slot holds at most one operation.
    /// </summary>
    static Operation active, pending;
    static readonly List<Operation> Samples = new List<Operation>();
    /// <summary>
    /// Start, First, Prepared and Observed are raw Stopwatch ticks. Paint stays -1 when no paint is
    /// recorded, and Num prints that as null.
    /// </summary>
    internal sealed class Operation { internal long Epoch, Id, Start, First, Prepared, Observed; internal bool HasFirst, UiReady, Success, Finished, Truncated, WriteSeen; internal int Started, InFlight, FrameState; internal double Paint = -1; internal readonly List<Request> Requests = new List<Request>(); }
    /// <summary>
    /// Server holds the five parsed server-timing values in header-name order, or null when absent
    /// or rejected.
    /// </summary>
    internal sealed class Request { internal Operation Operation; internal int Kind, Method, Status, HeaderState; internal long Start, End; internal bool Finished, Success; internal double[] Server; }
    internal static long Timestamp() { return Stopwatch.GetTimestamp(); }
    /// <summary>
    /// Converts a tick difference to milliseconds; for example, with a frequency of 10,000,000, a
    /// difference of 25,000 ticks gives 2.5.
    /// </summary>
    internal static double Elapsed(long before, long after) { return (after - before) * 1000.0 / Stopwatch.Frequency; }
    /// <summary>
    /// Fails while an operation is collecting requests; otherwise any pending operation is finished
    /// as Superseded before arming.
    /// </summary>
    internal static bool Arm() { lock (Sync) { if (active != null) return false; AbandonPending(Superseded); armed = true; return true; } }
    /// <summary>
    /// Returns null unless armed, and clears the flag, so each Arm yields at most one operation.
    /// </summary>
    internal static Operation BeginOperation() { lock (Sync) { if (!armed) return null; armed = false; AbandonPending(Superseded); active = new Operation { Epoch = epoch, Id = ++sequence, Start = Timestamp() }; return active; } }
    internal static void ActionSucceeded(Operation o) { lock (Sync) { if (Valid(o) && !o.Finished) o.Success = true; } }
    /// <summary>
    /// Check order decides overlaps: "/api/projects/7/diary" is Diary, not Projects, because the
    /// Contains tests run before the projects prefix test.
    /// </summary>
    internal static int Category(string path) {
        if (path == null) return Other;
        if (path.StartsWith("/api/login") || path.StartsWith("/api/logout") || path.StartsWith("/api/password") || path.StartsWith("/api/me")) return Session;
        if (path.Contains("/diary")) return Diary;
        if (path.Contains("/files") || path.Contains("/export") || path.Contains("/import")) return Attachment;
        if (path.Contains("/finance")) return Finance;
        if (path.StartsWith("/api/projects")) return Projects;
        if (path.StartsWith("/device/")) return Device;
        return Other;
    }
    internal static Request RequestStarted(string path, string method) {
        lock (Sync) {
            // Outside an active operation this returns null, and Live later ignores callbacks made
            // with that null.
            Operation o = active; if (!Valid(o) || o.Finished) return null;
            Request r = new Request { Operation = o, Kind = Category(path), Method = method == "GET" ? Read : method == "HEAD" ? Head : Write, Start = Timestamp() };
            // Started counts every request, including those past MaxRequests. Any method other
            // than GET or HEAD counts as a write.
            o.Started++; o.InFlight++; if (r.Method == Write) o.WriteSeen = true;
            if (!o.HasFirst) { o.HasFirst = true; o.First = r.Start; }
            // Requests past the cap are returned but not stored, so their outcome never reaches
            // the report.
            if (o.Requests.Count < MaxRequests) o.Requests.Add(r); else o.Truncated = true;
            return r;
        }
    }
    internal static void Response(Request r, int status, string header) {
        lock (Sync) {
            if (!Live(r)) return;
            // Status outside 100–599 becomes 0. Server and HeaderState are reset first, so a
            // repeated call cannot leave stale timing behind.
            r.Status = status >= 100 && status <= 599 ? status : 0; r.Server = null; r.HeaderState = NotPresent;
            if (header == null) return;
            if (header.Length > 512) { r.HeaderState = Malformed; return; }
            string[] names = { "gateway_before", "vpn_before", "business", "vpn_after", "gateway_total" };
            string[] parts = header.Split(',');
            // The header needs exactly five comma-separated "name;dur=value" terms, each known
            // name appearing once, in any order.
            if (parts.Length != names.Length) { r.HeaderState = Malformed; return; }
            bool[] seen = new bool[5]; double[] values = new double[5];
            foreach (string raw in parts) {
                // A mark of 0 or less rejects both a missing ";dur=" and an empty name.
                string term = raw.Trim(); int mark = term.IndexOf(";dur=", StringComparison.Ordinal);
                if (mark <= 0) { r.HeaderState = Malformed; return; }
                string name = term.Substring(0, mark), number = term.Substring(mark + 5); int index = Array.IndexOf(names, name);
                double v;
                // Each value must be 1–6 digits, a dot and one digit, at most 120000; "12.5"
                // passes, while "12" and "12.50" mark the header Malformed.
                if (index < 0 || seen[index] || !Regex.IsMatch(number, "^[0-9]{1,6}\\.[0-9]$") || !double.TryParse(number, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v) || double.IsInfinity(v) || double.IsNaN(v) || v < 0 || v > 120000) { r.HeaderState = Malformed; return; }
                seen[index] = true; values[index] = v;
            }
            // gateway_total may fall short of the four parts by at most 0.3 ms. Parts summing to
            // 15.0 pass with a total of 14.8 (14.8+0.3 ≥ 15.0) and are Inconsistent at 14.6.
            double sum = values[0] + values[1] + values[2] + values[3];
            if (values[4] + 0.3 < sum) { r.HeaderState = Inconsistent; return; }
            r.Server = values; r.HeaderState = Present;
        }
    }
    internal static void RequestSucceeded(Request r) { lock (Sync) { if (Live(r)) r.Success = true; } }
    internal static void RequestFinished(Request r) {
        // The Finished check in Live makes a second call a no-op, so InFlight is decremented once
        // per request.
        lock (Sync) { if (!Live(r)) return; r.Finished = true; r.End = Timestamp(); r.Operation.InFlight--; }
    }
    internal static void UiPrepared(Operation o) {
        // Applies only to the current active operation; emptying the active slot lets Arm succeed
        // again while this one waits for a frame.
        lock (Sync) { if (!Valid(o) || o.Finished || !ReferenceEquals(active, o)) return; o.UiReady = true; o.Prepared = Timestamp(); active = null; pending = o; }
    }
    internal static bool IsPending(Operation o) { lock (Sync) return Valid(o) && !o.Finished && ReferenceEquals(pending, o); }
    internal static void PaintObserved(Operation o, double milliseconds) {
        // Non-finite, negative or over-120000 durations are ignored and leave the operation
        // pending for another outcome.
        lock (Sync) { if (!IsPending(o) || double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) || milliseconds < 0 || milliseconds > 120000) return; o.Paint = milliseconds; Finish(o, Painted); }
    }
    /// <summary>
    /// Any reason outside TimedOut through Unavailable is recorded as Unavailable.
    /// </summary>
    internal static void NoFrame(Operation o, int reason) { lock (Sync) { if (IsPending(o)) Finish(o, reason >= TimedOut && reason <= Unavailable ? reason : Unavailable); } }
    internal static void BeforeInteraction() { lock (Sync) AbandonPending(Superseded); }
    /// <summary>
    /// Finishes an unprepared active operation and a pending one as Backgrounded, then drops any
    /// arming.
    /// </summary>
    internal static void Background() {
        lock (Sync) {
            if (active != null) Finish(active, Backgrounded);
            AbandonPending(Backgrounded);
            armed = false;
        }
    }
    internal static void ClearContext() {
        // Operations are marked Finished directly instead of through Finish, so they never enter
        // Samples; the epoch increment makes their handles fail Valid.
        lock (Sync) { epoch++; armed = false; if (active != null) active.Finished = true; if (pending != null) pending.Finished = true; active = null; pending = null; Samples.Clear(); }
    }
    internal static string Report() {
        lock (Sync) {
            StringBuilder s = new StringBuilder("{\"kind\":\"employee-load-check\",\"schema\":1,\"platform\":\"windows\",\"appVersion\":\"" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + "\",\"memoryOnly\":true,\"coldWarmClassification\":\"operator-required\",\"fullPageRenderClaimed\":false,\"serverMetricOrder\":[\"gateway_before\",\"vpn_before\",\"business\",\"vpn_after\",\"gateway_total\"],\"outsideGatewayMeaning\":\"network-and-client-queue-not-render\",\"frameStateLegend\":[\"pending\",\"android-system-frame\",\"timeout\",\"superseded\",\"background\",\"windows-paint-dispatch\",\"unavailable\"],\"requestKindLegend\":[\"session\",\"projects\",\"diary\",\"attachment\",\"finance\",\"other\",\"device\"],\"samples\":[");
            for (int i = 0; i < Samples.Count; i++) {
                if (i > 0) s.Append(',');
                Operation o = Samples[i]; bool all = true;
                // Every stored request must have finished and succeeded; unstored requests are
                // covered by the Truncated test below.
                foreach (Request r in o.Requests) if (!r.Finished || !r.Success) all = false;
                // A read sample is complete only if the UI was prepared, the action succeeded, no
                // write or truncation occurred, nothing was still in flight and the frame was not
                // superseded or backgrounded.
                bool complete = o.UiReady && o.Success && all && !o.Truncated && !o.WriteSeen && o.Started > 0 && o.InFlight == 0 && o.FrameState != Superseded && o.FrameState != Backgrounded;
                // operationMs runs from BeginOperation to Finish; workerQueueMs is always emitted
                // as null.
                s.Append("{\"id\":").Append(o.Id).Append(",\"readSampleComplete\":").Append(Flag(complete)).Append(",\"actionSucceeded\":").Append(Flag(o.Success)).Append(",\"writeSeen\":").Append(Flag(o.WriteSeen)).Append(",\"truncated\":").Append(Flag(o.Truncated)).Append(",\"requestCount\":").Append(o.Started).Append(",\"inFlightAtObservation\":").Append(o.InFlight).Append(",\"operationMs\":").Append(Num(Elapsed(o.Start, o.Observed))).Append(",\"workerQueueMs\":null,\"firstRequestToUiPreparedMs\":").Append(o.HasFirst && o.UiReady ? Num(Elapsed(o.First, o.Prepared)) : "null").Append(",\"frameObservationState\":").Append(o.FrameState).Append(",\"windowPaintDispatchMs\":").Append(Num(o.Paint)).Append(",\"requests\":[");
                for (int ri = 0; ri < o.Requests.Count; ri++) {
                    if (ri > 0) s.Append(',');
                    // Unfinished requests get transport -1, which Num prints as null.
                    Request r = o.Requests[ri]; double transport = r.Finished ? Elapsed(r.Start, r.End) : -1; s.Append("{\"kind\":").Append(r.Kind).Append(",\"method\":").Append(r.Method).Append(",\"status\":").Append(r.Status).Append(",\"success\":").Append(Flag(r.Success && r.Finished)).Append(",\"transportMs\":").Append(Num(transport)).Append(",\"serverTimingState\":").Append(r.HeaderState).Append(",\"serverMs\":");
                    if (r.Server == null) s.Append("null"); else { s.Append('['); for (int v = 0; v < 5; v++) { if (v > 0) s.Append(','); s.Append(Num(r.Server[v])); } s.Append(']'); }
                    // Server time may exceed transport by up to 1 ms. Outside time is transport
                    // minus gateway_total, floored at 0; transport 40.0 with gateway_total 32.5
                    // gives 7.5.
                    s.Append(",\"serverDurationFitsTransport\":").Append(r.Server != null && r.Finished ? Flag(r.Server[4] <= transport + 1) : "null").Append(",\"outsideGatewayMs\":").Append(r.Server != null && r.Finished && r.Server[4] <= transport + 1 ? Num(Math.Max(0, transport - r.Server[4])) : "null").Append('}');
                }
                s.Append("]}");
            }
            return s.Append("]}").ToString();
        }
    }
    /// <summary>
    /// Returns a status message for the in-progress, armed and no-sample states, or else describes
    /// the newest sample.
    /// </summary>
    internal static string Summary() {
        lock (Sync) {
            if (active != null || pending != null) return "正在采样或等待界面更新，请稍后查看。";
            if (armed) return "已准备采样下一次操作。请正常打开或刷新一个页面。";
            if (Samples.Count == 0) return "尚未采样。开始后正常打开或刷新一个页面即可；不会自动发起业务操作。";
            Operation o = Samples[Samples.Count - 1];
            return "最近一次：" + o.Started + " 次请求；请求至界面准备 " + (o.HasFirst && o.UiReady ? Num(Elapsed(o.First, o.Prepared)) : "未知") + " 毫秒。" + (o.FrameState == Painted ? "主窗口绘制消息处理 " + Num(o.Paint) + " 毫秒；不代表所有子控件已显示。" : "没有取得可对应的窗口绘制消息。") + (o.WriteSeen ? "本次含写入，不用于只读加载对照。" : "") + ((o.Truncated || o.InFlight > 0) ? "样本不完整。" : "") + "\r\n耗时仅供定位；冷/热启动、同一账号、页面、数据量和网络仍需分别确认。结果仅留内存，退出账号或应用后清除。";
        }
    }
    static void AbandonPending(int reason) { if (pending != null) Finish(pending, reason); }
    /// <summary>
    /// Finishing is idempotent through Finished. It stamps Observed, empties whichever slot held
    /// the operation and appends it to Samples.
    /// </summary>
    static void Finish(Operation o, int reason) {
        if (!Valid(o) || o.Finished) return;
        o.Finished = true; o.Observed = Timestamp(); o.FrameState = reason;
        if (ReferenceEquals(active, o)) active = null; if (ReferenceEquals(pending, o)) pending = null;
        // Drops the oldest samples first, keeping the newest MaxSamples.
        Samples.Add(o); while (Samples.Count > MaxSamples) Samples.RemoveAt(0);
    }
    static bool Valid(Operation o) { return o != null && o.Epoch == epoch; }
    static bool Live(Request r) { return r != null && Valid(r.Operation) && !r.Operation.Finished && !r.Finished; }
    /// <summary>
    /// Values that are non-finite or outside 0–300000 become JSON null; the rest print with one
    /// decimal in invariant culture.
    /// </summary>
    static string Num(double n) { return !double.IsNaN(n) && !double.IsInfinity(n) && n >= 0 && n <= 300000 ? n.ToString("0.0", CultureInfo.InvariantCulture) : "null"; }
    static string Flag(bool v) { return v ? "true" : "false"; }
}
}
