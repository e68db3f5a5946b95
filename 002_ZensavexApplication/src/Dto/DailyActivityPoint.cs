namespace Zensavex.Application.Dto;

/// <summary>
/// One day of activity: the signed-in operator's commit count and workspaces created
/// for a single local-timezone calendar day.
/// </summary>
public sealed record DailyActivityPoint(
    DateOnly LocalDate,
    int MyCommits,
    int WorkspacesCreated);
