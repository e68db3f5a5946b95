namespace Zensavex.Application.Services;

/// <summary>
/// Live posture of a session as reported by the agent's statusline payload: model, context-window
/// usage, effort level, cost, version and the five-hour / seven-day rate-limit windows.
/// </summary>
public sealed record StatuslineSnapshot(
    string SessionId,
    string TranscriptPath,
    string ModelId,
    string ModelDisplayName,
    long? ContextTotalInputTokens,
    long? ContextWindowSize,
    double? ContextUsedPct,
    string EffortLevel,
    double? CostUsd,
    string Version,
    double? FiveHourUsedPct,
    DateTimeOffset? FiveHourResetsAt,
    double? SevenDayUsedPct,
    DateTimeOffset? SevenDayResetsAt,
    DateTime ReceivedAtUtc);
