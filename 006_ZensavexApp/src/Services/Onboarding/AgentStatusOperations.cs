using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services.Onboarding;

/// <summary>
/// The one owner of status-line mutations: every install or release for an agent's target
/// directory runs through one lock, and a caller can see whether an operation for the same
/// (kind, directory) is already queued or running (<see cref="InFlight"/>).
/// </summary>
internal sealed class AgentStatusOperations
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, Task> _inFlight = new(StringComparer.Ordinal);

    /// <summary>Registers the process-wide owner.</summary>
    public static void Register(IServiceCollection services) => services.AddSingleton<AgentStatusOperations>();

    /// <summary>The key one operation slot is held under: the agent kind and its full target directory.</summary>
    public static string KeyFor(string kind, string directory) =>
        kind + "|" + Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));

    /// <summary>The operation queued or running for this kind and directory, or null when there is none.</summary>
    public Task? InFlight(string kind, string directory)
    {
        lock (_inFlight)
        {
            return _inFlight.TryGetValue(KeyFor(kind, directory), out var running) ? running : null;
        }
    }

    /// <summary>Runs <paramref name="operation"/> once every earlier operation has finished.</summary>
    public async Task<T> RunAsync<T>(string kind, string directory, Func<Task<T>> operation)
    {
        var key = KeyFor(kind, directory);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_inFlight)
        {
            _inFlight[key] = done.Task;
        }
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
            lock (_inFlight)
            {
                // A later caller for the same key may have taken the slot meanwhile; only our own entry goes.
                if (_inFlight.TryGetValue(key, out var current) && current == done.Task)
                {
                    _inFlight.Remove(key);
                }
            }
            done.SetResult();
        }
    }
}
