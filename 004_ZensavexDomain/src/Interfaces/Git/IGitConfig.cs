using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces.Git;

/// <summary>
/// Reads and writes a repository's <c>user.name</c>/<c>user.email</c> from its Git
/// config. Scoped per repo — each repo has its own saved identity.
///
/// <para><b>Write scope.</b> <c>git config</c> with no scope flag on a bare repo writes
/// to the bare's own config. Use <c>global=true</c> only when the user explicitly opts
/// in via the Global checkbox; that writes to <c>~/.gitconfig</c> via
/// <c>git config --global</c>.
/// </para>
/// </summary>
public interface IGitConfig
{
    /// <summary>
    /// Reads the per-repo identity; writes go through SetGitUserAsync.
    /// </summary>
    Task<GitUserConfig> GetGitUserAsync(string repoPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// global=false writes to the repo's own config; true writes to ~/.gitconfig and affects every
    /// repo of this user.
    /// </summary>
    Task SetGitUserAsync(string repoPath, GitUserConfig config, bool global, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads any single config key via <c>git config --get</c>. Returns null when the
    /// key isn't set (a clean exit code 1, not an error).
    /// </summary>
    Task<string?> GetConfigAsync(string repoPath, string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets a single config key via <c>git config</c>, scoped to the active repo
    /// (no <c>--global</c> / <c>--system</c> flag).
    /// </summary>
    Task SetConfigAsync(string repoPath, string key, string value, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets a git config key at GLOBAL scope (<c>git config --global</c>, which writes to
    /// <c>~/.gitconfig</c>).
    /// </summary>
    Task SetGlobalConfigAsync(string key, string value, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists config entries — all keys when <paramref name="regexp"/> is null
    /// (<c>git config -l</c>), otherwise only keys matching the POSIX regexp
    /// (<c>git config --get-regexp &lt;regexp&gt;</c>). With <paramref name="localOnly"/>, only the
    /// repository's own config (<c>--local</c>); otherwise every scope git reads there.
    /// </summary>
    Task<IReadOnlyList<(string Key, string Value)>> ListConfigAsync(string repoPath, string? regexp, CancellationToken cancellationToken = default, bool localOnly = false);

    /// <summary>
    /// Removes a config key entirely (<c>git config --unset-all</c>). No-op if the key is absent.
    /// </summary>
    Task UnsetConfigAsync(string repoPath, string key, CancellationToken cancellationToken = default);
}
