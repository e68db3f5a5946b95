using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// Merge / rebase / cherry-pick / revert orchestration against a worktree.
/// All conflictable ops leave the worktree in a mergeable state on conflict — no
/// state file is written by Zensavex.
/// </summary>
public interface IBranchOpsService
{
    /// <summary>
    /// On conflict the worktree is left mid-merge; callers check GetMergeStateAsync rather than
    /// expecting an exception for conflicts.
    /// </summary>
    Task MergeAsync(Guid worktreeId, string sourceRef, MergeMode mode, string? message, CancellationToken cancellationToken = default);
    Task RebaseAsync(Guid worktreeId, string ontoRef, RebaseOptions options, CancellationToken cancellationToken = default);
    /// <summary>
    /// With noCommit the picked changes stay staged only, so several shas can be combined into one
    /// commit.
    /// </summary>
    Task CherryPickAsync(Guid worktreeId, IReadOnlyList<string> shas, bool noCommit, CancellationToken cancellationToken = default);
    Task RevertAsync(Guid worktreeId, IReadOnlyList<string> shas, bool noCommit, CancellationToken cancellationToken = default);
    /// <summary>
    /// Read-only; this is how callers detect a conflicted merge, rebase, cherry-pick or revert
    /// after the ops above.
    /// </summary>
    Task<MergeState> GetMergeStateAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
