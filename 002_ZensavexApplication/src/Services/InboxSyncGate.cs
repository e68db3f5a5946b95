/*
 * Serializes inbox sync runs: AcquireAsync waits for the single slot and returns a handle whose
 * Dispose frees it, so callers hold the gate inside a using block.
 */
namespace Zensavex.Application.Services;

internal sealed class InboxSyncGate : IInboxSyncGate
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        return new Releaser(_gate);
    }

    private sealed class Releaser : IDisposable
    {
        private SemaphoreSlim? _gate;

        public Releaser(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            // Clearing the field atomically makes repeated Dispose calls release only once.
            SemaphoreSlim? gate = Interlocked.Exchange(ref _gate, null);
            gate?.Release();
        }
    }
}
