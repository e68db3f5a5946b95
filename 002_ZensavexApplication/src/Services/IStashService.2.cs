using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Stash operations. Listing, drop and show work per repository because the stash is shared, while
/// push, apply and pop act on one worktree's working tree.
/// </summary>
public interface IStashService
{
    Task<IReadOnlyList<StashEntry>> ListAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stashes the changes in <paramref name="worktreeId"/>, including untracked files when
    /// <paramref name="includeUntracked"/> is true and keeping the index when
    /// <paramref name="keepIndex"/> is true.
    /// </summary>
    Task PushAsync(Guid worktreeId, string message, bool includeUntracked, bool keepIndex, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stashes only the listed repo-relative <paramref name="paths"/> — the partial
    /// counterpart of <see cref="PushAsync"/>.
    /// </summary>
    Task PushPathsAsync(Guid worktreeId, IReadOnlyList<string> paths, string message, bool includeUntracked, CancellationToken cancellationToken = default);
    /// <summary>
    /// Applies the stash and keeps the entry; PopAsync also removes it.
    /// </summary>
    Task ApplyAsync(Guid worktreeId, string stashRef, CancellationToken cancellationToken = default);
    Task PopAsync(Guid worktreeId, string stashRef, CancellationToken cancellationToken = default);
    /// <summary>
    /// Dropping affects the repository's stash, so it takes a repository id.
    /// </summary>
    Task DropAsync(Guid repositoryId, string stashRef, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the stash diff as text.
    /// </summary>
    Task<string> ShowDiffAsync(Guid repositoryId, string stashRef, CancellationToken cancellationToken = default);
}
