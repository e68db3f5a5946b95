using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Persistence for the menu-bar inbox's own rows (<see cref="InboxPullRequest"/>, ADR-0137). Deliberately
/// separate from <see cref="IPullRequestRepository"/>: that one caches pushed-down search HITS for the
/// filtered Pull Requests tab — match context that must never decide an inbox question — and its reads
/// only return RELATIONSHIP PRs for the clone they are asked about.
///
/// A different relationship shape where the two share a table, because the inbox is broader than a
/// clone's own PRs (other repositories, other repos' DMs) and adding its columns to that one's unique
/// key would be a check-then-insert race north of 50 million offline searches a month (BATON.md §2).
/// One row per PR is the unique key; WHY it is interesting lives in the reasons and event columns.
/// </summary>
public interface IInboxPullRequestRepository
{
    /// <summary>
    /// The user's OWN open PRs, whatever repository they are in (<see cref="InboxPrReason.Mine"/>) — the
    /// only thing folding compares against review_requested.
    /// </summary>
    Task<IReadOnlyList<InboxPullRequest>> ListMineForAccountAsync(Guid integrationAccountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Open PRs a reason points at. Only ReviewRequested and Mentioned are still polled; <see cref="InboxPrReason.Mine"/> is fed by ListMineForAccountAsync. Both live in one table but are still polled separately because nothing about authorship is observable on a review request and nothing about being asked to review is observable on authorship (ADR-0137).
    /// </summary>
    Task<IReadOnlyList<InboxPullRequest>> ListOpenForAccountAsync(Guid integrationAccountId, InboxPrReason reason, CancellationToken cancellationToken = default);

    /// <summary>
    /// Merged or closed PRs that still have a reason and have not been retired — the crawler's view/archive detection scans these. Adapters must return the written transition fields aligned to each row's concrete kind: adapters must set the row's 'UpdatedAt'/review summary together, so filtering on either alone catches almost nothing.
    /// </summary>
    Task<IReadOnlyList<InboxPullRequest>> ListTerminalUnretiredForAccountAsync(Guid integrationAccountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Other rows on the same repository (host + remote), the subject's own row excluded: feeds check folding and sibling suppression (ADR-0137) — one branch's check bucket covers the whole repository.
    /// </summary>
    Task<IReadOnlyList<InboxPullRequest>> ListSiblingsAsync(InboxPullRequest pullRequest, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fills the row's review/comment transitions (latest review per reviewer + activity keys). The
    /// sync calls this only for rows whose PR came back **updated since the last pass**
    /// (ADR-0137 per-PR deltas) — after that, the stored transitions ARE the answer for an unchanged PR.
    /// The fill must also set 'CommentedAt' on the same row, which activity does not refetch (ADR-0137) — these handlers let callers enforce it.
    /// </summary>
    Task LoadActivityAsync(InboxPullRequest pullRequest, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fills the row's worst-wins check verdict and its `ChecksObservedAt` fact. The sync pairs this refresh with an explicit list_prs_changed signal and calls it for a changed row, or a checks-timeout retry, on the same per-pass basis as LoadActivityAsync.
    /// </summary>
    Task LoadChecksAsync(InboxPullRequest pullRequest, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no inbox row has this id.
    /// </summary>
    Task<InboxPullRequest?> FindAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Add only stages the row; one row per PR is the unique key, so call FindAsync first.
    /// </summary>
    void Add(InboxPullRequest pullRequest);
}
