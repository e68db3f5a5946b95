namespace Zensavex.Application.Services;

/// <summary>
/// One day's activity on the dashboard sparkline, bucketed by the user's local date.
/// </summary>
public sealed record DailyActivityPoint(
    DateOnly LocalDate,
    int MyCommits,
    int WorkspacesCreated);
