namespace Zensavex.App.Services;

using Zensavex.Application.Services;

/// <summary>
/// Exact-usage stitching: the cost ledger's exact record plus the telemetry rows of the
/// session. <b>Unknown ⇒ absent, never guessed:</b> a session that can't be accounted for in
/// full yields <c>null</c>, so the plain transcript estimate stands.
/// </summary>
internal static class ClaudeExactUsage
{
/// <summary>Which ledgers an answer came from.</summary>
internal enum Source
{
/// <summary>The cost record alone had it.</summary>
CostRecord = 0,

/// <summary>Record + telemetry segments appended after it.</summary>
CostRecordAndTelemetry = 1,

/// <summary>Telemetry alone supplied it.</summary>
Telemetry = 2,
}

/// <summary>The exact usage answer for one transcript.</summary>
/// <param name="Source">Which ledgers supplied it.</param>
/// <param name="Total">Exact tokens.</param>
/// <param name="CostUsd">Exact USD, or null when that arithmetic is unknown — the cost may be
/// absent while the tokens are exact.</param>
/// <param name="Segments">The telemetry segments it used (empty for a record-only answer).</param>
/// <param name="Record">The cost record it used, null when telemetry alone sufficed.</param>
internal sealed record Answer(Source Source, ClaudeTokenTotals Total, double? CostUsd,
IReadOnlyList<ClaudeTelemetrySegment> Segments, ClaudeCostState? Record);

/// <summary>Launch-time slack for the telemetry first-event match.</summary>
internal static readonly TimeSpan LaunchSlack = TimeSpan.FromMinutes(2);

/// <summary>
/// Append-boundary slack: an event after the record that comes more than this far
/// <i>before</i> the first appended segment's launch is a turn the ledger never priced.
/// </summary>
internal static readonly TimeSpan AppendSlack = TimeSpan.FromSeconds(5);

/// <summary>
/// Resolves a transcript's exact answer, or null when it isn't fully accounted for (plain
/// transcript estimate stands).
/// </summary>
/// <remarks>
/// A cost record for this session that covers it is the base, extended by telemetry segments
/// launched after its append boundary. Without such a record, a telemetry-only answer survives
/// only when the chain covers its transcript from the start
/// (<see cref="ClaudeTelemetrySession.CoveredFromStart"/>) and starts within
/// <see cref="LaunchSlack"/> of the first archived event. A sealed chain must dominate the
/// transcript total.
/// </remarks>
/// <param name="earliestEventUtc">The chain's first archived event, when known.</param>
internal static Answer? Resolve(string sessionId, DateTime? earliestEventUtc,
ClaudeCostState? record, ClaudeTokenTotals? appendedSinceRecord,
DateTime? firstEventAfterRecordUtc,
ClaudeTokenTotals? transcriptTotal, ClaudeTelemetrySession? row)
{
// Never lend telemetry across sessions.
if (row != null && !string.Equals(row.SessionId, sessionId, StringComparison.Ordinal))
{
// A mismatched row is dropped rather than failing the call, so the record branch can still answer
// alone.
row = null;
}

if (@record is not null && string.Equals(@record.SessionId, sessionId, StringComparison.Ordinal)
&& @record.CoversSession(earliestEventUtc))
{
// Telemetry segments launched after the record's append boundary extend it.
var recordedBefore = row is null ? null : @record.LastEventBeforeUtc;
// Appended segments must launch strictly after the record's append boundary and have made at least
// one API call. With no telemetry row or no boundary the list is empty, so the record has to stand
// alone.
var appended = recordedBefore is null
? new List<ClaudeTelemetrySegment>()
: row!.Segments.Where(s => s.LaunchStartedAtUtc is { } birth
&& birth > recordedBefore.Value && s.ApiCalls > 0).ToList();
if (appended.Count == 0)
{
// Nothing new to add — the record's own total stands, but only when nothing was
// appended to the transcript since it was written.
if (appendedSinceRecord is null || !appendedSinceRecord.Value.IsZero)
{
// A null count means the appended part is unknown and a non-zero one means unpriced tokens exist,
// so either way the record's own total would undercount.
return null;
}
return new Answer(ClaudeExactUsage.Source.CostRecord, @record.Tokens,
@record.CostUsd, Array.Empty<ClaudeTelemetrySegment>(), @record);
}
// Match-before-spawn: every appended segment launched at or after the record's append
// boundary (within clock slack).
var followsBirth = appended.Min(s => s.LaunchStartedAtUtc!.Value);
// Nothing flags a turn that comes up to five seconds before the earliest appended launch, so small
// clock differences between the two ledgers pass. For example, a segment launched at 10:00:00
// rejects a first event after the record only if it is earlier than 09:59:55.
if (firstEventAfterRecordUtc is { } quietAfter
&& quietAfter < followsBirth - AppendSlack)
{
// A turn the ledger never priced: adding the telemetry would stack unpriced turns
// on a priced total.
return null;
}
// The record's tokens are the seed, so each appended segment's total adds on top of the priced
// base.
var chainTotal = appended.Aggregate(@record.Tokens, (acc, s) => acc + s.Total);
// A live chain may still be growing, so the dominance check is made only once it is sealed.
if (!row!.Live && transcriptTotal is { } ledgerTranscript)
{
// Dominance: what attaches must cover the whole transcript.
if (!chainTotal.Dominates(ledgerTranscript))
{
return null;
}
}
// Cost: exact only when the record has a cost and every appended segment's cost is known.
var cost = @record.CostUsd is { } recorded && appended.All(s => s.CostKnown)
? recorded + appended.Sum(s => s.CostUsd)
: (double?)null;
return new Answer(ClaudeExactUsage.Source.CostRecordAndTelemetry, chainTotal, cost,
appended, @record);
}
// A telemetry-only answer needs a chain that saw the transcript from its first turn and recorded
// at least one API call.
if (row is null || !row.CoveredFromStart || row.ApiCalls <= 0)
{
return null;
}
// A first archived event more than two minutes before the first segment's launch means turns came
// before telemetry began. When either time is unknown, this check is skipped.
if (earliestEventUtc is { } firstEvent
&& row.Segments[0].LaunchStartedAtUtc is { } firstLaunch
&& firstEvent < firstLaunch - LaunchSlack)
{
return null;
}
if (!row.Live && transcriptTotal is { } transcript && !row.Total.Dominates(transcript))
{
// Dominance, telemetry-only edition (see the ledger branch).
return null;
}
// Telemetry alone: the tokens are exact; the cost only when it is known.
return new Answer(ClaudeExactUsage.Source.Telemetry, row.Total,
row.CostKnown ? row.CostUsd : (double?)null, row.Segments, null);
}
}
