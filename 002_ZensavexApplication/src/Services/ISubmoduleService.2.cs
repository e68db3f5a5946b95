using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Git submodule commands run on a repository.
/// </summary>
public interface ISubmoduleService
{
    /// <summary>
    /// Reads the submodule state without running a network fetch.
    /// </summary>
    Task<IReadOnlyList<SubmoduleInfo>> GetAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    /// <summary><c>git submodule init</c>, no network — registers each submodule's URL so a later update has somewhere to fetch from.</summary>
    Task InitAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// <c>git submodule update</c> — <paramref name="init"/> adds <c>--init</c> so a
    /// not-yet-registered submodule is registered+populated in one step. An explicit,
    /// user-driven network fetch; same shape as <see cref="ISyncService.FetchAsync"/>.
    /// </summary>
    Task UpdateAsync(Guid repositoryId, bool init, bool recursive, CancellationToken cancellationToken = default);

    /// <summary>
    /// <c>git submodule sync</c> — rewrites each submodule's recorded remote URL from
    /// <c>.gitmodules</c>.
    /// </summary>
    Task SyncAsync(Guid repositoryId, CancellationToken cancellationToken = default);
}
