using Zensavex.Application.Services.FolderSessions;

namespace Zensavex.Application.Dto.FolderSessions;

// what startup reconciliation (host-start pass) found: rows needing attention plus pending cleanup descriptors and
// bounded info-level telemetry, for the top-of-shell and Agents-page banner plus automatic completion.
public sealed record FolderSessionStartupReport(
    IReadOnlyList<FolderSessionReconcileItem> NeedsAttention,
    IReadOnlyList<FolderSessionReconcileItem> PendingCleanups,
    IReadOnlyList<FolderSessionReconcileItem> PendingPreparationRollback,
    IReadOnlyList<FolderSessionReconcileItem> PendingMergeReconciles)
{
    /// <summary>
    /// Shared instance with all four lists empty, so HasPendingWork is false and
    /// AgentsEndedWithZensavex stays empty.
    /// </summary>
    public static FolderSessionStartupReport Empty { get; } = new(
        [],
        [],
        [],
        []);

    // bounded info-level telemetry: reconciled rows whose agents ended with Zensavex; empty unless set.
    public IReadOnlyList<FolderSessionReconcileItem> AgentsEndedWithZensavex { get; init; } = [];

    /// <summary>
    /// NeedsAttention and AgentsEndedWithZensavex are left out on purpose: only cleanups, rollbacks
    /// and merge reconciles count as pending work, so a report holding only attention rows returns
    /// false.
    /// </summary>
    public bool HasPendingWork => PendingCleanups.Count > 0 ||
                                  PendingPreparationRollback.Count > 0 ||
                                  PendingMergeReconciles.Count > 0;
}
