namespace Zensavex.App.Services;

/// <summary>
/// Serializes agent configuration changes across integrations: one async lock per agent
/// configuration home, shared by every service that rewrites that agent's configuration.
/// </summary>
internal sealed class AgentConfigGate
{
    private readonly Dictionary<string, SemaphoreSlim> _locks = new(StringComparer.Ordinal);

    /// <summary>The gate every integration uses unless a test supplies its own.</summary>
    public static AgentConfigGate Shared { get; } = new();

    /// <summary>The key for Codex's configuration home (<c>CODEX_HOME</c>, else <c>~/.codex</c>).</summary>
    public static string CodexKey()
    {
        var home = Environment.GetEnvironmentVariable("CODEX_HOME");
        return "codex:" + (string.IsNullOrWhiteSpace(home)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex")
            : home);
    }

    /// <summary>Waits for the key's lock; disposing the result releases it.</summary>
    public async Task<IDisposable> EnterAsync(string key, CancellationToken cancellationToken = default)
    {
        SemaphoreSlim gate;
        lock (_locks)
        {
            if (!_locks.TryGetValue(key, out gate!))
            {
                gate = new SemaphoreSlim(1, 1);
                _locks[key] = gate;
            }
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Release(gate);
    }

    private sealed class Release(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                gate.Release();
            }
        }
    }
}
