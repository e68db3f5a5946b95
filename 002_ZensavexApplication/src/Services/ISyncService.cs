using Zensavex.Domain.Dto;
using Zensavex.Application.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// Local-git sync operations: push, publish, pull, fetch and remote-state queries.
/// </summary>
public interface ISyncService
{
    /// <summary>
    /// Pushes an already-published branch; use PublishBranchAsync for the first push.
    /// </summary>
    Task PushAsync(Guid worktreeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes a worktree's branch to origin (<c>git push -u origin {branch}</c>),
    /// distinct from <see cref="PushAsync"/>, which only
    /// pushes an already-published branch.
    /// </summary>
    Task PublishBranchAsync(Guid worktreeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Force-pushes a worktree's branch (<c>git push --force-with-lease</c>) — destructive for the
    /// remote branch.
    /// </summary>
    Task ForcePushWithLeaseAsync(Guid worktreeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The overload without a strategy leaves the pull strategy unspecified.
    /// </summary>
    Task PullAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task PullAsync(Guid worktreeId, PullStrategy strategy, CancellationToken cancellationToken = default);

    /// <summary>
    /// FetchAsync takes a repository id; FetchFromWorktreeAsync takes a worktree id.
    /// </summary>
    Task FetchAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    Task FetchFromWorktreeAsync(Guid worktreeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Nullable: callers must handle null.
    /// </summary>
    Task<AheadBehind?> GetAheadBehindAsync(Guid worktreeId, CancellationToken cancellationToken = default);

    Task<BranchSyncState> GetBranchSyncStateAsync(
        Guid repositoryId,
        string branchName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no cancellation token, so once started it cannot be cancelled. Returns the branch
    /// state after the fast-forward.
    /// </summary>
    Task<BranchSyncState> FastForwardBranchAsync(
        Guid repositoryId,
        string branchName);

    /// <summary>
    /// Both checks take a worktree id, so they answer for that worktree's remote view.
    /// </summary>
    Task<bool> IsHeadOnRemoteAsync(Guid worktreeId, CancellationToken cancellationToken = default);

    Task<bool> IsCommitOnRemoteAsync(Guid worktreeId, string sha, CancellationToken cancellationToken = default);
}
