using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

public interface IInboxPrService
{
    /// <summary>
    /// Must run under IInboxSyncGate. Overlapping syncs race on lookup-or-create and duplicate rows
    /// keyed by PullRequestId.
    /// </summary>
    Task<InboxPrSyncReport> SyncForAccountAsync(Guid integrationAccountId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Shares the IInboxSyncGate lock with SyncForAccountAsync and the mention scan.
    /// </summary>
    Task<InboxPrSyncReport> SyncAllAsync(CancellationToken cancellationToken = default);
    // Lists inbox rows for the active, non-archived, non-snoozed set the UI shows.
    // Snoozed rows live behind ListSnoozedAsync; the inbox surfaces only what's
    // currently the user's problem (active snoozes are filtered, elapsed snoozes
    // have already returned because the lifecycle clears SnoozedUntil later).
    Task<IReadOnlyList<InboxPrItem>> ListInboxAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Archived rows only; ListInboxAsync excludes them.
    /// </summary>
    Task<IReadOnlyList<InboxPrItem>> ListArchivedAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Only snoozes still in the future.
    /// </summary>
    Task<IReadOnlyList<InboxPrItem>> ListSnoozedAsync(CancellationToken cancellationToken = default);
}
