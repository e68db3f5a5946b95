/*
 * Reads and writes commit identity and signing settings through IGitConfig, at global scope or in
 * one repository. Identity methods take a repository path directly. Signing methods take an
 * optional repository id and resolve it through IGitContextResolver, where no id reads without a
 * repository and an unknown id throws. Signing values are read with GitConfigLookup.LastValue from
 * a filtered config listing and written key by key, with a blank key or format removed rather than
 * stored empty.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

/// <summary>
/// Reads and writes the git commit identity (user.name / user.email) across global and local
/// scope, and commit signing (commit.gpgsign / user.signingkey / gpg.format). Backed by
/// <see cref="IGitConfig"/>; identity logic is service-level rather than in the adapter.
/// </summary>
public class GitUserService : IGitUserService
{
    private readonly IGitConfig _git;
    private readonly IGitContextResolver _context;

    private const string SigningKeysRegexp = @"^(commit\.gpgsign|user\.signingkey|gpg\.format)$";

    public GitUserService(IGitConfig git, IGitContextResolver context)
    {
        _git = git;
        _context = context;
    }

    public Task<GitUserConfig> GetGlobalAsync(CancellationToken cancellationToken = default)
    {
        return _git.GetGitUserAsync(null, cancellationToken);
    }

    public async Task<GitUserConfig?> GetLocalAsync(string repoPath, CancellationToken cancellationToken = default)
    {
        var result = await _git.GetGitUserAsync(repoPath, cancellationToken);
        // When both Name and Email come back null, the result is null; if either one is set, the
        // whole config is returned.
        return result.Name is null && result.Email is null ? null : result;
    }

    public Task SaveGlobalAsync(GitUserConfig config, CancellationToken cancellationToken = default)
    {
        return _git.SetGitUserAsync(null, config, true, cancellationToken);
    }

    public async Task SaveLocalAsync(string repoPath, GitUserConfig config, CancellationToken cancellationToken = default)
    {
        await _git.SetGitUserAsync(repoPath, config, false, cancellationToken);

        // Blank fields are then removed from local config, so a repository that clears its name
        // falls back to the global user.name in git.
        if (string.IsNullOrWhiteSpace(config.Name))
            await _git.UnsetConfigAsync(repoPath, "user.name", cancellationToken);
        if (string.IsNullOrWhiteSpace(config.Email))
            await _git.UnsetConfigAsync(repoPath, "user.email", cancellationToken);
    }

    public async Task<SigningConfig> GetSigningAsync(Guid? repositoryId, CancellationToken cancellationToken = default)
    {
        var repoPath = await _context.ResolveRepoPathOrNullAsync(repositoryId, cancellationToken);
        var entries = await _git.ListConfigAsync(repoPath, SigningKeysRegexp, cancellationToken);

        var signValue = GitConfigLookup.LastValue(entries, "commit.gpgsign");
        var key = GitConfigLookup.LastValue(entries, "user.signingkey");
        var format = GitConfigLookup.LastValue(entries, "gpg.format");

        // Accepts true, yes and on in any case, and the exact string 1. Anything else, including
        // false, 0 or a missing key, gives false.
        var sign = signValue is not null &&
                   (signValue.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) ||
                    signValue.Trim().Equals("1", StringComparison.Ordinal) ||
                    signValue.Trim().Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                    signValue.Trim().Equals("on", StringComparison.OrdinalIgnoreCase));

        return new SigningConfig(sign, string.IsNullOrEmpty(key) ? null : key, string.IsNullOrEmpty(format) ? null : format);
    }

    public async Task SetSigningAsync(Guid? repositoryId, SigningConfig config, bool global, CancellationToken cancellationToken = default)
    {
        if (global)
        {
            // commit.gpgsign is always written as true or false. A blank key or format is sent as
            // null, the same value GitConfigService uses to unset a global key.
            await _git.SetGlobalConfigAsync("commit.gpgsign", config.Sign ? "true" : "false", cancellationToken);
            await _git.SetGlobalConfigAsync("user.signingkey",
                string.IsNullOrWhiteSpace(config.Key) ? null : config.Key, cancellationToken);
            await _git.SetGlobalConfigAsync("gpg.format",
                string.IsNullOrWhiteSpace(config.Format) ? null : config.Format, cancellationToken);
            return;
        }

        var repoPath = await _context.ResolveRepoPathOrNullAsync(repositoryId, cancellationToken)
            ?? throw new InvalidOperationException("Open Settings > Git > Identity from a repository before saving local signing settings.");

        // Locally the flag is also always written, even when false, so it overrides a global true.
        // A blank key or format is unset so that the global values apply.
        await _git.SetConfigAsync(repoPath, "commit.gpgsign", config.Sign ? "true" : "false", cancellationToken);
        if (!string.IsNullOrWhiteSpace(config.Key))
            await _git.SetConfigAsync(repoPath, "user.signingkey", config.Key, cancellationToken);
        else
            await _git.UnsetConfigAsync(repoPath, "user.signingkey", cancellationToken);

        if (!string.IsNullOrWhiteSpace(config.Format))
            await _git.SetConfigAsync(repoPath, "gpg.format", config.Format, cancellationToken);
        else
            await _git.UnsetConfigAsync(repoPath, "gpg.format", cancellationToken);
    }
}
