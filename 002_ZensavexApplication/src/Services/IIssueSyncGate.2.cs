namespace Zensavex.Application.Services;

/// <summary>
/// Mutual exclusion between the manual Issues "Sync now" command and the background
/// issue poller's per-account work, so the two can't overlap.
/// </summary>
public interface IIssueSyncGate
{
    /// <summary>
    /// Waits until no issue sync is in flight, then reserves exclusive access for
    /// the lifetime of the returned scope. Dispose the scope to release the gate.
    /// </summary>
    Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default);
}
