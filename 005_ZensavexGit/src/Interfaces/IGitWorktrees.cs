using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces.Git;

/// <summary>
/// Linked worktrees of one repository (<c>git worktree</c>), and the ignored files a new
/// worktree may carry over from the checkout it was made from.
/// </summary>
public interface IGitWorktrees
{
    /// <summary>Every worktree git records for the repository, the main one first
    /// (<c>git worktree list --porcelain</c>).</summary>
    Task<IReadOnlyList<WorktreeInfo>> ListWorktreesAsync(string repoPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a worktree at worktreePath. createBranch makes branchName new, starting at baseBranch
    /// (or HEAD when it is null); otherwise the existing branchName is checked out there.
    /// </summary>
    Task CreateWorktreeAsync(string repoPath, string worktreePath, string branchName, bool createBranch, string? baseBranch, CancellationToken cancellationToken = default);

    /// <summary>force also removes a worktree with changes, or a locked one.</summary>
    Task RemoveWorktreeAsync(string repoPath, string worktreePath, bool force, CancellationToken cancellationToken = default);

    Task LockWorktreeAsync(string repoPath, string worktreePath, string? reason, CancellationToken cancellationToken = default);

    Task UnlockWorktreeAsync(string repoPath, string worktreePath, CancellationToken cancellationToken = default);

    /// <summary>Drops the records of worktrees whose folders are gone.</summary>
    Task PruneWorktreesAsync(string repoPath, CancellationToken cancellationToken = default);

    /// <summary>The untracked files of the checkout that the patterns match and that git
    /// ignores there; empty when git cannot answer.</summary>
    Task<IReadOnlyList<string>> ListCarryoverFilesAsync(string checkoutPath, IReadOnlyList<string> patterns, CancellationToken cancellationToken = default);

    /// <summary>Those of the relative paths that git ignores in the checkout.</summary>
    Task<IReadOnlyList<string>> FilterIgnoredFilesAsync(string checkoutPath, IReadOnlyList<string> relativePaths, CancellationToken cancellationToken = default);
}
