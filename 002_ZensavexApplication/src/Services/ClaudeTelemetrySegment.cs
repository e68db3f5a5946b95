namespace Zensavex.Application.Services;

/// <summary>
/// One continuous stretch of version or provider telemetry. Carries its own bucket split,
/// cost and pricing coverage, so the carried pre-compact history of a continued version
/// never mingles with the live segment.
/// </summary>
/// <param name="LaunchId">The <c>hook_launch_id</c> the span is stamped with.</param>
/// <param name="LaunchStartedAtUtc">When that launch started, or null when that record ages out separately.</param>
/// <param name="FirstEventUtc">Earliest measured call in the span.</param>
/// <param name="LastEventUtc">Latest measured call in the span.</param>
/// <param name="Main">The direct conversation with the operator.</param>
/// <param name="Subagents">Delegated work.</param>
/// <param name="Workflows">Workflows and scheduled jobs.</param>
/// <param name="Auxiliary">Compactions, memory updates and other background calls — spend, not productive work.</param>
/// <param name="Runs">Per-run attribution within the span, with its own cost.</param>
/// <param name="CostUsd">Total list-price cost of the span.</param>
/// <param name="ApiCalls">Calls the pricing table covers.</param>
/// <param name="UnpricedCalls">Calls whose model the table does not cover — tokens with no dollar.</param>
public sealed record ClaudeTelemetrySegment(
	string LaunchId,
	DateTime? LaunchStartedAtUtc,
	DateTime FirstEventUtc,
	DateTime LastEventUtc,
	ClaudeTokenTotals Main,
	ClaudeTokenTotals Subagents,
	ClaudeTokenTotals Workflows,
	ClaudeTokenTotals Auxiliary,
	IReadOnlyList<ClaudeTelemetryRun> Runs,
	double CostUsd,
	int ApiCalls,
	int UnpricedCalls)
{
	/// <summary>
	/// The four buckets partition every call, so their sum is the whole span; a request counted in
	/// two buckets would inflate this total.
	/// </summary>
	public ClaudeTokenTotals Total => Main + Subagents + Workflows + Auxiliary;

	/// <summary>
	/// Whether the dollar figure can be treated as real. A span with unpriced calls is an undercount,
	/// so its cost is not reported as complete and its token cost not modelled.
	/// </summary>
	public bool CostKnown => ApiCalls > 0 && UnpricedCalls == 0;

	/// <summary>
	/// Compares runs by content rather than by list identity, so a rebuilt but unchanged segment reads as equal.
	/// </summary>
	public bool Equals(ClaudeTelemetrySegment? other) =>
		other is not null
		&& LaunchId == other.LaunchId
		&& LaunchStartedAtUtc == other.LaunchStartedAtUtc
		&& FirstEventUtc == other.FirstEventUtc
		&& LastEventUtc == other.LastEventUtc
		&& Main == other.Main
		&& Subagents == other.Subagents
		&& Workflows == other.Workflows
		&& Auxiliary == other.Auxiliary
		&& CostUsd.Equals(other.CostUsd)
		&& ApiCalls == other.ApiCalls
		&& UnpricedCalls == other.UnpricedCalls
		&& Runs.SequenceEqual(other.Runs);

	/// <summary>
	/// Hashes only a subset of the fields Equals compares, so equal segments always hash alike;
	/// Runs is left out because list hashing would be by reference, not content.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(LaunchId, LastEventUtc, ApiCalls, Total);
}
