using Zensavex.Domain.Dto;

namespace Zensavex.Domain.ValueObjects;

/// <summary>What git reports about a checkout: branch, head, primary, lock and prune state.</summary>
public sealed record WorktreeGitFacts(
    string? BranchName,
    Sha? HeadSha,
    bool IsPrimary,
    bool IsLocked,
    string? LockReason,
    bool IsPrunable,
    string? PrunableReason)
{
    /// <summary>The facts of one entry of <c>git worktree list --porcelain</c>.</summary>
    public static WorktreeGitFacts From(WorktreeInfo info) => new(
        info.BranchName,
        Sha.FromNullable(string.IsNullOrEmpty(info.HeadSha) ? null : info.HeadSha),
        info.IsPrimary,
        info.IsLocked,
        info.LockReason,
        info.IsPrunable,
        info.PrunableReason);
}
