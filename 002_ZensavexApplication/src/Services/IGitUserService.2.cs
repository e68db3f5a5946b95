/*
 * Contract for reading and saving git user settings, globally or for one repository path, plus
 * signing settings.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

public interface IGitUserService
{
    Task<GitUserConfig> GetGlobalAsync(CancellationToken cancellationToken = default);
    Task<GitUserConfig> GetLocalAsync(string repoPath, CancellationToken cancellationToken = default);
    Task SaveGlobalAsync(GitUserConfig config, CancellationToken cancellationToken = default);
    Task SaveLocalAsync(string repoPath, GitUserConfig config, CancellationToken cancellationToken = default);
    /// <summary>
    /// Signing calls take a nullable repository id instead of a path, and the global flag sets the
    /// scope written.
    /// </summary>
    Task<SigningConfig> GetSigningAsync(Guid? repositoryId, CancellationToken cancellationToken = default);
    Task SetSigningAsync(Guid? repositoryId, SigningConfig config, bool global, CancellationToken cancellationToken = default);
}
