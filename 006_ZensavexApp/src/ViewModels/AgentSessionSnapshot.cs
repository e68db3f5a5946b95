using Zensavex.Application.Services;
using Zensavex.App.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Immutable bundle of per-tab live metadata for one agent session, published as a single
/// unit so a statusline refresh and a hook event arriving in the same window produce one
/// republish rather than two overlapping half-updates. Any part may be null.
/// </summary>
/// <param name="Statusline">The newest statusline snapshot for the session, if any.</param>
/// <param name="Hook">The newest hook state, if the agent's hooks reached Zensavex.</param>
/// <param name="Usage">The newest usage block read out of the transcript, if any.</param>
/// <param name="Defaults">The agent's configured effort and permission mode.</param>
/// <param name="Launch">How the tab's harness command was interpreted.</param>
/// <param name="HarnessKind">Which harness the tab resolved to.</param>
/// <param name="AcceptedSessionId">The session id accepted from the agent's own
/// acknowledgement, null until it is observed.</param>
/// <param name="Telemetry">The persisted telemetry for this card's session, if any.</param>
/// <param name="TelemetryLaunch">The launch record for the session <see cref="Telemetry"/> was observed for.</param>
/// <param name="HarnessUsage">The harness's own usage for the session, if any.</param>
/// <param name="ReportedKind">The agent binary's own live-reported family, or null when undetectable.</param>
/// <param name="LimitsLive">Whether the session's limit fields may be shown as live.</param>
/// <param name="HookedSessionId">The session id the agent's own hooks reported.</param>
/// <param name="NestedUsage">Summed token usage of spawned subagents, or null when none.</param>
/// <param name="NestedLimitsLive">Whether the nested usage's limit fields may be shown as live.</param>
public sealed record AgentSessionSnapshot(
    StatuslineSnapshot? Statusline,
    HookSnapshot? Hook,
    ClaudeSessionUsage? Usage,
    ClaudeDefaultsInfo? Defaults,
    ParsedHarnessCommand? Launch,
    string? HarnessKind,
    string? AcceptedSessionId,
    ClaudeTelemetrySession? Telemetry = null,
    ClaudeTelemetryLaunch? TelemetryLaunch = null,
    HarnessSessionUsage? HarnessUsage = null,
    string? ReportedKind = null,
    bool LimitsLive = false,
    string? HookedSessionId = null,
    Services.AgentSessions.NestedHarnessUsage? NestedUsage = null,
    bool NestedLimitsLive = false)
{
    /// <summary>An empty snapshot: nothing known yet for a bare tab.</summary>
    public static readonly AgentSessionSnapshot Empty = new(
        Statusline: null,
        Hook: null,
        Usage: null,
        Defaults: null,
        Launch: null,
        HarnessKind: null,
        AcceptedSessionId: null);
}
