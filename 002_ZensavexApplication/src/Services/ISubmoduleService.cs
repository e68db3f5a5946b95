/*
 * Declares repository-scoped submodule operations: reading submodule info, then initializing,
 * updating or syncing.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

public interface ISubmoduleService
{
    Task<IReadOnlyList<SubmoduleInfo>> GetAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    Task InitAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes init and recursive flags per call, unlike InitAsync and SyncAsync, which take only the
    /// repository id.
    /// </summary>
    Task UpdateAsync(Guid repositoryId, bool init, bool recursive, CancellationToken cancellationToken = default);
    Task SyncAsync(Guid repositoryId, CancellationToken cancellationToken = default);
}
