using System;

/// <summary>
/// RetryPolicy - one decision point for whether a failed HTTP attempt may be
/// retried, so the send loop stays readable while this class owns the backoff
/// bounds and idempotency guard.
///
/// Strategy: exponential backoff for 429 responses on safe readable methods only;
/// writes are never retried.
/// </summary>
internal static class RetryPolicy
{
    /// <summary>Maximum send attempts for one safe GET (never includes writes).</summary>
    internal const int MaxAttempts = 4;
    /// <summary>First backoff delay in ms; doubles up to <see cref="MaxDelayMs"/>; small, bounded total wait.</summary>
    internal const int BaseDelayMs = 400;
    internal const int MaxDelayMs = 3000;

    /// <summary>
    /// Returns true for a method the transport promises is free of side effects.
    /// Any write path returns false here and is never retried.
    /// </summary>
    internal static bool IsIdempotentReadable(string method)
    {
        // Only GET and HEAD qualify. A null method matches neither and is never retried.
        return string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// true when the client should sleep DelayMsFor(attempts) and send again.
    /// Only safe readable methods that the server flagged as overloaded are
    /// eligible, and only while attempts remain.
    /// </summary>
    internal static bool ShouldRetry(string method, int statusCode, int attemptsSoFar)
    {
        if (!IsIdempotentReadable(method)) return false;
        // With MaxAttempts 4, retries follow attempts 1 to 3, so at most four sends are made.
        return statusCode == 429 && attemptsSoFar < MaxAttempts;
    }

    /// <summary>
    /// Exponential backoff in milliseconds, clamped to [BaseDelayMs, MaxDelayMs]. attemptsSoFar is
    /// the 1-based count of the attempt that already failed.
    /// </summary>
    internal static int DelayMsFor(int attemptsSoFar)
    {
        int exponent = attemptsSoFar < 1 ? 0 : attemptsSoFar - 1;
        // Attempts 1 to 4 give 400, 800, 1600 and then 3000 ms (3200 capped). Capping the shift at
        // 8 keeps the value small, at most 102400 before the clamp.
        long raw = (long)BaseDelayMs << Math.Min(exponent, 8);
        return (int)Math.Min(raw, MaxDelayMs);
    }
}
