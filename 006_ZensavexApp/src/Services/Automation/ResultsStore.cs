/*
 * Defines string names for four agent session states, and a delegate shape for running one CLI
 * invocation with a timeout and a cancellation token.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Zensavex.App.Services.Automation;

internal static class AgentSessionStates
{
    public const string Starting = "starting";
    public const string Running = "running";
    public const string Ended = "ended";
    public const string Interrupted = "interrupted";
}

/// <summary>
/// Any method or lambda with this signature can be passed where a headless run is expected.
/// </summary>
internal delegate Task<AgentCliResult> HeadlessCliRun(
    AgentCliInvocation invocation,
    TimeSpan timeout,
    CancellationToken cancellationToken);
