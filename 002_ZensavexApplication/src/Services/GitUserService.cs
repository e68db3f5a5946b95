namespace Zensavex.Application.Services;

using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces.Git;

/// <inheritdoc />
public class GitUserService : IGitUserService
{
    private readonly IGitConfig _git;
    private readonly IGitContextResolver _context;

    /// <summary>Keys Git signing toggles read; one scoped listing covers all of them.</summary>
    private const string SigningKeysRegexp = @"^(commit\.gpgsign|user\.signingkey|gpg\.format)$";

    /// <summary>Creates the service over Git config access and the context resolver.</summary>
    public GitUserService(IGitConfig git, IGitContextResolver context)
    {
        _git = git;
        _context = context;
    }

    public Task<GitUserConfig?> GetGlobalAsync(CancellationToken cancellationToken = default)
        => _git.GetGitUserAsync(repoPath: null!, cancellationToken);

    public async Task<GitUserConfig?> GetLocalAsync(string? repoPath, CancellationToken cancellationToken = default)
    {
        // The listing returns the effective identity at this scope, so a value inherited from
        // global also counts as set here.
        var cfg = await _git.GetGitUserAsync(repoPath, cancellationToken);

        // If neither name nor email is set, it's not really a local override
        if (cfg.Name == null && cfg.Email == null)
            return null;

        return cfg;
    }

    public Task SaveGlobalAsync(GitUserConfig config, CancellationToken cancellationToken = default)
        => _git.SetGitUserAsync(null, config, global: true, cancellationToken);

    public async Task SaveLocalAsync(string? repoPath, GitUserConfig config, CancellationToken cancellationToken = default)
    {
        await _git.SetGitUserAsync(repoPath, config, global: false, cancellationToken);

        // Local overrides: if the user clears a field in local scope, remove the key so the
        // repo falls back to the global identity rather than silently using a stale local value.
        if (string.IsNullOrWhiteSpace(config.Name))
            await _git.UnsetConfigAsync(repoPath, "user.name", cancellationToken);
        if (string.IsNullOrWhiteSpace(config.Email))
            await _git.UnsetConfigAsync(repoPath, "user.email", cancellationToken);
    }

    public async Task<SigningConfig> GetSigningAsync(
        Guid? repositoryId,
        CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveRepoPathOrNullAsync(repositoryId, cancellationToken);

        // One listing resolves all three keys in Git's own source order, so the last entry for
        // each key is the value Git actually uses (local overrides global).
        var entries = await _git.ListConfigAsync(path, SigningKeysRegexp, cancellationToken);
        var sign = GitConfigLookup.LastValue(entries, "commit.gpgsign");
        var key = GitConfigLookup.LastValue(entries, "user.signingkey");
        var format = GitConfigLookup.LastValue(entries, "gpg.format");

        // An unset or unrecognised gpgsign value is treated as signing off.
        return new SigningConfig(ParseBool(sign) ?? false, key, format);
    }

    /// <inheritdoc />
    public async Task<GitSigningOverride> GetLocalSigningAsync(
        Guid repositoryId,
        CancellationToken cancellationToken = default)
    {
        // A non-existent id throws rather than returning None; None is reached only if the
        // resolved path itself is null.
        var repoPath = await _context.ResolveRepoPathOrNullAsync(repositoryId, cancellationToken);
        if (repoPath == null)
            return GitSigningOverride.None;

        // Only the repository's own config: a value set globally is inherited, not an override.
        var entries = await _git.ListConfigAsync(repoPath, SigningKeysRegexp, cancellationToken, localOnly: true);

        var sign = GitConfigLookup.LastValue(entries, "commit.gpgsign");

        // The raw string is kept beside the parsed value so a value ParseBool cannot read still
        // shows as an override.
        return new GitSigningOverride(
            Sign: ParseBool(sign),
            SignRaw: sign,
            Key: GitConfigLookup.LastValue(entries, "user.signingkey"),
            Format: GitConfigLookup.LastValue(entries, "gpg.format"));
    }

    /// <summary>
    /// Only these spellings are recognised; any other value, or null, gives null rather than a
    /// guess.
    /// </summary>
    private static bool? ParseBool(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "true" or "yes" or "on" or "1" => true,
        "false" or "no" or "off" or "0" => false,
        _ => null
    };

    public async Task SetSigningAsync(
        Guid? repositoryId,
        SigningConfig config,
        bool global,
        CancellationToken cancellationToken = default)
    {
        if (global)
        {
            // Signing is always written as an explicit true or false, while blank key and format
            // remove their keys.
            await _git.SetGlobalConfigAsync(
                "commit.gpgsign",
                config.Sign ? "true" : "false",
                cancellationToken);
            await _git.SetGlobalConfigAsync(
                "user.signingkey",
                string.IsNullOrWhiteSpace(config.Key) ? null : config.Key,
                cancellationToken);
            await _git.SetGlobalConfigAsync(
                "gpg.format",
                string.IsNullOrWhiteSpace(config.Format) ? null : config.Format,
                cancellationToken);
            return;
        }

        var repoPath = await _context.ResolveRepoPathOrNullAsync(repositoryId, cancellationToken)
            ?? throw new InvalidOperationException(
                "Open Settings › Git from a repository before saving its signing settings.");

        // Locally, gpgsign is always written, so even "off" becomes a local override of the global
        // setting.
        await _git.SetConfigAsync(
            repoPath,
            "commit.gpgsign",
            config.Sign ? "true" : "false",
            cancellationToken);

        if (!string.IsNullOrWhiteSpace(config.Key))
        {
            await _git.SetConfigAsync(repoPath, "user.signingkey", config.Key, cancellationToken);
        }
        else
        {
            // A blank key unsets the local entry so the repository falls back to the global
            // signing key.
            await _git.UnsetConfigAsync(repoPath, "user.signingkey", cancellationToken);
        }

        if (!string.IsNullOrWhiteSpace(config.Format))
        {
            await _git.SetConfigAsync(repoPath, "gpg.format", config.Format, cancellationToken);
        }
        else
        {
            await _git.UnsetConfigAsync(repoPath, "gpg.format", cancellationToken);
        }
    }
}
