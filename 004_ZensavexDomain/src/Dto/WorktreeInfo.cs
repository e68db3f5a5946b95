namespace Zensavex.Domain.Dto;

/// <summary>
/// A git worktree as reported by <c>git worktree list --porcelain</c>.
/// </summary>
/// <param name="Path">
/// The absolute on-disk path of the worktree.
/// </param>
/// <param name="BranchName">
/// The checked-out branch, without the <c>refs/heads/</c> prefix, or <see langword="null"/> when detached.
/// </param>
/// <param name="HeadSha">
/// The commit the worktree's checkout is at.
/// </param>
/// <param name="IsPrimary">
/// Whether this is the repository's main working tree rather than a linked checkout.
/// </param>
/// <param name="IsLocked">
/// Whether the worktree is locked against pruning.
/// </param>
/// <param name="LockReason">
/// The lock reason, when <paramref name="IsLocked"/> is set and a reason was given.
/// </param>
/// <param name="IsPrunable">
/// Whether the worktree is prunable - its administrative files exist but its directory is gone.
/// </param>
/// <param name="PrunableReason">
/// Why the worktree is prunable, when <paramref name="IsPrunable"/> is set.
/// </param>
/// <param name="IsDetached">
/// Whether the checkout is at a commit rather than on a branch.
/// </param>
/// <param name="IsBare">
/// Whether the worktree is a bare repository entry.
/// </param>
public record WorktreeInfo(
    string Path,
    string? BranchName,
    string HeadSha,
    bool IsPrimary,
    bool IsLocked,
    string? LockReason,
    bool IsPrunable,
    string? PrunableReason,
    bool IsDetached,
    bool IsBare);
