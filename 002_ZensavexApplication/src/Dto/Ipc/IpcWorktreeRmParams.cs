namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Parameters for a <c>worktree.rm</c> RPC. Tears down a Zensavex-created
/// sibling worktree: soft-refuses when the worktree has uncommitted changes,
/// prunes the <c>.git/worktrees/&lt;folder&gt;/</c> admin folder, and
/// (optionally) deletes the local branch that createWorktree provisioned.
/// </summary>
/// <param name="WorktreeId">Identity of the worktree row to remove.</param>
/// <param name="DeleteLocalBranch">When true, after the worktree folder is
/// torn down, ask <c>IGitService.DeleteLocalBranchIfMergedAsync</c> to
/// drop the local branch (only if its HEAD is merged into the default
/// branch). Remote stays untouched.</param>
public sealed record IpcWorktreeRmParams(
    Guid WorktreeId,
    Boolean DeleteLocalBranch);
