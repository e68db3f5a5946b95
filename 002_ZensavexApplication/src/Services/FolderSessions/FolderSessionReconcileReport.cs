namespace Zensavex.Application.Services.FolderSessions;

using System.Collections.Generic;

/// <summary>The result of one nightly reconcile pass (<see cref="FolderSessionService.ReconcileNightlyAsync"/>).</summary>
/// <param name="NeedsAttention">Sessions the pass could not finish — a limit hit mid-pass, an
/// indeterminate integration, unreadable lease/recovery metadata, a transient storage outage. Listing
/// is not an alert; aggregation belongs to a later operations surface.</param>
/// <param name="PendingCleanups">Aborted or discarded sessions whose worktree the worker could not
/// walk. The infrastructure layer already logged each one (privacy-safe).</param>
/// <param name="PendingPreparationRollback">Non-committed sessions whose <c>CREATING</c> preparation
/// crashed, now ready for rollback. Terminalization waits a full night past this pass, because a
/// creating insert commits before its round trip wraps up — and a preparation the current process
/// began moments earlier is always left alone by the pass itself.</param>
/// <param name="PendingMergeReconciles">Sessions merge recovery finalized this pass — the stored
/// outcome row, or the merging marker removed when the outcome row is gone. Reported like
/// <paramref name="Changed"/> says, not as a deliberate mutation.</param>
/// <param name="Examined">How many stored rows the pass looked at.</param>
/// <param name="Changed">Whether any session reached a terminal disposition.</param>
internal sealed record FolderSessionReconcileReport(
    IReadOnlyList<FolderSessionReconcileItem> NeedsAttention,
    IReadOnlyList<FolderSessionReconcileItem> PendingCleanups,
    IReadOnlyList<FolderSessionReconcileItem> PendingPreparationRollback,
    IReadOnlyList<FolderSessionReconcileItem> PendingMergeReconciles,
    int Examined,
    bool Changed)
{
    /// <summary>The report for a pass that found nothing, and the default every deferred pass path
    /// reports (<c>outcome-unavailable</c>).</summary>
    public static FolderSessionReconcileReport Empty { get; } = new([], [], [], [], 0, false);

    /// <summary>Agent-ended-with-Zensavex findings: visible when something else put them in the report,
    /// never enough to mark the pass <see cref="Changed"/>.</summary>
    public IReadOnlyList<FolderSessionReconcileItem> AgentsEndedWithZensavex { get; init; } = [];
}
