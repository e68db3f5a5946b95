using System;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Services.Agents;

namespace Zensavex.App.Services.Automation;

/// <summary>The host state shared by every runner of an agent vendor: the live processes, and
/// the host capabilities a launch needs. <c>ZensavexCliDirectory</c> is where the running
/// <c>zensavex-cli</c> lives.</summary>
internal sealed record AgentRunnerHost(
    AgentProcesses Processes,
    Func<string, string> Locate,
    Func<string, CancellationToken, Task<string>> ProfileDirectory,
    Func<string> AugmentedPath,
    string ZensavexCli,
    string ZensavexCliDirectory,
    TimeSpan StopGrace);
