/*
 * Manages the repository catalog: adding, cloning or initializing repositories, listing them and
 * their worktrees, deleting them, and converting a checkout to the worktree layout.
 * InspectForMigrationAsync is the read-only check whose result supplies the inputs for
 * MigrateToWorktreeStructureAsync.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

public interface IRepoService
{
    Task<RepositoryListItem> AddLocalRepositoryAsync(string path, CancellationToken cancellationToken = default);
    Task<CloneRepositoryResult> CloneRepositoryAsync(CloneRepositoryRequest request, CancellationToken cancellationToken = default);
    Task<InitRepositoryResult> InitRepositoryAsync(InitRepositoryRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RepositoryListItem>> ListRepositoriesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// deleteFolderFromDisk defaults to false. Passing true also asks for the repository's folder
    /// on disk to be removed.
    /// </summary>
    Task DeleteRepositoryAsync(Guid repositoryId, bool deleteFolderFromDisk = false, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WorktreeListItem>> ListWorktreesAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    Task<MigrateToWorktreeResult> MigrateToWorktreeStructureAsync(MigrateToWorktreeRequest request, CancellationToken cancellationToken = default);
    Task<MigrateToWorktreePrecheck> InspectForMigrationAsync(string canonicalPath, string knownDefaultBranch, CancellationToken cancellationToken = default);
}
