using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Entities;

/// <summary>
/// One CI check run that belongs to a specific PR head — head-scoped the same
/// way <see cref="InboxPullRequestEvent"/> is, so a re-push never leaves a check
/// from a superseded head lying around claiming that head is still red/green.
///
/// <para>
/// The PR side rolls this list up into a single <c>Rollup</c> state (see
/// <c>InboxPullRequest.RecomputeChecksRollup</c>), recomputed from *all* rows for
/// the current head rather than tracked as a last-one-write-wins scalar — so a
/// failing required check can never be hidden behind an unrelated green one that
/// happens to sync later, and a PR whose checks are merely still running stays
/// <c>Pending</c> instead of being misread as "pass".
/// </para>
/// </summary>
public class InboxPullRequestCheck
{
    public Guid Id { get; init; }

    public Guid InboxPullRequestId { get; init; }

    /// <summary>
    /// The PR head this check ran against — the rollup only reads rows whose
    /// <c>HeadSha</c> matches <c>InboxPullRequest.HeadSha</c>, so superseded
    /// heads' checks fall out of the rollup without ever being deleted (useful
    /// history, and simpler than chasing down exactly which rows a re-push
    /// invalidates).
    /// </summary>
    public Sha HeadSha { get; init; }

    public string CheckName { get; init; } = string.Empty;

    public PrCheckState State { get; init; }

    /// <summary>
    /// The backing field lets MarkNotified flip the flag after construction while the public
    /// surface stays init-only; it only ever moves from false to true.
    /// </summary>
    private bool _notified;

    /// <summary>
    /// Whether the <c>ChecksReady</c> "All checks concluded" notification has
    /// already been written for this row. Per row, not per PR: a PR's checks
    /// re-entering Pending (a re-push landing a fresh head, or a fresh check run
    /// on the current one) mints rows with <c>Notified = false</c>, so the
    /// rollup re-arming and re-notifying happens for free rather than needing
    /// an imperative "reset the flag" call on the PR itself.
    /// </summary>
    public bool Notified
    {
        // Reads the backing field so a MarkNotified call is visible without rebuilding the row.
        get => _notified;
        init => _notified = value;
    }

    public string? Url { get; init; }

    /// <summary>
    /// Defaults to construction time, so a row built without an explicit value carries the moment
    /// it was created in memory, not the provider's time.
    /// </summary>
    public DateTime FirstSeenAt { get; init; } = DateTime.UtcNow;

    public DateTime LastSyncedAt { get; init; } = DateTime.UtcNow;

    /// <summary>Marks the <c>ChecksReady</c> notification as already written for this row.</summary>
    public void MarkNotified() => _notified = true;

    public InboxPullRequest? InboxPullRequest { get; set; }
}
