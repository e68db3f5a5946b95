namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// User-visible scope of discarding a folder session, calculated before mutation.
/// </summary>
/// <param name="Repositories">Owned worktree state observed for each repository.</param>
/// <param name="PendingLooseChanges">Paths recorded in the uncommitted ledger, or
/// <c>null</c> when that scope could not be measured.</param>
/// <param name="BackupCount">Loose-file backup directories under the session backup area,
/// or <c>null</c> when the backup scope could not be measured.</param>
/// <param name="CheckFailed">True when discard only obtained the durable impact snapshot.</param>
public sealed record FolderSessionDiscardImpact(
    IReadOnlyList<FolderSessionRepoDiscardImpact> Repositories,
    int? PendingLooseChanges,
    int? BackupCount,
    bool CheckFailed)
{
    /// <summary>
    /// True when destructive undo did not complete.
    /// </summary>
    public bool InterruptedApply { get; init; }
}
