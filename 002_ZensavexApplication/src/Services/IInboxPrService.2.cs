using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Github PR inbox discovery (item 9): syncs PRs where the configured accounts are requested
/// reviewers into notification rows.
/// </summary>
public interface IInboxPrService
{
    /// <summary>Discover review requests for ONE account on demand. Per-PR/per-comment-source faults degrade to Partial, not Skipped.</summary>
    Task<InboxPrSyncReport> SyncForAccountAsync(Guid integrationAccountId, CancellationToken cancellationToken = default);

    /// <summary>Periodic-timer entry point — every configured account. An account's failure lands in <see cref="InboxPrSyncReport.Skipped"/>/<see cref="InboxPrSyncReport.Failures"/>, never aborts.</summary>
    Task<InboxPrSyncReport> SyncAllAsync(CancellationToken cancellationToken = default);

    /// <summary>Inbox slice (dismissed excluded, snoozed removed while snoozed), pinned-first then newest-first; carries the feed-poll ETag like the issue list.</summary>
    Task<IReadOnlyList<InboxPrItem>> ListInboxAsync(CancellationToken cancellationToken = default);

    /// <summary>Dismissed reviews (trash), newest-first.</summary>
    Task<IReadOnlyList<InboxPrItem>> ListArchivedAsync(CancellationToken cancellationToken = default);

    /// <summary>Actively-snoozed reviews (snooze <c>ExpiresAt</c> unset or in the future), newest-first.</summary>
    Task<IReadOnlyList<InboxPrItem>> ListSnoozedAsync(CancellationToken cancellationToken = default);
}
