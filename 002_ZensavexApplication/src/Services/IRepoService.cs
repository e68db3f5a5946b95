using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

public interface IRepoService
{
    /// <summary>
    /// Same signature as IRepositoryProvisioningService.AddLocalRepositoryAsync, where the attach
    /// work now lives.
    /// </summary>
    Task<RepositoryListItem> AddLocalRepositoryAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Mirrors IRepositoryProvisioningService.CloneRepositoryAsync.
    /// </summary>
    Task<CloneRepositoryResult> CloneRepositoryAsync(CloneRepositoryRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Mirrors IRepositoryProvisioningService.InitRepositoryAsync.
    /// </summary>
    Task<InitRepositoryResult> InitRepositoryAsync(InitRepositoryRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RepositoryListItem>> ListRepositoriesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// deleteFolderFromDisk defaults to false, so removing the files is opt-in.
    /// </summary>
    Task DeleteRepositoryAsync(Guid repositoryId, bool deleteFolderFromDisk = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// Worktree rows cached for the repository.
    /// </summary>
    Task<IReadOnlyList<WorktreeListItem>> ListWorktreesAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    // Recent agent-session worktrees for a repository, newest started first,
    // bounded by the from/until window and the limit. Deleted sessions and
    // repositories with no cached worktrees yield an empty list. Backs both
    // the Startups card and the weekly report drawer.
    Task<IReadOnlyList<AgentWorkspaceStart>> ListAgentWorkspaceStartsAsync(Guid repositoryId, DateTime fromUtc, DateTime untilUtc, int limit, CancellationToken ct);

    /// <summary>
    /// Mirrors the provisioning service. Run InspectForMigrationAsync first for its precheck.
    /// </summary>
    Task<MigrateToWorktreeResult> MigrateToWorktreeStructureAsync(MigrateToWorktreeRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Read-only precheck. knownDefaultBranch may be null when no branch is known yet.
    /// </summary>
    Task<MigrateToWorktreePrecheck> InspectForMigrationAsync(string canonicalPath, string? knownDefaultBranch, CancellationToken cancellationToken = default);
}
