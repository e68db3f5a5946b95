using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Entities;

/// <summary>
/// One review event on a pull request you authored — approved, changes requested,
/// or commented without a verdict — stored against the Zensavex-side PR model
/// <see cref="InboxPullRequest"/>.
///
/// <para>
/// Named <c>InboxPullRequestReview</c> rather than <c>PullRequestReview</c> for the
/// same reason the PR model itself is <c>InboxPullRequest</c>: these rows track
/// PRs somebody else opened that touch a repo you agent on, and every other
/// <c>InboxPullRequest*</c> type already sits in that inbox-scoped namespace, while
/// a bare <c>PullRequestReview</c> would read as "a review Zensavex opened" — the
/// model-level wording is fine for that (there really is no such cross-provider
/// abstraction), the entity needs to disambiguate.
/// </para>
/// </summary>
public class InboxPullRequestReview
{
    public Guid Id { get; init; }

    public Guid InboxPullRequestId { get; init; }

    public string ExternalId { get; init; } = string.Empty;

    public string AuthorExternalId { get; init; } = string.Empty;

    public string? AuthorLogin { get; init; }

    public PrReviewVerdict Verdict { get; init; }

    public DateTime SubmittedAt { get; init; }

    /// <summary>
    /// Backing field so MarkNotified can set the flag after an init-only construction; it only goes
    /// false to true.
    /// </summary>
    private bool _notified;

    /// <summary>Whether a notification has already been written for this review.</summary>
    public bool Notified
    {
        get => _notified;
        init => _notified = value;
    }

    /// <summary>
    /// Defaults to construction time when the caller gives no value.
    /// </summary>
    public DateTime FirstSeenAt { get; init; } = DateTime.UtcNow;

    public DateTime LastSyncedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Marks this review's notification as already written.
    /// </summary>
    public void MarkNotified() => _notified = true;

    public InboxPullRequest? InboxPullRequest { get; set; }
}
