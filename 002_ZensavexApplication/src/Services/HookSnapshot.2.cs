namespace Zensavex.Application.Services;

/// <summary>
/// Posture as reported by the agent's lifecycle hooks. Does NOT carry context percentage or rate
/// limits — those live in <see cref="StatuslineSnapshot"/>.
/// </summary>
public sealed record HookSnapshot(
    string SessionId,
    string TranscriptPath,
    string EffortLevel,
    DateTime ReceivedAtUtc,
    string? AgentKind = null);
