namespace Zensavex.Application.Services;

/// <summary>
/// Per-job wiring for <see cref="AiJobRunner{TJob}.RunAsync"/>: how to perform one attempt, how
/// to record progress on the job, and how to mark each terminal state. The callbacks capture
/// the job entity themselves.
/// </summary>
internal sealed class AiJobCallbacks
{
    // Sets the job's attempt counter at the start of each attempt.
    public required Action<int> SetAttempt { get; init; }

    public required Func<CancellationToken, Task> RunOnceAsync { get; init; }

    public required Action<int, Exception> LogAttemptFailed { get; init; }

    // Appends the retry line before the retry backoff.
    public required Action<int, Exception> AppendRetryLog { get; init; }

    public required Func<Task> MarkCancelledAsync { get; init; }

    public required Func<Task> MarkTimedOutAsync { get; init; }

    public required Func<Exception, Task> MarkFailedAsync { get; init; }
}

/// <summary>
/// The cancellation, timeout, and retry ladder shared by AI generation jobs. A job ends in
/// exactly one of: Completed (its attempt body succeeded), Cancelled (caller token), TimedOut
/// (the job's own <c>Timeout</c> elapsed), or Failed (attempts exhausted). Callers own prompt
/// building, persistence, telemetry, and artifact cleanup inside the callbacks; the runner
/// owns only this ladder.
/// </summary>
internal sealed class AiJobRunner<TJob>
{
    /// <summary>
    /// Drives one job through its attempts. Every iteration starts by observing the linked
    /// token, so a cancellation delivered between attempts is never masked by starting (and
    /// failing) the next attempt; an <see cref="OperationCanceledException"/> from the attempt
    /// body is treated as cancellation only when the linked token is actually signalled, so a
    /// stray operation-canceled exception from some other source still fails the job.
    /// </summary>
    public async Task RunAsync(
        int maxAttempts,
        TimeSpan timeout,
        TimeSpan[] retryDelays,
        AiJobCallbacks callbacks,
        CancellationToken cancellationToken)
    {
        // The timeout covers the whole job, retries and delays included, not each attempt
        // separately.
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        CancellationToken effectiveToken = linkedCts.Token;

        Exception? lastError = null;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // The counter is set before the cancellation check, so a job cancelled before attempt
            // 2 records 2.
            callbacks.SetAttempt(attempt);

            if (effectiveToken.IsCancellationRequested)
            {
                await FinishFromCancellationAsync(callbacks, cancellationToken, timeoutCts);
                return;
            }

            try
            {
                // Success returns at once; nothing is marked here, so completion is left to the
                // attempt body.
                await callbacks.RunOnceAsync(effectiveToken);
                return;
            }
            catch (OperationCanceledException) when (effectiveToken.IsCancellationRequested)
            {
                await FinishFromCancellationAsync(callbacks, cancellationToken, timeoutCts);
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                callbacks.LogAttemptFailed(attempt, ex);

                if (attempt < maxAttempts)
                {
                    callbacks.AppendRetryLog(attempt, ex);

                    try
                    {
                        // retryDelays needs at least maxAttempts - 1 entries; the delay after
                        // attempt n is retryDelays[n - 1].
                        await Task.Delay(retryDelays[attempt - 1], effectiveToken);
                    }
                    catch (OperationCanceledException)
                    {
                        await FinishFromCancellationAsync(callbacks, cancellationToken, timeoutCts);
                        return;
                    }
                }
            }
        }

        // lastError is set whenever the loop runs out of attempts; with maxAttempts <= 0 the loop
        // never runs and it is null.
        await callbacks.MarkFailedAsync(lastError!);
    }

    // The caller's token wins; otherwise an elapsed timeout is reported as TimedOut, and any
    // other source as Cancelled.
    private static async Task FinishFromCancellationAsync(AiJobCallbacks callbacks, CancellationToken callerToken, CancellationTokenSource timeoutCts)
    {
        // When both tokens are signalled, the caller's cancellation takes priority over the
        // timeout.
        if (callerToken.IsCancellationRequested)
        {
            await callbacks.MarkCancelledAsync();
        }
        else if (timeoutCts.IsCancellationRequested)
        {
            await callbacks.MarkTimedOutAsync();
        }
        else
        {
            // Reached when the linked token fired without either source reporting it, which counts
            // as a cancellation.
            await callbacks.MarkCancelledAsync();
        }
    }
}

/// <summary>Lifecycle rules shared by every AI job type.</summary>
internal static class AiJob
{
    /// <summary>
    /// The caller-supplied text is bounded BEFORE it is baked into the prompt: a
    /// multi-megabyte value would otherwise fail every retry identically.
    /// </summary>
    public static string Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Null and empty both become "", so the prompt never receives null; the cut counts UTF-16
        // units and can split a surrogate pair.
        return value.Length <= maxLength ? value : value[..maxLength];
    }
}
