/*
 * Derives summary counts from one repository's scanned worktrees, recomputing them on each
 * property read.
 */
namespace Zensavex.Application.Services;

/// <summary>Aggregated health for every worktree of one repository.</summary>
public sealed record RepoHealthSnapshot(
    Guid RepositoryId,
    DateTimeOffset ScannedAtUtc,
    IReadOnlyList<WorktreeHealthItem> Worktrees)
{
    /// <summary>
    /// A null Health fails these patterns, so such worktrees count in none of the health totals.
    /// </summary>
    public int DirtyCount => Worktrees.Count(w => w.Health is { IsDirty: true });
    public int ConflictCount => Worktrees.Count(w => w.Health is { HasConflicts: true });
    /// <summary>
    /// Ahead 2/behind 0 is unpushed; ahead 2/behind 1 counts only as diverged.
    /// </summary>
    public int UnpushedCount => Worktrees.Count(w => w.Health is { AheadCount: > 0, BehindCount: 0 });
    public int DivergedCount => Worktrees.Count(w => w.Health is { AheadCount: > 0, BehindCount: > 0 });
    public int MissingPathCount => Worktrees.Count(w => w.PathMissing);
}
