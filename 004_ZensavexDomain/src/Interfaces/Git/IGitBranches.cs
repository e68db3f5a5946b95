using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces.Git;

/// <summary>
/// Branch and ref queries; repoPath names the repository, worktreePath one checked-out tree.
/// </summary>
public interface IGitBranches
{
    Task<IReadOnlyList<string>> ListBranchesAsync(string repoPath, CancellationToken cancellationToken = default);
    Task RenameBranchAsync(string repoPath, string oldName, string newName, CancellationToken cancellationToken = default);
    /// <summary>
    /// force deletes the branch even when it is not merged.
    /// </summary>
    Task DeleteBranchAsync(string repoPath, string branchName, bool force, CancellationToken cancellationToken = default);
    /// <summary>
    /// True when branchName's tip is reachable from baseRef.
    /// </summary>
    Task<bool> IsBranchMergedAsync(string repoPath, string branchName, string baseRef, CancellationToken cancellationToken = default);
    /// <summary>Returns the current branch name, or a short (7-char) commit SHA when HEAD is detached. Never null/empty.</summary>
    Task<string> GetCurrentBranchAsync(string worktreePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Point a branch ref at an arbitrary sha (<c>update-ref refs/heads/&lt;name&gt; &lt;sha&gt;</c>).
    /// Never touches the working tree.
    /// </summary>
    Task CreateBranchAtAsync(string repoPath, string branchName, string sha, CancellationToken cancellationToken = default);
    /// <summary>Write an initial commit, so HEAD resolves to a commit.
    /// Used by repository init to give a fresh repo a sync-able branch.</summary>
    Task CreateInitialCommitAsync(string repoPath, string message, CancellationToken cancellationToken = default);
    /// <summary>
    /// Checks out an existing branch in the worktree, which changes files on disk.
    /// </summary>
    Task SwitchBranchAsync(string worktreePath, string branchName, CancellationToken cancellationToken = default);
    /// <summary>Returns the checked-out commit's full SHA, or null when git can't resolve HEAD (fresh repo, dangling HEAD).</summary>
    Task<string?> GetHeadShaAsync(string worktreePath, CancellationToken cancellationToken = default);
    /// <summary>Resolves a ref (a local branch name, or a remote-tracking ref like <c>origin/develop</c>) to its full commit SHA, via
    /// <c>git rev-parse --verify</c>. Returns null when the ref doesn't exist.</summary>
    Task<string?> ResolveRefShaAsync(string repoPath, string refName, CancellationToken cancellationToken = default);
    /// <summary>
    /// Null when HEAD does not resolve to a commit.
    /// </summary>
    Task<DateTimeOffset?> GetHeadCommitTimeAsync(string worktreePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// The counts are taken against the worktree's own upstream, not against a ref the caller
    /// passes.
    /// </summary>
    Task<AheadBehind> GetAheadBehindAsync(string worktreePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Upstream data for a named branch, not for whatever is checked out now.
    /// </summary>
    Task<BranchUpstream> GetBranchUpstreamAsync(string repoPath, string branchName, CancellationToken cancellationToken = default);
    /// <summary>Commit counts unique to each ref: Ahead = commits in headRef not in baseRef, Behind = the reverse.
    /// Ref-vs-ref counterpart of GetAheadBehindAsync (which resolves the base from a worktree's own upstream).</summary>
    Task<AheadBehind> GetAheadBehindBetweenAsync(string repoPath, string baseRef, string headRef, CancellationToken cancellationToken = default);
    /// <summary>The shared ancestor of two refs (<c>git merge-base</c>), or null when none exists.</summary>
    Task<string?> GetMergeBaseAsync(string repoPath, string refA, string refB, CancellationToken cancellationToken = default);
}
