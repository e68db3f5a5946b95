using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces.Git;

/// <summary>
/// Reads a repository's layout and remotes, and creates or re-points repositories.
/// </summary>
public interface IGitRepositoryProbe
{
    /// <summary>
    /// For a plain repository path; ProbeDiscoveryAsync also covers worktree pointer files.
    /// </summary>
    Task<RepositoryProbe> ProbeRepositoryAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Classifies what kind of git layout <paramref name="path"/> names. Distinct from
    /// <see cref="ProbeRepositoryAsync"/> because it must handle worktree pointer files
    /// (a <c>.git</c> FILE, not a directory).
    /// </summary>
    Task<GitDiscoveryProbe> ProbeDiscoveryAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Null when no default branch can be found.
    /// </summary>
    Task<string?> GetDefaultBranchAsync(string path, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GitRemote>> GetRemotesAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Makes a bare copy of sourcePath at targetBarePath.
    /// </summary>
    Task CloneBareAsync(string sourcePath, string targetBarePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Replaces the URL of an existing remote.
    /// </summary>
    Task SetRemoteUrlAsync(string repoPath, string remoteName, string url, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null defaultBranch leaves the choice of first branch to git.
    /// </summary>
    Task InitRepositoryAsync(string path, string? defaultBranch = null, CancellationToken cancellationToken = default);
}
