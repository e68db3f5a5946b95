using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

public interface IStashService
{
    /// <summary>
    /// Repository-scoped, because git keeps one stash list shared by all worktrees of a repository.
    /// </summary>
    Task<IReadOnlyList<StashEntry>> ListAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Stashes from this worktree's working tree. keepIndex leaves staged changes in place.
    /// </summary>
    Task PushAsync(Guid worktreeId, string message, bool includeUntracked, bool keepIndex, CancellationToken cancellationToken = default);
    // Pathspec-scoped variant of PushAsync: stashes only the listed paths
    // (git stash push … -- <paths>), so the caller doesn't stash the user's
    // whole worktree to isolate agent-devops changes from protected-branch
    // overlays. Paths are repository-relative; empty list throws.
    Task PushPathsAsync(Guid worktreeId, IReadOnlyList<string> paths, string message, bool includeUntracked, CancellationToken cancellationToken = default);
    /// <summary>
    /// Applies and keeps the entry, so it can be reapplied elsewhere.
    /// </summary>
    Task ApplyAsync(Guid worktreeId, string stashRef, CancellationToken cancellationToken = default);
    /// <summary>
    /// Applies, and git then drops the entry if it applied cleanly.
    /// </summary>
    Task PopAsync(Guid worktreeId, string stashRef, CancellationToken cancellationToken = default);
    /// <summary>
    /// Repository-scoped like ListAsync, since the stash list is shared.
    /// </summary>
    Task DropAsync(Guid repositoryId, string stashRef, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the stash's diff as text without touching any worktree.
    /// </summary>
    Task<string> ShowDiffAsync(Guid repositoryId, string stashRef, CancellationToken cancellationToken = default);
}
