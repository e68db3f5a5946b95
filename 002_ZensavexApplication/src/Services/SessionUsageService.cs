namespace Zensavex.Application.Services;

/// <summary>
/// How to interpret a Claude Code <c>rate_limits</c> window: its nominal length and the percentage
/// of quota already consumed, plus the instant the window rolls over (null when unknown). Used by
/// the frontend Chart Panel to render the five-hour and weekly context tracks.
/// </summary>
public sealed record HarnessRateWindow(int WindowMinutes, double UsedPct, DateTimeOffset? ResetsAt)
{
    /// <summary>Window length of Claude's five-hour rolling limit, in minutes.</summary>
    public const int FiveHourMinutes = 5 * 60;

    /// <summary>Window length of Claude's seven-day rolling limit, in minutes.</summary>
    public const int SevenDayMinutes = 7 * 24 * 60;
}

/// <summary>
/// Identity used to resolve a single-batch (<c>TurnEnd</c>) usage cache row. <see cref="WorktreePath"/>
/// is the coarse filter; <see cref="SessionId"/> and <see cref="SourcePath"/> target the exact group
/// so stale rows from an abandoned or prior session never leak in. Null fields are unconstrained.
/// </summary>
public sealed record HarnessUsageQuery(
    string WorktreePath,
    string? SessionId = null,
    string? SourcePath = null,
    IReadOnlyCollection<string>? ExcludedIds = null);
