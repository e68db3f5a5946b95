using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces.Git;

/// <summary>
/// Network operations against named remotes.
/// </summary>
public interface IGitRemotes
{
    Task PushAsync(string worktreePath, string remoteName, string branchName, CancellationToken cancellationToken = default);
    /// <summary>
    /// Like PushAsync, but also records the remote branch as the local branch's upstream.
    /// </summary>
    Task PushSetUpstreamAsync(string worktreePath, string remoteName, string branchName, CancellationToken cancellationToken = default);
    /// <summary>
    /// Overwrites the remote branch only if it still matches what was last fetched.
    /// </summary>
    Task ForcePushWithLeaseAsync(string worktreePath, string remoteName, string branchName, CancellationToken cancellationToken = default);
    /// <summary>
    /// Uses git's configured pull behaviour; the other overload names the strategy.
    /// </summary>
    Task PullAsync(string worktreePath, string remoteName, string branchName, CancellationToken cancellationToken = default);
    Task PullAsync(string worktreePath, string remoteName, string branchName, PullStrategy strategy, CancellationToken cancellationToken = default);
    /// <summary>
    /// Fetches every ref of one remote without changing the working tree.
    /// </summary>
    Task FetchAsync(string repoPath, string remoteName, CancellationToken cancellationToken = default);
    /// <summary>Fetch a specific refspec from a remote (e.g. <c>+refs/heads/&lt;branch&gt;:refs/remotes/&lt;remote&gt;/&lt;branch&gt;</c>).</summary>
    Task FetchRefAsync(string repoPath, string remoteName, string refSpec, CancellationToken cancellationToken = default);
    /// <summary>Whether <paramref name="sha"/> resolves and is reachable from some remote-tracking ref (<c>git branch -r --contains</c>).
    /// False for a local-only commit or a bogus ref.</summary>
    Task<bool> IsCommitOnRemoteAsync(string worktreePath, string sha, CancellationToken cancellationToken = default);
    /// <summary>Probe: does <c>refs/remotes/&lt;remote&gt;/&lt;branch&gt;</c> resolve in this repo?</summary>
    Task<bool> RemoteTrackingBranchExistsAsync(string repoPath, string remoteName, string branchName, CancellationToken cancellationToken = default);
    /// <summary>Pushes one commit to one branch ref of a pinned URL, with no local hooks or configuration taking part.</summary>
    Task PushCommitIsolatedAsync(IsolatedPushRequest request, CancellationToken cancellationToken = default);
}
