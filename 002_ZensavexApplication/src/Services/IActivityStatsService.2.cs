using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Computes recent activity rollups for the Stats page (e.g. the
/// commits-per-day series backing the GitHub-style heatmap).
/// </summary>
public interface IActivityStatsService
{
    /// <summary>
    /// Returns one <see cref="DailyActivityPoint"/> per day (consecutive midnights)
    /// covering at least the last <paramref name="days"/>
    /// full UTC days, ending with the current (possibly partial) day. Days with no
    /// activity are included with a count of 0 (so the heatmap gets contiguous
    /// cells). When <paramref name="repositoryId"/> is null the stats span
    /// every repository Zensavex can see; otherwise the single repository.
    /// </summary>
    Task<IReadOnlyList<DailyActivityPoint>> GetDailyActivityAsync(
        Guid? repositoryId,
        int days,
        CancellationToken ct = default);
}
