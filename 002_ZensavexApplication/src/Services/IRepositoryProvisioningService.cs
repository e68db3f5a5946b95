using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

// Repository provisioning and attach operations. Extracted from RepoService so
// both halves sit under the same 500-line CQ cap; carries the clone, init, bare
// remote/submodule seeding, local attach, and the migrate-to-worktree structure
// work. Shared types (MigrateToWorktreeResult, MigrateToWorktreePrecheck) live
// in Zensavex.Domain.Dto and are referenced from both sides of the boundary.
public interface IRepositoryProvisioningService
{
    /// <summary>
    /// Clone work moved here from RepoService, which keeps the same signature.
    /// </summary>
    Task<CloneRepositoryResult> CloneRepositoryAsync(CloneRepositoryRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Init, with any bare remote or submodule seeding, runs here.
    /// </summary>
    Task<InitRepositoryResult> InitRepositoryAsync(InitRepositoryRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Attaches an existing local path without cloning.
    /// </summary>
    Task<RepositoryListItem> AddLocalRepositoryAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// The read-only half of migration. knownDefaultBranch is nullable when the default branch is
    /// not known up front.
    /// </summary>
    Task<MigrateToWorktreePrecheck> InspectForMigrationAsync(string canonicalPath, string? knownDefaultBranch, CancellationToken cancellationToken = default);
    /// <summary>
    /// Run after InspectForMigrationAsync, which finds what would block the move.
    /// </summary>
    Task<MigrateToWorktreeResult> MigrateToWorktreeStructureAsync(MigrateToWorktreeRequest request, CancellationToken cancellationToken = default);
}
