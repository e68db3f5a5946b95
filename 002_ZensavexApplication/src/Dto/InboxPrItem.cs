using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

/// <summary>
/// One rendered PR card in the inbox: a single PR plus its newest events.
/// <see cref="TopKind"/> is the kind of the PR's anchor event. Because the inbox
/// aggregates across repositories, the repository name travels with every item.
/// </summary>
/// <param name="Provider">Git provider of the PR's origin.</param>
/// <param name="ExternalUrl">Where to open the PR in the browser.</param>
/// <param name="AuthorLogin">The PR's author login.</param>
/// <param name="AuthorIsMe">Whether <see cref="AuthorLogin"/> is the client's
/// own login; the presentation layer decides how that reads.</param>
/// <param name="State">The PR's remote state.</param>
/// <param name="AnchorReason">The anchor event's reason.</param>
/// <param name="TopKind">The anchor's kind.</param>
/// <param name="Events">The PR's newest events, one per kind.</param>
/// <param name="LatestEventAt">When this PR's newest event was recorded.</param>
/// <param name="LatestEventSeenAt">When the client last acknowledged this PR's
/// events.</param>
/// <param name="FirstSeenAt">When this client first recorded the PR.</param>
/// <param name="IsUnread">Whether the PR has events the client has not yet
/// acknowledged.</param>
/// <param name="PinnedAt">When the user pinned the PR, or null if unpinned.</param>
/// <param name="DismissedAt">When the user dismissed the PR, or null if
/// active.</param>
/// <param name="SiblingIds">The inbox ids of this PR's duplicates seen from
/// other providers. Empty for most PRs.</param>
/// <param name="Facts">The PR's own metadata for the inbox's detail view.</param>
/// <param name="Comments">The PR's comments for the detail view.</param>
/// <param name="Checks">The PR's check outcomes for the detail view.</param>
/// <param name="Reviews">The PR's reviewers for the detail view.</param>
/// <param name="Ending">How the PR ended, or null while it is still open.</param>
/// <param name="SnoozedUntil">Until when the PR is snoozed, or null.</param>
public sealed record InboxPrItem(
    Guid Id,
    IReadOnlyList<Guid> SiblingIds,
    ProviderKind Provider,
    string ExternalId,
    string ExternalUrl,
    string Title,
    string RepositoryName,
    string SourceBranch,
    string TargetBranch,
    string HeadShaShort,
    string MergeCommitShaShort,
    string AuthorLogin,
    bool AuthorIsMe,
    PullRequestState State,
    InboxPrReason AnchorReason,
    InboxPrEventKind TopKind,
    IReadOnlyList<InboxPrEventItem> Events,
    DateTime LatestEventAt,
    DateTime LatestEventSeenAt,
    DateTime FirstSeenAt,
    bool IsUnread,
    DateTime? PinnedAt,
    DateTime? DismissedAt,
    InboxPrFacts Facts,
    IReadOnlyList<InboxPrCommentItem> Comments,
    IReadOnlyList<InboxPrCheckItem> Checks,
    IReadOnlyList<InboxPrReviewItem> Reviews,
    InboxPrEnding? Ending = null,
    DateTime? SnoozedUntil = null);
