using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Issue sync and the queries over synced issues. The sync methods return a report rather than
/// throwing per account.
/// </summary>
public interface IIssueService
{
    /// <summary>
    /// Syncs one account; SyncAllAsync covers every configured account.
    /// </summary>
    Task<IssueSyncReport> SyncForAccountAsync(Guid integrationAccountId, CancellationToken cancellationToken = default);
    Task<IssueSyncReport> SyncAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Reads locally synced assigned issues.
    /// </summary>
    Task<IReadOnlyList<AssignedIssueListItem>> ListAssignedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Archived issues across all configured issue providers. Backs the Issues
    /// surface's "Archived" tab.
    /// </summary>
    Task<IReadOnlyList<AssignedIssueListItem>> ListArchivedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Snoozed issues. Backs the Issues surface's "Snoozed" tab.
    /// </summary>
    Task<IReadOnlyList<AssignedIssueListItem>> ListSnoozedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Optional issue-type filters for the Issues surface.
    /// </summary>
    Task<IReadOnlyList<IssueTypeFilterInfo>> ListIssueTypeFiltersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists the hidden-type set for an account. The same hidden set is used
    /// by sync and by Issues queries.
    /// </summary>
    Task SetIssueTypeFilterAsync(Guid integrationAccountId, IReadOnlyCollection<string> hiddenTypes, bool hideSubtasks, CancellationToken cancellationToken = default);
}
