/*
 * Gathers everything one agent card displays into one immutable record that is replaced wholesale
 * on each push.
 */
using Zensavex.Application.Services;
using Zensavex.App.Services;

namespace Zensavex.App.ViewModels;

public sealed record AgentSessionSnapshot(
    StatuslineSnapshot? Statusline,
    HookSnapshot? Hook,
    ClaudeSessionUsage? Usage,
    ClaudeDefaultsInfo? Defaults,
    ParsedHarnessCommand? Launch,
    string HarnessKind,
    string? AcceptedSessionId,
    ClaudeTelemetrySession? Telemetry = null,
    ClaudeTelemetryLaunch? TelemetryLaunch = null,
    HarnessSessionUsage? HarnessUsage = null,
    string? ReportedKind = null,
    bool LimitsLive = false,
    string? HookedSessionId = null)
{
    /// <summary>
    /// Starting value for a card before its first push, with the trailing parameters at their
    /// defaults.
    /// </summary>
    public static readonly AgentSessionSnapshot Empty =
        new(null, null, null, null, null, null, null);
}
