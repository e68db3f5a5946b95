namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// Baseline context captured at hand-off (specs 308 + 306/33 §8): the source
/// document's status, latest changelog id, and the hand-off time, snapshotted so the
/// holder flags staleness when the document has advanced and a definition can
/// compare the live document to the hand-off baseline.
/// </summary>
public sealed record RunBaseline(string Status, string ChangelogId, DateTimeOffset At);
