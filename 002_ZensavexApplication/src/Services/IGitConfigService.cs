/*
 * Declares asynchronous git configuration reads and writes, each scoped by a nullable repository
 * id; only the write calls, SetAsync and UnsetAsync, also take a global flag.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services;

public interface IGitConfigService
{
    Task<IReadOnlyList<(string Key, string Value)>> ListAsync(Guid? repositoryId, string regexp, CancellationToken cancellationToken = default);
    Task<string> GetAsync(Guid? repositoryId, string key, CancellationToken cancellationToken = default);
    Task SetAsync(Guid? repositoryId, string key, string value, bool global, CancellationToken cancellationToken = default);
    Task UnsetAsync(Guid? repositoryId, string key, bool global, CancellationToken cancellationToken = default);
}
