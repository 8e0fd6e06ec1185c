using System;
using System.Threading;
using System.Threading.Tasks;

namespace Engineering.Employee
{
    // Timeout cancellation keeps the logout request from staying detached
    // after the process is allowed to continue shutdown.
    internal static class ApplicationExitLifecycle
    {
        internal const int LogoutWaitMs = 8000;

        /// <summary>
        /// A null forget means the exit was cancelled, so nothing is cleared and waitMs is not
        /// checked. Otherwise waitMs must be 1 to LogoutWaitMs.
        /// </summary>
        internal static async Task<Result> Run(
            bool hasSession,
            bool? forget,
            Func<CancellationToken, Task<bool>> logoutOnce,
            Action clearSaved,
            Action clearLocal,
            int waitMs = LogoutWaitMs)
        {
            Result result = new Result();
            if (!forget.HasValue)
            {
                result.Cancelled = true;
                return result;
            }
            if (waitMs < 1 || waitMs > LogoutWaitMs) throw new ArgumentOutOfRangeException("waitMs");

            // "Forget" applies to the requested session credential, not to whether
            // this process currently holds a service session. A stale/failed process
            // session must still clear a saved password the human explicitly chose to
            // forget.
            result.SavedPasswordChoiceApplied = !forget.Value;

            if (hasSession)
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource())
                {
                    Task<bool> logout = null;
                    try
                    {
                        // A throw from logoutOnce, or a null task, lands in the catch and is
                        // recorded as unconfirmed.
                        logout = logoutOnce(timeout.Token);
                        if (logout == null) throw new InvalidOperationException("EXIT_LOGOUT_TASK_REQUIRED");
                        // The delay shares the timeout token, so cancelling it in finally also
                        // ends the timer. Awaiting the winning logout rethrows its fault into the
                        // catch.
                        Task delay = Task.Delay(waitMs, timeout.Token);
                        // Both waits resume on the caller's context, so the clear callbacks that
                        // touch the window run on the UI thread after a remote wait too.
                        Task winner = await Task.WhenAny(logout, delay);
                        if (winner == logout)
                        {
                            result.RemoteLogoutConfirmed = await logout;
                            if (!result.RemoteLogoutConfirmed) result.FailureCode = "REMOTE_LOGOUT_UNCONFIRMED";
                        }
                        else
                        {
                            result.RemoteWaitExpired = true;
                            result.FailureCode = "REMOTE_LOGOUT_WAIT_EXPIRED";
                        }
                    }
                    catch (Exception)
                    {
                        result.FailureCode = "REMOTE_LOGOUT_UNCONFIRMED";
                    }
                    finally
                    {
                        // Bound every outstanding child request by the same exit
                        // deadline.
                        try { timeout.Cancel(); } catch { }
                        // Faults of a request still running are observed, so they never surface as
                        // unobserved task exceptions.
                        if (logout != null && !logout.IsCompleted)
                        {
                            result.RemoteRequestCleanupUnconfirmed = true;
                            logout.ContinueWith(t => { var ignored = t.Exception; }, CancellationToken.None,
                                TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
                        }
                    }
                }
            }
            else result.RemoteLogoutConfirmed = true;  // no authenticated remote session existed

            try
            {
                if (forget.Value)
                {
                    clearSaved();
                    result.SavedPasswordCleared = true;
                    result.SavedPasswordChoiceApplied = true;
                }
            }
            catch
            {
                result.SavedPasswordCleared = false;
                result.SavedPasswordChoiceApplied = false;
            }
            // Local clearing runs even if forgetting failed. Its failure overwrites any remote
            // FailureCode, and a saved-password failure sets no code.
            try
            {
                clearLocal();
                result.LocalSessionCleared = true;
            }
            catch
            {
                result.LocalSessionCleared = false;
                result.FailureCode = "LOCAL_SESSION_CLEAR_FAILED";
            }
            return result;
        }

        internal sealed class Result
        {
            internal bool Cancelled;
            internal bool RemoteLogoutConfirmed;
            internal bool LocalSessionCleared;
            internal bool SavedPasswordCleared;
            internal bool SavedPasswordChoiceApplied;
            internal bool RemoteWaitExpired;
            internal bool RemoteRequestCleanupUnconfirmed;
            internal string FailureCode;
            /// <summary>
            /// Closing depends only on the local clear. Remote and saved-password outcomes never
            /// block it.
            /// </summary>
            internal bool MayClose { get { return !Cancelled && LocalSessionCleared; } }
        }
    }
}
