/*
 * Value-compared branch snapshot: upstream, ahead/behind counts, dirty state, change and conflict
 * counts.
 */
namespace Zensavex.Domain.Dto;

public sealed record WorktreeHealth(
    string BranchName,
    string? Upstream,
    bool HasUpstream,
    int AheadCount,
    int BehindCount,
    bool IsDirty,
    int ChangedFileCount,
    bool HasConflicts,
    int ConflictedFileCount);
