/*
 * Reads up to max reflog entries for one ref in a repository, and creates a branch at a given SHA.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

public interface IReflogService
{
    Task<IReadOnlyList<ReflogEntry>> ListAsync(Guid repositoryId, string refName, int max, CancellationToken cancellationToken = default);
    Task CreateBranchFromAsync(Guid repositoryId, string branchName, string sha, CancellationToken cancellationToken = default);
}
