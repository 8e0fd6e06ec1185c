/*
 * Starts the private network management program from the install directory. Each failure becomes a
 * PrivateNetworkLaunchFailure that carries a short code and user guidance. Open checks that the
 * file exists, launches it and releases the process handle. Any other exception goes to Describe,
 * which classifies it first by native Windows error code, then by exception type, with
 * START_FAILED as the fallback.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace Engineering.Employee {
internal sealed class PrivateNetworkLaunchFailure : Exception {
    internal readonly string Code;
    /// <summary>
    /// The message ends with the code in full-width parentheses, and Code keeps the code
    /// separately.
    /// </summary>
    internal PrivateNetworkLaunchFailure(string code, string guidance) : base(guidance + "（" + code + "）") { Code = code; }
}

internal static class PrivateNetworkLauncher {
    internal const string FileName = "EngineeringNetwork.exe";

    internal static void Open(string baseDirectory) {
        Open(baseDirectory, File.Exists, Process.Start);
    }

    /// <summary>
    /// The existence check and the launch are passed in as delegates. The one-argument overload
    /// supplies File.Exists and Process.Start.
    /// </summary>
    internal static void Open(string baseDirectory, Func<string, bool> exists, Func<string, Process> launch) {
        try {
            var target = Path.Combine(baseDirectory, FileName);
            if (!exists(target)) throw Failure("TARGET_UNAVAILABLE", "私人网络管理程序不存在或当前用户无法访问。请先检查正式员工端安装目录；若文件缺失，由管理员使用已核验的安装包修复。不要重复点击。");
            var process = launch(target);
            // A null process counts as an unconfirmed start, not as success.
            if (process == null) throw Failure("START_NOT_CONFIRMED", "Windows 未返回可确认的启动结果。请先检查任务栏和托盘是否已有私人网络窗口；确认结果后再操作，不要连续点击。");
            // Dispose releases only the handle held by this Process object; the launched program
            // keeps running.
            process.Dispose();
        } catch (PrivateNetworkLaunchFailure) {
            throw;
        } catch (Exception error) {
            throw Describe(error);
        }
    }

    internal static PrivateNetworkLaunchFailure Describe(Exception error) {
        var win = error as Win32Exception;
        if (win != null) {
            // Only the listed native codes get a specific failure. Any other Win32 error falls
            // through to the exception-type checks below.
            switch (win.NativeErrorCode) {
            case 1223: return Failure("AUTHORIZATION_CANCELLED", "Windows 授权已取消，私人网络设置没有完成启动。需要使用时请从正式安装目录重新打开，并由本人确认系统授权。");
            case 740: return Failure("OWNER_AUTHORIZATION_REQUIRED", "私人网络设置需要本人确认 Windows 管理员授权。请从正式安装目录手动打开 EngineeringNetwork.exe 并确认系统授权；员工端不会自动提权。");
            case 2: case 3: return Failure("TARGET_UNAVAILABLE", "Windows 找不到私人网络管理程序或安装目录。请检查正式安装目录，由管理员使用已核验的安装包修复。");
            case 5: return Failure("ACCESS_DENIED", "Windows 拒绝启动私人网络设置。请检查当前用户对正式程序的访问权限；由管理员处理具体限制，不要放宽整个目录权限。");
            case 193: case 216: return Failure("PROGRAM_INCOMPATIBLE", "私人网络管理程序损坏或不适用于当前 Windows。请由管理员使用匹配当前系统、已核验的正式安装包修复。");
            case 126: return Failure("DEPENDENCY_UNAVAILABLE", "Windows 无法加载私人网络管理程序的必要组件。请由管理员检查正式安装资源并用已核验安装包修复。");
            case 1260: return Failure("SYSTEM_POLICY_BLOCKED", "系统策略禁止启动私人网络设置。请联系设备管理员核对应用限制；不要关闭安全策略。处理后可重新检测。");
            }
        }
        if (error is UnauthorizedAccessException || error is SecurityException) return Failure("ACCESS_DENIED", "当前用户无权访问或启动私人网络设置。请联系设备管理员核对正式程序的具体权限，保留现有安全策略。");
        if (error is FileNotFoundException || error is DirectoryNotFoundException) return Failure("TARGET_UNAVAILABLE", "私人网络管理程序或安装目录已不可用。请检查正式安装目录，由管理员使用已核验的安装包修复。");
        return Failure("START_FAILED", "私人网络设置未完成启动。请先检查任务栏和托盘；若没有窗口，请联系管理员核对正式程序、系统事件及权限，修复后再试。");
    }

    private static PrivateNetworkLaunchFailure Failure(string code, string guidance) {
        return new PrivateNetworkLaunchFailure(code, guidance);
    }
}}
