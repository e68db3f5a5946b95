using System.IO.Compression;
using System.Text.Json;
using System.Threading.Channels;
using Zensavex.Application.Dto.Inbox;
using Zensavex.Application.Interfaces;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using SystemPath = System.IO.Path;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// A persisted agent session's coarse lifecycle, as Zensavex observes it. Living as constants
/// keeps every reader and the orchestration agreed on one vocabulary.
/// </summary>
internal static class AgentSessionStates
{
    /// <summary>
    /// These strings are persisted, so changing a value breaks agreement with sessions already
    /// stored.
    /// </summary>
    public const string Starting = "starting";
    public const string Running = "running";
    public const string Ended = "ended";
    /// <summary>
    /// Interrupted is kept apart from Ended, so a session that stopped unexpectedly can be told
    /// from one that finished.
    /// </summary>
    public const string Interrupted = "interrupted";
}
/// <summary>Indirection over running an agent CLI so tests can drive the
/// pipeline without spawning real provider CLIs.</summary>
internal delegate Task<AgentCliResult> HeadlessCliRun(
    AgentCliInvocation invocation, TimeSpan timeout, CancellationToken cancellationToken);
