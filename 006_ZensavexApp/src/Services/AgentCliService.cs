/*
 * Declares delegate signatures for asynchronously running an agent command-line tool and returning
 * its result.
 */
using System.Net.Http;

namespace Zensavex.App.Services;

internal delegate Task<AgentCliResult> AgentCliInvoke(AgentCliInvocation invocation, CancellationToken cancellationToken);

public delegate Task<AgentCliResult> AgentCliRun(
    string cliPath,
    IReadOnlyList<string> arguments,
    CancellationToken cancellationToken);
