using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Infrastructure-implemented read seam for the report-export feature: reads the
/// recorded IssueStateTransitionLog + ActivityLogEntry literals and live-FS counts
/// WITHOUT loading entities. Defined here per ADR-003 (same pattern as
/// <see cref="IPullRequestRepository"/>). The handler does all filtering, aggregation
/// and rendering.
/// </summary>
public interface IReportDataSource
{
    /// <summary>
    /// Reads the recorded log rows as literals; filtering and aggregation are left to the caller.
    /// </summary>
    Task<ReportLiterals> ReadLiteralsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Counts taken from the live file system, so two calls can differ if files change in between.
    /// </summary>
    Task<SetupCounts> ReadCountsAsync(CancellationToken cancellationToken = default);
}
