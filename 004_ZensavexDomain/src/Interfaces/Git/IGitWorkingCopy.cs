/*
 * Contract for everyday worktree operations: reading status, staging and unstaging paths or patch
 * hunks, and discarding changes. It also reads checkout state and size, and makes, amends or
 * undoes commits. Each method takes the worktree or checkout path first.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces.Git;

public interface IGitWorkingCopy
{
    Task<IReadOnlyList<WorktreeFileStatus>> GetStatusAsync(string worktreePath, CancellationToken cancellationToken = default);
    Task StageFilesAsync(string worktreePath, IReadOnlyList<string> relativePaths, CancellationToken cancellationToken = default);
    Task StageAllAsync(string worktreePath, CancellationToken cancellationToken = default);
    Task UnstageFilesAsync(string worktreePath, IReadOnlyList<string> relativePaths, CancellationToken cancellationToken = default);
    /// <summary>
    /// Tracked and untracked paths come in separate lists, so the caller must already know which
    /// kind each path is, for example from GetStatusAsync.
    /// </summary>
    Task DiscardFileChangesAsync(string worktreePath, IReadOnlyList<string> trackedPaths, IReadOnlyList<string> untrackedPaths, CancellationToken cancellationToken = default);
    Task DiscardAllChangesAsync(string worktreePath, bool includeUntracked, CancellationToken cancellationToken = default);
    /// <summary>
    /// The hunk methods take raw patch text instead of paths.
    /// </summary>
    Task StageHunkAsync(string worktreePath, string patchContent, CancellationToken cancellationToken = default);
    Task DiscardHunkAsync(string worktreePath, string patchContent, CancellationToken cancellationToken = default);
    Task<bool> IsWorkingTreeCleanAsync(string worktreePath, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> ListTrackedFilesAsync(string worktreePath, string relativePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// These two take a checkoutPath rather than a worktreePath and return a GitCheckoutState and a
    /// GitCheckoutSize.
    /// </summary>
    Task<GitCheckoutState> ReadCheckoutStateAsync(string checkoutPath, CancellationToken cancellationToken = default);
    Task<GitCheckoutSize> ReadCheckoutSizeAsync(string checkoutPath, CancellationToken cancellationToken = default);
    Task CommitAsync(string worktreePath, string message, CancellationToken cancellationToken = default);
    Task<string> GetCommitMessageAsync(string worktreePath, string rev, CancellationToken cancellationToken = default);
    Task AmendCommitAsync(string worktreePath, string message, CancellationToken cancellationToken = default);
    Task UndoLastCommitAsync(string worktreePath, CancellationToken cancellationToken = default);
}
