namespace Zensavex.Application.Services;

/// <summary>
/// Merged statusline + hooks posture for a single agent session. Either source may be absent.
/// </summary>
public sealed record AgentSessionUsage(
    string SessionKey,
    string Cwd,
    string TabId,
    StatuslineSnapshot? Statusline,
    HookSnapshot? Hook,
    DateTime LastSeenUtc);
