using Zensavex.Domain.Dto;
using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Reads the workspace properties of a worktree.
/// </summary>
public interface IWorkspacePropertiesService
{
    /// <summary>
    /// Looks the worktree up by id.
    /// </summary>
    Task<WorkspacePropertiesDto> GetAsync(Guid worktreeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Locates the most recent pull request for a branch without a worktree.
    /// Returns null when no PR exists for the branch.
    /// </summary>
    Task<WorkspacePrInfo?> FindPrForBranchAsync(
        Guid repositoryId, string branchName, CancellationToken cancellationToken = default);
}
