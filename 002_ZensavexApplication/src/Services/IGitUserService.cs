using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

public interface IGitUserService
{
    Task<GitUserConfig> GetGlobalAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Local reads and writes key on a repository path, while the signing methods below key on a
    /// repository id.
    /// </summary>
    Task<GitUserConfig> GetLocalAsync(string repoPath, CancellationToken cancellationToken = default);
    Task SaveGlobalAsync(GitUserConfig config, CancellationToken cancellationToken = default);
    /// <summary>
    /// Saves to the repository at repoPath only. Globals stay untouched, so a local value overrides
    /// rather than replaces them.
    /// </summary>
    Task SaveLocalAsync(string repoPath, GitUserConfig config, CancellationToken cancellationToken = default);
    // The single seam every commit path resolves signing through. A
    // repository id layers its stored overlay over the global config;
    // null means global-only.
    Task<SigningConfig> GetSigningAsync(Guid? repositoryId, CancellationToken cancellationToken = default);
    // The repo-local raw truth — null when the repo adds nothing over the
    // globals — so the profile screen can tell a per-repo override from a
    // value inherited from global.
    Task<Dto.GitSigningOverride> GetLocalSigningAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    // Normalizes then validates, so a bad format never reaches disk. When
    // the normalized key equals the global key the local row is dropped,
    // so a repo holds an override only while it genuinely diverges.
    Task SetSigningAsync(Guid? repositoryId, SigningConfig config, bool global, CancellationToken cancellationToken = default);
}
