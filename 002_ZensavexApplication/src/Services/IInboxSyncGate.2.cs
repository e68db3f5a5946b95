namespace Zensavex.Application.Services;

/// <summary>
/// Provider-neutral sync single-flight gate. The issue service and PR service both
/// serialize their sync work under this so a shared adapter is never polled by two
/// sync pipelines at once and the two gate sets cannot deadlock against each other.
/// </summary>
public interface IInboxSyncGate
{
    /// <summary>Acquires the gate; dispose the returned token to release (in a <c>finally</c>).</summary>
    Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default);
}
