using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// The persisted half of the account-problem tray. It exists so a problem
/// survives the restart that follows it — the scheduler's in-memory history
/// resets on every launch, which is exactly when the fix has just happened and
/// exactly when the recurrence gate would otherwise stop saying saved.
/// </summary>
public interface IAccountSyncProblemStore
{
    /// <summary>
    /// Lists every persisted problem. The store keeps at most one row per account and feed.
    /// </summary>
    Task<IReadOnlyList<AccountSyncProblem>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Overwrites the same (account, feed) row rather than appending: a problem
    /// is a present-tense fact, and a sync that failed a hundred times has not
    /// said anything a hundred-times-the-length log would say better.
    /// </summary>
    Task RecordAsync(
        Guid accountId,
        AccountSyncFeed feed,
        AccountSyncProblemKind kind,
        string? resource,
        DateTime occurredAt,
        DateTime? retryAt,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes only the row for this account and feed. Other feeds of the same account keep their
    /// problems.
    /// </summary>
    Task ClearAsync(Guid accountId, AccountSyncFeed feed, CancellationToken cancellationToken = default);
}
