/*
 * Looks up the WorkspaceLaunchSpec for a worktree, keyed by its path.
 */
using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

public interface IWorkspaceLaunchService
{
    Task<WorkspaceLaunchSpec> GetAsync(string worktreePath, CancellationToken cancellationToken = default);
}
