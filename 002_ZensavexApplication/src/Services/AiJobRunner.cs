namespace Zensavex.Application.Services;

/// <summary>
/// Callbacks the <see cref="AiJobRunner{TJob}"/> drives — job-specific and
/// id-agnostic so the loop stays generic (same rationale as
/// <see cref="SaveCommitJob"/>'s nullable/idempotent delegates).
/// </summary>
internal sealed class AiJobCallbacks
{
    public required Action<int> SetAttempt { get; init; }

    /// <summary>One shell attempt (start process, stream, await exit).</summary>
    public required Func<CancellationToken, Task> RunOnceAsync { get; init; }

    public required Action<int, Exception> LogAttemptFailed { get; init; }

    public required Action<int, Exception> AppendRetryLog { get; init; }

    public required Func<Task> MarkCancelledAsync { get; init; }

    public required Func<Task> MarkTimedOutAsync { get; init; }

    public required Func<Exception, Task> MarkFailedAsync { get; init; }
}

/// <summary>
/// The bounded retry-with-backoff loop for an AI job, pulled
/// out of <c>AiGenerationJobService</c> so the shell service is ONLY the
/// process start / start-timeout handling it legitimately owns. Created
/// synchronously when the job is <c>Started</c>; drained from the
/// FIRE-AND-FORGET backgrounded continuation — never awaited while the
/// caller still holds the job lock (the refactor's invariant).
/// </summary>
internal sealed class AiJobRunner<TJob>
{
    public async Task RunAsync(
        int maxAttempts,
        TimeSpan timeout,
        TimeSpan[] retryDelays,
        AiJobCallbacks callbacks,
        CancellationToken cancellationToken)
    {
        // The timeout covers the whole run, every attempt and backoff delay together, not each
        // attempt on its own.
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, timeoutCts.Token);
        var effectiveToken = linkedCts.Token;

        Exception? lastError = null;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // The attempt number is published before the cancellation check, so a job cancelled
            // between attempts still shows the attempt it was about to start.
            callbacks.SetAttempt(attempt);

            if (effectiveToken.IsCancellationRequested)
            {
                await FinishFromCancellationAsync(callbacks, cancellationToken, timeoutCts).ConfigureAwait(false);
                return;
            }

            try
            {
                await callbacks.RunOnceAsync(effectiveToken).ConfigureAwait(false);
                return; // success
            }
            catch (OperationCanceledException) when (effectiveToken.IsCancellationRequested)
            {
                await FinishFromCancellationAsync(callbacks, cancellationToken, timeoutCts).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                callbacks.LogAttemptFailed(attempt, ex);

                // Backoff before the next attempt (not after the last one).
                if (attempt < maxAttempts)
                {
                    callbacks.AppendRetryLog(attempt, ex);
                    try
                    {
                        // retryDelays must hold at least maxAttempts - 1 entries; delay i follows
                        // failed attempt i, so with maxAttempts 3 only retryDelays[0] and [1] are
                        // read.
                        await Task.Delay(retryDelays[attempt - 1], effectiveToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        await FinishFromCancellationAsync(callbacks, cancellationToken, timeoutCts).ConfigureAwait(false);
                        return;
                    }
                }
            }
        }

        // Reached only after every attempt threw a non-cancellation error, so lastError is set
        // whenever maxAttempts is at least 1.
        await callbacks.MarkFailedAsync(lastError!).ConfigureAwait(false);
    }

    /// <summary>
    /// A cancelled attempt is a Cancel only when the CALLER cancelled;
    /// otherwise it is the wall clock (Timeout) — preserving the original
    /// TimedOutAsync-vs-CancelledAsync distinction from the CTS sources.
    /// </summary>
    private static async Task FinishFromCancellationAsync(
        AiJobCallbacks callbacks,
        CancellationToken callerToken,
        CancellationTokenSource timeoutCts)
    {
        // The caller token is checked first, so when both fire the job is marked Cancelled rather
        // than TimedOut.
        if (callerToken.IsCancellationRequested)
        {
            await callbacks.MarkCancelledAsync().ConfigureAwait(false);
        }
        else if (timeoutCts.IsCancellationRequested)
        {
            await callbacks.MarkTimedOutAsync().ConfigureAwait(false);
        }
        else
        {
            // Neither source reports cancellation here, which is handled as a Cancel.
            await callbacks.MarkCancelledAsync().ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Pure helpers lifted out of <c>AiGenerationJobService</c> so the job engine
/// stays the single owner of process start / timeouts / lifecycle.
/// </summary>
internal static class AiJob
{
    /// <summary>
    /// Clamps <paramref name="value"/> to <paramref name="maxLength"/> for the
    /// bounded last-error / log previews surfaced in the projection and on the
    /// commit-committed event payload. Behaviour-preserving lift of the shell's
    /// private <c>Truncate</c>.
    /// </summary>
    public static string Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        // maxLength must not be negative; values already within the limit are returned as they
        // are, and null or empty input gives an empty string.
        return value.Length <= maxLength ? value : value[..maxLength];
    }
}
