using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// The Agent step's dependencies on the shell: the one registry, the executable's location,
/// a profile's temporary directory, the process PATH and how it stops. A host value rather
/// than a file each, because they change together.
/// </summary>
/// <remarks>
/// The task and the timeout are deliberately not on it. One host serves every Agent step in
/// the whole application, so a task bound at construction would be one step's task.
/// </remarks>
internal sealed record AgentRunnerHost(
    AgentProcesses Processes,
    Func<string, string?> Locate,
    Func<string, System.Threading.CancellationToken, Task<string>> ProfileDirectory,
    Func<string> AugmentedPath,
    string ZensavexCli,
    string ZensavexCliDirectory,
    TimeSpan StopGrace);
