namespace Zensavex.Application.Services;

/// <summary>Latest captured state delivered through Claude Code's SessionStart command hook.</summary>
public sealed record HookSnapshot(
    string? SessionId,
    string? TranscriptPath,
    string? EffortLevel,
    DateTime ReceivedAtUtc,
    string? AgentKind = null);
