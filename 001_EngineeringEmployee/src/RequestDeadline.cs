using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// One total work budget for a request chain.
///
/// Race rules:
///   - If the work finishes before the budget expires, its own outcome is published
///     (value, cancellation or failure).
///   - If the budget expires first, the result is TimedOut, the work is told to stop
///     through its CancellationToken and the abort callback, and its late outcome is
///     discarded.
///
/// The deadline handed to the work lets nested stages derive their remaining time
/// from one clock instead of restarting it.
/// </summary>
internal static class RequestDeadline
{
    /// <summary>
    /// Default total budget of 55 s for one request chain when the caller has no budget of its own.
    /// </summary>
    internal const int DefaultTotalMs = 55000;

    /// <summary>
    /// At most one of Completed, TimedOut, Cancelled or Failure is set. Argument errors come back
    /// as Failure and are not thrown.
    /// </summary>
    internal sealed class Result<T>
    {
        internal bool Completed;    // work finished within the budget
        internal bool TimedOut;     // budget expired first; work was asked to stop
        internal bool Cancelled;    // the caller cancelled; work was asked to stop
        internal T Value;
        internal Exception Failure;
    }

    /// <summary>
    /// Runs <paramref name="work"/> under a shared total budget.
    /// <paramref name="work"/> receives a linked token (caller cancellation or budget
    /// expiry) so it can stop early, and the deadline (unix ms) to hand to every inner
    /// stage. <paramref name="abort"/> is registered on the same token and should
    /// cancel the underlying transport.
    /// </summary>
    internal static async Task<Result<T>> Run<T>(
        Func<CancellationToken, long, Task<T>> work,
        int totalMs,
        CancellationToken external,
        Action abort,
        Func<long> nowMs = null)
    {
        var result = new Result<T>();
        // A null work delegate is also reported as an out-of-range totalMs.
        if (totalMs < 1 || work == null)
        {
            result.Failure = new ArgumentOutOfRangeException(nameof(totalMs));
            return result;
        }
        Func<long> clock = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The deadline is fixed once, before any await. For example, clock 1000 plus 55000 gives
        // 56000 for every nested stage.
        long deadline = clock() + totalMs;

        try
        {
            using (var budget = new CancellationTokenSource())
            {
                CancellationTokenSource linked;
                try
                {
                    linked = CancellationTokenSource.CreateLinkedTokenSource(external, budget.Token);
                }
                catch (ObjectDisposedException)
                {
                    // external was disposed already: fall back to the budget's own token.
                    linked = budget;
                }
                using (linked)
                {
                    CancellationTokenRegistration reg = default(CancellationTokenRegistration);
                    // Register can throw if the caller's source is disposed in between. The work
                    // then runs without the abort hook.
                    if (abort != null && linked.Token.CanBeCanceled)
                    {
                        try { reg = linked.Token.Register(abort); }
                        catch (ObjectDisposedException) { }
                    }
                    try
                    {
                        // If the caller has already cancelled, work never starts, and the result
                        // is Cancelled rather than TimedOut.
                        if (linked.IsCancellationRequested)
                        {
                            try { if (abort != null) abort(); } catch { }
                            result.Cancelled = true;
                            return result;
                        }
                        // The timer starts before the work, so the work's synchronous part counts
                        // against the budget; a budget already spent when it returns wins.
                        Task delay = Task.Delay(totalMs, budget.Token);
                        Task<T> task = work(linked.Token, deadline);
                        Task winner = await Task.WhenAny(delay, task).ConfigureAwait(false);
                        if (winner == task)
                        {
                            // work finished within the budget - stop the timer, publish its outcome.
                            budget.Cancel();
                            try
                            {
                                result.Value = await task.ConfigureAwait(false);
                                result.Completed = true;
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation raised by the work itself is reported as Cancelled,
                                // not Failure.
                                result.Cancelled = true;
                            }
                            catch (Exception error)
                            {
                                result.Failure = error;
                            }
                            return result;
                        }
                        result.TimedOut = true;
                        // Cancelling the budget also cancels the linked token, which signals the
                        // work and runs abort.
                        budget.Cancel();
                        // The abandoned work is not awaited, so work that ignores the token cannot
                        // hold TimedOut back; its late outcome, a failure included, is discarded.
                        task.ContinueWith(late => late.Exception, TaskContinuationOptions.ExecuteSynchronously);
                        return result;
                    }
                    finally
                    {
                        try { reg.Dispose(); } catch { }
                    }
                }
            }
        }
        catch (Exception failure)
        {
            // This only records exceptions thrown before an outcome was set; for example, a
            // disposal error after a published result leaves that result intact.
            if (result.Failure == null && !result.Completed && !result.Cancelled && !result.TimedOut)
                result.Failure = failure;
        }
        return result;
    }

    /// <summary>
    /// throws OperationCanceledException (REQUEST_DEADLINE_EXCEEDED) if
    /// the shared deadline has already passed; long workers call this at
    /// checkpoints so nested gates inherit one remaining-time budget.
    /// </summary>
    internal static void ThrowIfExpired(long deadlineUnixMs, CancellationToken token, Func<long> nowMs = null)
    {
        // Caller cancellation is checked first so it keeps its token instead of reading as a
        // deadline overrun.
        if (token.IsCancellationRequested)
            throw new OperationCanceledException(token);
        long now = nowMs != null ? nowMs() : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The deadline is inclusive: with deadline 56000, a clock reading of exactly 56000 already
        // throws.
        if (now >= deadlineUnixMs)
            throw new OperationCanceledException("REQUEST_DEADLINE_EXCEEDED");
    }
}
