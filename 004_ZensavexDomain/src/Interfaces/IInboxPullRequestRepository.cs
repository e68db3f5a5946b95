using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces;

public interface IInboxPullRequestRepository
{
    // Owned by this integration account, so a GitLab review asker
    // never appears in the sidebar's GitHub entry, or vice versa.
    // Ordered newest first.
    Task<IReadOnlyList<InboxPullRequest>> ListMineForAccountAsync(
        Guid integrationAccountId,
        CancellationToken cancellationToken = default);

    // Open, unmerged work where a person is asking for the reviewer's
    // attention, ordered most-overdue first.
    Task<IReadOnlyList<InboxPullRequest>> ListOpenForAccountAsync(
        Guid integrationAccountId,
        InboxPrReason reason,
        CancellationToken cancellationToken = default);

    // Merged or closed, changed recently, and not yet past the grace window
    // that decides whether it is worth keeping.
    Task<IReadOnlyList<InboxPullRequest>> ListTerminalUnretiredForAccountAsync(
        Guid integrationAccountId,
        CancellationToken cancellationToken = default);

    // Other credentials that fetched the same underlying pull request.
    Task<IReadOnlyList<InboxPullRequest>> ListSiblingsAsync(
        InboxPullRequest pullRequest,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fills the activity of the given pull request in place, with no separate return value.
    /// </summary>
    Task LoadActivityAsync(InboxPullRequest pullRequest, CancellationToken cancellationToken = default);
    /// <summary>
    /// Fills checks in place, separately from activity, so each can be loaded only when needed.
    /// </summary>
    Task LoadChecksAsync(InboxPullRequest pullRequest, CancellationToken cancellationToken = default);

    // Tracked for feed items that cannot name a repository without a second
    // request per item.
    Task<InboxPullRequest?> FindAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous, with persistence left to the caller.
    /// </summary>
    void Add(InboxPullRequest pullRequest);
}
