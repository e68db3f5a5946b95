namespace Zensavex.Application.Services.CodeHosts;

/// <summary>
/// Raised by remote-repository discovery when the code host can't be listed -- e.g. rate-limited, unreachable,
/// unauthenticated -- so the UI can say why rather than just "no repositories found".
/// </summary>
public sealed class RemoteRepositoryListException : System.Exception
{
    /// <param name="reason">A coarse category the UI keys off for recovery guidance.</param>
    /// <param name="retryAfter">How long the host asked us to wait before retrying (carried on
    /// <see cref="RemoteRepositoryListFailure.RateLimited"/>), when the listing could determine it.</param>
    public RemoteRepositoryListException(
        RemoteRepositoryListFailure reason,
        string message,
        System.TimeSpan? retryAfter = null,
        System.Exception? innerException = null)
        : base(message, innerException)
    {
        // Reason is never null; callers branch on it even when no inner exception was captured.
        Reason = reason;
        // Stays null when the host gave no wait time, so callers must not read a missing value as
        // zero delay.
        RetryAfter = retryAfter;
    }

    /// <summary>The coarse failure category, for callers that need to branch on a caught exception.</summary>
    public RemoteRepositoryListFailure Reason { get; }

    /// <summary>How long the host asked us to wait before retrying, when known.</summary>
    public System.TimeSpan? RetryAfter { get; }
}
