/*
 * Validates config arguments and maps an optional repository id to a path before passing list,
 * get, set and unset calls to IGitConfig. The repository id goes through
 * ResolveRepoPathOrNullAsync, which yields null when no id is given and throws
 * KeyNotFoundException when the id matches no repository. A null path therefore always means that
 * no repository was given. Set and unset with global true skip resolution and write global config;
 * otherwise a repository is required.
 */
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

/// <summary>
/// Reads and writes raw git config across the three scopes, delegating to
/// <see cref="IGitConfig"/>. Service-level value add: argument validation, scope resolution
/// (global vs local), and an explicit workspace → repo context for local scope.
/// </summary>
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

    public async Task<string?> GetAsync(Guid? repositoryId, string key, CancellationToken cancellationToken = default)
    {
        // Whitespace-only keys such as "  " are rejected before any database or git call.
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Config key must not be empty.", nameof(key));

        var repoPath = await _context.ResolveRepoPathOrNullAsync(repositoryId, cancellationToken);
        return await _git.GetConfigAsync(repoPath, key, cancellationToken);
    }

    public async Task SetAsync(Guid? repositoryId, string key, string? value, bool global,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Config key must not be empty.", nameof(key));

        if (global)
        {
            await _git.SetGlobalConfigAsync(key, value, cancellationToken);
            return;
        }

        // This is reached with null only when repositoryId is null, because an unknown id has
        // already thrown KeyNotFoundException. For example, SetAsync(null, "user.name", "x",
        // global: false) throws here.
        var repoPath = await _context.ResolveRepoPathOrNullAsync(repositoryId, cancellationToken)
            ?? throw new InvalidOperationException("A repository is required to set local config.");
        await _git.SetConfigAsync(repoPath, key, value, cancellationToken);
    }

    public async Task UnsetAsync(Guid? repositoryId, string key, bool global,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Config key must not be empty.", nameof(key));

        if (global)
        {
            // A global unset is a SetGlobalConfigAsync call with a null value, while the local
            // branch uses a separate UnsetConfigAsync call.
            await _git.SetGlobalConfigAsync(key, null, cancellationToken);
            return;
        }

        var repoPath = await _context.ResolveRepoPathOrNullAsync(repositoryId, cancellationToken)
            ?? throw new InvalidOperationException("A repository is required to unset local config.");
        await _git.UnsetConfigAsync(repoPath, key, cancellationToken);
    }
}
