namespace Zensavex.Application.Services;

/// <summary>
/// One continuous conversation with one assistant — a provider session, which is a transcript id,
/// or one Codex <c>thread_id</c>. Usually a single version: a fresh process identifies itself on
/// its first request and its calls are stamped with its own launch id. A continued version inherits
/// the process, so the carried conversation's calls keep the originating version's stamp while it
/// contributes none of its own — the carried pre-compact history is its own telemetry stretch, not
/// the continuing version's work. Grouping on transcript identity alone would collapse those into
/// one wrongly dated, wrongly attributed block. Segments also split where a provider's environment
/// block changes for any other reason.
/// </summary>
/// <param name="SessionId">The conversation's stable identity — the originating transcript id or Codex <c>thread_id</c> — shared by every version that continues it.</param>
/// <param name="WorktreePath">The Worktrunk checkout the session ran in. Every row of one session shares it — the directory was fixed before `claude` started — so `cd` between runs never moves the session.</param>
/// <param name="TabKey">Which provider tab owns the session.</param>
/// <param name="CoveredFromStart">False when the telemetry was first laid down after requests were already in flight — the opening window is under-counted.</param>
/// <param name="Models">Every primary-conversation model measured this session, first-seen order.</param>
/// <param name="Segments">Each version's span, oldest first. Background calls with no owning version are their own segment.</param>
/// <param name="Live">True while a version of this conversation is still running, or the conversation itself is still open — a Codex thread has no per-run lifecycle, so an open chat stays live. Drives the log badge and auto-refresh.</param>
public sealed record ClaudeTelemetrySession(
	string SessionId,
	string? WorktreePath,
	string TabKey,
	bool CoveredFromStart,
	IReadOnlyList<string> Models,
	IReadOnlyList<ClaudeTelemetrySegment> Segments,
	bool Live = false)
{
	/// <summary>
	/// The conversation's tokens broken down by destination. Each bucket is the sum over its
	/// segments, so the four still add to <see cref="Total"/>.
	/// </summary>
	public ClaudeTokenTotals Main => Fold(s => s.Main);
	/// <summary>
	/// Each bucket folds from ClaudeTokenTotals.Zero, so a session with no segments reports zero
	/// tokens rather than failing.
	/// </summary>
	public ClaudeTokenTotals Subagents => Fold(s => s.Subagents);
	public ClaudeTokenTotals Workflows => Fold(s => s.Workflows);
	public ClaudeTokenTotals Auxiliary => Fold(s => s.Auxiliary);

	/// <summary>
	/// Folds each segment's own Total rather than adding the four session buckets, which gives the
	/// same sum because addition is applied segment by segment.
	/// </summary>
	public ClaudeTokenTotals Total => Fold(s => s.Total);

	/// <summary>
	/// Sums every segment even when some carry unpriced calls, so this can undercount; read
	/// CostKnown before trusting it.
	/// </summary>
	public double CostUsd => Segments.Sum(s => s.CostUsd);

	/// <summary>
	/// Counts priced calls only; unpriced calls stay on each segment and are checked through
	/// CostKnown.
	/// </summary>
	public int ApiCalls => Segments.Sum(s => s.ApiCalls);

	/// <summary>True when every call in the conversation is covered by the pricing table.</summary>
	public bool CostKnown => ApiCalls > 0 && Segments.All(s => s.UnpricedCalls == 0);

	/// <summary>
	/// Null rather than a default date when there are no segments, since Min throws on an empty
	/// sequence.
	/// </summary>
	public DateTime? FirstEventUtc => Segments.Count > 0 ? Segments.Min(s => s.FirstEventUtc) : null;

	/// <summary>
	/// The latest segment end may not come from the last segment in the list, so this takes the
	/// maximum instead of the last element.
	/// </summary>
	public DateTime? LastEventUtc => Segments.Count > 0 ? Segments.Max(s => s.LastEventUtc) : null;

	/// <summary>
	/// Every run inside the conversation, merged by run id across versions. Orchestrator workflows
	/// invoke the same parallel descriptions by index on every launch, so a per-version list shows
	/// four near-identical `review-batch` rows per version rather than four rows in total.
	/// </summary>
	public IReadOnlyList<ClaudeTelemetryRun> Runs =>
		ClaudeTelemetryBuckets.MergeRuns(Segments.SelectMany(s => s.Runs));

	/// <summary>
	/// Starting from Zero is what makes an empty segment list safe; Aggregate with no seed would
	/// throw.
	/// </summary>
	private ClaudeTokenTotals Fold(Func<ClaudeTelemetrySegment, ClaudeTokenTotals> pick) =>
		Segments.Aggregate(ClaudeTokenTotals.Zero, (acc, s) => acc + pick(s));

	/// <summary>
	/// Compares models and segments by content rather than by list identity.
	/// </summary>
	public bool Equals(ClaudeTelemetrySession? other) =>
		other is not null
		&& SessionId == other.SessionId
		&& WorktreePath == other.WorktreePath
		&& TabKey == other.TabKey
		&& CoveredFromStart == other.CoveredFromStart
		&& Live == other.Live
		&& Models.SequenceEqual(other.Models)
		&& Segments.SequenceEqual(other.Segments);

	/// <summary>
	/// Every field hashed here is also compared in Equals, so content-equal sessions hash alike
	/// even when their lists are different instances.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(SessionId, CoveredFromStart, Segments.Count, ApiCalls);
}

/// <summary>
/// Notice that a session's telemetry moved, with the launch, checkout and provider tab it belongs to.
/// </summary>
public sealed record ClaudeTelemetryChange(
	string SessionId,
	string? LaunchId,
	string? WorktreePath,
	string? TabKey);
