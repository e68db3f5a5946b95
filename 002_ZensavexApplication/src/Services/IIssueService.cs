using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

public interface IIssueService
{
    /// <summary>
    /// Must hold IIssueSyncGate. Overlapping syncs race on lookup-or-create upserts.
    /// </summary>
    Task<IssueSyncReport> SyncForAccountAsync(Guid integrationAccountId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same IIssueSyncGate lock as the per-account sync, so a manual sync waits behind
    /// the worker tick.
    /// </summary>
    Task<IssueSyncReport> SyncAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Open, unsnoozed issues; snoozed ones are in ListSnoozedAsync.
    /// </summary>
    Task<IReadOnlyList<AssignedIssueListItem>> ListAssignedAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Archived issues only, kept apart from the assigned and snoozed segments.
    /// </summary>
    Task<IReadOnlyList<AssignedIssueListItem>> ListArchivedAsync(CancellationToken cancellationToken = default);

    // Open-but-snoozed assigned issues — the Snoozed segment and its badge
    // count. Active snoozes only; elapsed snoozes already returned to
    // ListAssignedAsync.
    Task<IReadOnlyList<AssignedIssueListItem>> ListSnoozedAsync(CancellationToken cancellationToken = default);

    // The distinct issue types among OPEN issues across active accounts (the
    // hide chooser's catalog), each with its account's filter config.
    Task<IReadOnlyList<IssueTypeFilterInfo>> ListIssueTypeFiltersAsync(CancellationToken cancellationToken = default);

    // Persists one account's hide-type config and re-hides already-synced
    // open rows whose type the new list now excludes. Empty list = filter off.
    Task SetIssueTypeFilterAsync(Guid integrationAccountId, IReadOnlyCollection<string> hiddenTypes, bool hideSubtasks, CancellationToken cancellationToken = default);
}
