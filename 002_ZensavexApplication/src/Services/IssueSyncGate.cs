namespace Zensavex.Application.Services;

/// <summary>
/// One process-wide slot for issue sync, the issue-side twin of <see cref="InboxSyncGate"/>.
/// </summary>
internal sealed class IssueSyncGate : IIssueSyncGate
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        return new Releaser(_gate);
    }

    private sealed class Releaser(SemaphoreSlim gate) : IDisposable
    {
        private SemaphoreSlim? _gate = gate;

        public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
    }
}
