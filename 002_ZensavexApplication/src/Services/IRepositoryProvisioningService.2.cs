using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Provisions or adopts a repository locally: cloning, initializing, adopting an
/// existing directory, and converting a repository to the worktree layout.
/// </summary>
public interface IRepositoryProvisioningService
{
    /// <summary>Clones a remote repository.</summary>
    Task<CloneRepositoryResult> CloneRepositoryAsync(CloneRepositoryRequest request, CancellationToken cancellationToken = default);

    /// <summary><c>git init</c> a new local directory.</summary>
    Task<InitRepositoryResult> InitRepositoryAsync(InitRepositoryRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adopts a directory already on disk into the catalog. Must already be a git repository
    /// or git worktree.
    /// </summary>
    Task<RepositoryListItem> AddLocalRepositoryAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Read-only summary of whether <paramref name="canonicalPath"/> can be
    /// converted to the worktree layout.</summary>
    Task<MigrateToWorktreePrecheck> InspectForMigrationAsync(string canonicalPath, string knownDefaultBranch, CancellationToken cancellationToken = default);

    /// <summary>
    /// Converts a repository into a Zensavex-managed worktree repository in place.
    /// See <see cref="MigrateToWorktreePrecheck"/> for gathering the request's inputs.
    /// </summary>
    Task<MigrateToWorktreeResult> MigrateToWorktreeStructureAsync(MigrateToWorktreeRequest request, CancellationToken cancellationToken = default);
}
