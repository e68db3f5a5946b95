namespace Zensavex.Application.Services;

// Application-layer mutex for inbox issue-sync work — non-atomic "lookup-or-create"
// upserts that race when two callers (periodic IntegrationSyncWorker tick + manual
// "sync now") overlap. Registered as a singleton in ApplicationModule. Mirrors
// IInboxSyncGate / IPrRefreshService: SemaphoreSlim protects one process.
public interface IIssueSyncGate
{
    /// <summary>
    /// Dispose the returned handle exactly once when the work ends. Until then every other issue
    /// sync waits.
    /// </summary>
    Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default);
}
