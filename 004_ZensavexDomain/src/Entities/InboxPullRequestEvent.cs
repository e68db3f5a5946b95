using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Entities;

/// <summary>
/// One row per genuinely new inbox event (PR merged/closed, comment added, CI check
/// changed, approval) — analogous to <see cref="NotificationEvent"/>, but a distinct
/// entity: <see cref="NotificationEvent"/> is git-branch structured data (a ref
/// created/updated/deleted), while an inbox event is provider activity against a
/// PR/issue/commit you authored, which has none of that ref-specific shape
/// (<c>FullRef</c>/<c>OldSha</c>/<c>NewSha</c>) or its dedupe-key scheme.
///
/// <para>
/// Owned by <see cref="InboxPullRequest"/> via EF Core aggregate ownership
/// (<c>OwnsMany</c>), mirroring how <see cref="PullRequestComment.FixJobs"/> is
/// already owned: these rows have no meaning outside their PR and are queried
/// together with it, never on their own. Deleting a PR cascades its events.
/// </para>
/// </summary>
public class InboxPullRequestEvent
{
    /// <summary>
    /// Not enforced in this type; Detail may exceed it if a caller skips the trim.
    /// </summary>
    public const int MaxDetailLength = 2000;

    public Guid Id { get; init; }

    public Guid InboxPullRequestId { get; init; }

    public InboxPrEventKind Kind { get; init; }

    public DateTime OccurredAt { get; init; }

    /// <summary>
    /// Unlike the sibling entities, there is no default here, so an unset value stays
    /// DateTime.MinValue.
    /// </summary>
    public DateTime FirstSeenAt { get; init; }

    /// <summary>
    /// Null means "not yet notified"; MarkNotified fills it once and never clears it.
    /// </summary>
    private DateTime? _notifiedAt;

    public DateTime? NotifiedAt
    {
        get => _notifiedAt;
        init => _notifiedAt = value;
    }

    /// <summary>E.g. "passed"/"failed" for a check, "approved" for a review — provider-specific wording, not parsed for meaning.</summary>
    public string? Summary { get; init; }

    /// <summary>Longer provider-supplied context, trimmed to <see cref="MaxDetailLength"/> elsewhere before construction, not policed here.</summary>
    public string? Detail { get; init; }

    /// <summary>Deep link back to the provider's UI for this activity, when it exposes one.</summary>
    public string? Url { get; init; }

    public Sha? HeadSha { get; init; }

    public string? BranchName { get; init; }

    public string? DetailExternalId { get; init; }

    /// <summary>
    /// Stable key for "has this activity already been surfaced", e.g.
    /// "github:pull:42:state:closed".
    /// </summary>
    public string DedupeKey { get; init; } = string.Empty;

    public string ActorExternalId { get; init; } = string.Empty;

    public string? ActorLogin { get; init; }

    public InboxPullRequest? InboxPullRequest { get; set; }

    /// <summary>Stamps the notification time once; later calls keep the first stamp.</summary>
    public void MarkNotified(DateTime nowUtc)
    {
        // The null check keeps the first stamp, so a repeated call with a later time cannot move
        // NotifiedAt forward.
        if (_notifiedAt is null)
        {
            _notifiedAt = nowUtc;
        }
    }
}
