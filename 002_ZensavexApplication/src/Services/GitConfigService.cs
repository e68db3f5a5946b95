/*
 * Reads and writes Git config values for either one repository or the global scope. An optional
 * repository id is turned into a path through IGitContextResolver, and the call is then handed to
 * IGitConfig. A null id resolves to a null path, while an id with no matching repository throws
 * KeyNotFoundException from the resolver. Writes and unsets with global set skip resolution
 * entirely, and local ones require a repository.
 */
namespace Zensavex.Application.Services;

using Zensavex.Domain.Interfaces.Git;

/// <summary>Generic read/write over Git config, resolving the repository scope via context.</summary>
public sealed class GitConfigService : IGitConfigService
{
    private readonly IGitContextResolver _context;
    private readonly IGitConfig _git;

    public GitConfigService(IGitContextResolver context, IGitConfig git)
    {
        _context = context;
        _git = git;
    }

    public async Task<IReadOnlyList<(string Key, string Value)>> ListAsync(
        Guid? repositoryId, string? regexp, CancellationToken cancellationToken = default)
    {
        var repoPath = await _context.ResolveRepoPathOrNullAsync(repositoryId, cancellationToken);
        return await _git.ListConfigAsync(repoPath, regexp, cancellationToken);
    }

    public async Task<string?> GetAsync(
        Guid? repositoryId, string key, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace key is rejected before any lookup, so no database or Git
        // call is made.
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Config key must not be empty.", nameof(key));

        var repoPath = await _context.ResolveRepoPathOrNullAsync(repositoryId, cancellationToken);
        return await _git.GetConfigAsync(repoPath, key, cancellationToken);
    }

    public async Task SetAsync(
        Guid? repositoryId, string key, string value, bool global,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Config key must not be empty.", nameof(key));

        // With global set, repositoryId is ignored and never looked up.
        if (global)
        {
            await _git.SetGlobalConfigAsync(key, value, cancellationToken);
            return;
        }

        // Resolution returns null only when repositoryId is null, so this error covers a missing
        // id. An unknown id fails earlier with KeyNotFoundException.
        var repoPath = await _context.ResolveRepoPathOrNullAsync(repositoryId, cancellationToken)
            ?? throw new InvalidOperationException("A repository is required to set local config.");
        await _git.SetConfigAsync(repoPath, key, value, cancellationToken);
    }

    public async Task UnsetAsync(
        Guid? repositoryId, string key, bool global,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Config key must not be empty.", nameof(key));

        if (global)
        {
            // The global removal passes a null value to SetGlobalConfigAsync instead of calling
            // UnsetConfigAsync, the same form ClearSshKeyAsync uses.
            await _git.SetGlobalConfigAsync(key, null, cancellationToken);
            return;
        }

        var repoPath = await _context.ResolveRepoPathOrNullAsync(repositoryId, cancellationToken)
            ?? throw new InvalidOperationException("A repository is required to unset local config.");
        await _git.UnsetConfigAsync(repoPath, key, cancellationToken);
    }
}
