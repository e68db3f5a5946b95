/*
 * Declares the git working-copy operations the app runs against tracked worktrees and their
 * repositories: status and staging, commits and history, branches and diffs, remote sync, and the
 * worktree lifecycle. Most calls take a worktree id. Branch listing, the initial commit, the
 * repository graph, fetch, branch sync state, fast-forward and pruning take a repository id
 * instead, and BackfillHarnessKindAsync takes a filesystem path. Every method is asynchronous, and
 * all but FastForwardBranchAsync accept an optional cancellation token.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

/// <summary>
/// Working copy operations on a tracked worktree: status, staging, commits, branches, diffs,
/// push/pull, and creating, registering and deleting worktrees (see <see cref="WorktreeService"/>).
/// </summary>
public interface IWorktreeService
{
    Task<IReadOnlyList<WorktreeFileStatusItem>> GetStatusAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task StageFilesAsync(Guid worktreeId, IReadOnlyList<string> paths, CancellationToken cancellationToken = default);
    Task UnstageFilesAsync(Guid worktreeId, IReadOnlyList<string> paths, CancellationToken cancellationToken = default);
    /// <summary>
    /// Tracked and untracked paths arrive in separate lists, so a caller must split its selection
    /// by file status before calling.
    /// </summary>
    Task DiscardFileChangesAsync(Guid worktreeId, IReadOnlyList<string> trackedPaths, IReadOnlyList<string> untrackedPaths, CancellationToken cancellationToken = default);
    /// <summary>
    /// A single flag decides whether untracked files are part of a whole-worktree discard; no list
    /// of paths is passed.
    /// </summary>
    Task DiscardAllChangesAsync(Guid worktreeId, bool includeUntracked, CancellationToken cancellationToken = default);
    Task CommitAsync(Guid worktreeId, string message, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike CommitAsync, this returns a bool, so a caller can branch on the outcome of committing
    /// everything.
    /// </summary>
    Task<bool> CommitAllAsync(Guid worktreeId, string message, CancellationToken cancellationToken = default);
    Task<WorktreeListItem> CreateWorktreeAsync(CreateWorktreeRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the same WorktreeListItem shape as CreateWorktreeAsync but takes its own request
    /// type.
    /// </summary>
    Task<WorktreeListItem> RegisterWorktreeAsync(RegisterWorktreeRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// This is the only member addressed by a worktree path string rather than an id.
    /// </summary>
    Task<bool> BackfillHarnessKindAsync(string worktreePath, string harnessKind, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> ListBranchesAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by repository id, because it acts on the repository rather than on one worktree.
    /// </summary>
    Task CreateInitialCommitAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both the starting ref and the row limit are required; neither has a default.
    /// </summary>
    Task<IReadOnlyList<ReflogEntry>> ListCommitsAsync(Guid worktreeId, string sourceRef, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Zensavex.Domain.Graph.CommitGraphRow>> GetGraphAsync(Guid worktreeId, int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// The repository-wide counterpart of GetGraphAsync: same row type, keyed by repository id
    /// instead of worktree id.
    /// </summary>
    Task<IReadOnlyList<Zensavex.Domain.Graph.CommitGraphRow>> GetRepositoryGraphAsync(Guid repositoryId, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BranchSwitchOption>> GetBranchSwitchOptionsAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task<BranchSwitchOutcome> SwitchBranchAsync(Guid worktreeId, string branchName, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FileHistoryEntry>> GetFileHistoryAsync(Guid worktreeId, string relativePath, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PrChangedFile>> GetCommitChangedFilesAsync(Guid worktreeId, string sha, CancellationToken cancellationToken = default);
    Task<string> GetCommitFileDiffAsync(Guid worktreeId, string sha, string filePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// The overload for several files at once still returns one diff string.
    /// </summary>
    Task<string> GetCommitFileDiffAsync(Guid worktreeId, string sha, IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default);
    /// <summary>
    /// rev is optional and defaults to null.
    /// </summary>
    Task<IReadOnlyList<BlameLine>> BlameAsync(Guid worktreeId, string relativePath, string? rev = null, CancellationToken cancellationToken = default);
    Task PushAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task PublishBranchAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task<string?> GetCurrentBranchAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Kept separate from PushAsync and PublishBranchAsync, so a caller picks force-with-lease
    /// explicitly.
    /// </summary>
    Task ForcePushWithLeaseAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task PullAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The overload that takes an explicit PullStrategy; the two-argument PullAsync takes none.
    /// </summary>
    Task PullAsync(Guid worktreeId, PullStrategy strategy, CancellationToken cancellationToken = default);
    Task<BranchComparison> CompareBranchesAsync(Guid worktreeId, string baseRef, string headRef, CancellationToken cancellationToken = default);
    Task<string> GetFileDiffBetweenRefsAsync(Guid worktreeId, string baseRef, string headRef, string filePath, CancellationToken cancellationToken = default);
    Task<WorkspaceReview> GetWorkspaceReviewAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The baseline is the Sha value object rather than a plain string ref.
    /// </summary>
    Task<WorkspaceReview> GetWorkspaceReviewSinceAsync(Guid worktreeId, Sha baselineCommit, CancellationToken cancellationToken = default);
    Task<PrPrefill> GetPrPrefillAsync(Guid worktreeId, string? agentSessionTitle, CancellationToken cancellationToken = default);
    /// <summary>
    /// maxChars is supplied by the caller; no default size is declared.
    /// </summary>
    Task<string> GetWorkspaceReviewDiffAsync(Guid worktreeId, int maxChars, CancellationToken cancellationToken = default);
    /// <summary>
    /// The whitespace mode defaults to WhitespaceMode.None, the same default GetFileDiffAsync uses.
    /// </summary>
    Task<string> GetWorkspaceReviewFileDiffAsync(Guid worktreeId, string refName, string filePath, WhitespaceMode whitespace = WhitespaceMode.None, CancellationToken cancellationToken = default);
    Task FetchAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    Task FetchFromWorktreeAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task<AheadBehind> GetAheadBehindAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task<BranchSyncState> GetBranchSyncStateAsync(Guid repositoryId, string branchName, CancellationToken cancellationToken = default);
    /// <summary>
    /// No cancellation token is accepted, so a caller cannot cancel a fast-forward once it has
    /// started.
    /// </summary>
    Task<BranchSyncState> FastForwardBranchAsync(Guid repositoryId, string branchName);
    /// <summary>
    /// The cached flag picks which side of the diff is asked for; untracked files have their own
    /// call below.
    /// </summary>
    Task<string> GetFileDiffAsync(Guid worktreeId, string relativePath, bool cached, WhitespaceMode whitespace = WhitespaceMode.None, CancellationToken cancellationToken = default);
    Task<string> GetUntrackedFileDiffAsync(Guid worktreeId, string relativePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// By default the local branch is kept, and a forced branch delete happens only when both flags
    /// are set to true.
    /// </summary>
    Task<WorktreeDeleteResult> DeleteWorktreeAsync(Guid worktreeId, bool deleteLocalBranch = false, bool forceBranchDelete = false, CancellationToken cancellationToken = default);
    Task RenameBranchAsync(Guid worktreeId, string newName, CancellationToken cancellationToken = default);
    Task<bool> IsBranchMergedIntoDefaultAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task<bool> IsBranchMergedIntoBaseAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task LockWorktreeAsync(Guid worktreeId, string? reason = null, CancellationToken cancellationToken = default);
    Task UnlockWorktreeAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task PruneWorktreesAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Staging a hunk takes the patch text itself, while DiscardHunkAsync below names a hunk by
    /// file and index.
    /// </summary>
    Task StageHunkAsync(Guid worktreeId, string patchContent, CancellationToken cancellationToken = default);
    /// <summary>
    /// The hunk index is an int position within the file's hunks, not patch content.
    /// </summary>
    Task DiscardHunkAsync(Guid worktreeId, string relativePath, int hunkIndex, CancellationToken cancellationToken = default);
    Task<string?> GetLastCommitMessageAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task AmendCommitAsync(Guid worktreeId, string message, CancellationToken cancellationToken = default);
    Task AddToGitignoreAsync(Guid worktreeId, string line, CancellationToken cancellationToken = default);
    Task<string> GetStagedDiffAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task<bool> IsHeadOnRemoteAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task<bool> IsCommitOnRemoteAsync(Guid worktreeId, string sha, CancellationToken cancellationToken = default);
    Task UndoLastCommitAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Zensavex.Domain.Dto.CommitSignatureStatus>> GetSignatureStatusesAsync(Guid worktreeId, int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns raw bytes instead of text, for a file at a given revision.
    /// </summary>
    Task<byte[]> GetFileBlobAsync(Guid worktreeId, string rev, string relativePath, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetContributorsAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
