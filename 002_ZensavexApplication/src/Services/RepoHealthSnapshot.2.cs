/*
 * Holds one repository's scan result as a timestamped list of worktrees, each with an optional
 * health reading; the counts below are recomputed from that list on every access.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

public sealed record WorktreeHealthItem(
    Guid WorktreeId,
    string Path,
    bool IsPrimary,
    bool PathMissing,
    WorktreeHealth? Health);

public sealed record RepoHealthSnapshot(
    Guid RepositoryId,
    DateTimeOffset ScannedAtUtc,
    IReadOnlyList<WorktreeHealthItem> Worktrees)
{
    public int DirtyCount => Worktrees.Count(w => w.Health?.IsDirty == true);
    public int ConflictCount => Worktrees.Count(w => w.Health?.HasConflicts == true);
    /// <summary>
    /// A null Health is counted in no Health-based total; ahead 2/behind 0 counts as unpushed and
    /// ahead 2/behind 1 as diverged, so these two counts never overlap.
    /// </summary>
    public int UnpushedCount => Worktrees.Count(w => w.Health is { AheadCount: > 0, BehindCount: 0 });
    public int DivergedCount => Worktrees.Count(w => w.Health is { AheadCount: > 0, BehindCount: > 0 });
    public int MissingPathCount => Worktrees.Count(w => w.PathMissing);
}
