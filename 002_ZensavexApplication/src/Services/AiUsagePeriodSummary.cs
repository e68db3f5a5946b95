/*
 * Immutable per-period AI usage totals, in which time and cost may be unknown.
 */
namespace Zensavex.Application.Services;

public sealed record AiUsagePeriodSummary(
    int Sessions,
    ClaudeTokenTotals Tokens,
    TimeSpan? ObservedTime,
    double? ReportedCostUsd,
    int ExactSessions = 0,
    int CostSessions = 0)
{
    /// <summary>
    /// All counts are zero and time and cost are null.
    /// </summary>
    public static readonly AiUsagePeriodSummary Empty = new(0, ClaudeTokenTotals.Zero, null, null);
}
