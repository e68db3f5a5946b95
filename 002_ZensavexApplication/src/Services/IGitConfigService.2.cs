namespace Zensavex.Application.Services;

/// <summary>
/// Untyped read/write surface over the Git config layer — the generic counterpart
/// to <see cref="IGitUserService"/> (which owns the typed identity/signing
/// slice). Backs the config editor pane's RAW mode: power users reach for any key git
/// reads (<c>user.email</c>, <c>commit.gpgsign</c>, <c>core.editor</c>, arbitrary
/// <c>credential.&lt;host&gt;.*</c>, …) without a typed page per knob. Where the schema
/// has a type, prefer the typed service — this surface is the untargeted-key tier.
/// </summary>
public interface IGitConfigService
{
    /// <summary>
    /// Config entries whose value column is non-empty (used for toggle/enum detection
    /// in the config pane) formatted as <c>key=value</c> strings. Caller parses
    /// the <c>=</c> split; the splitting helper
    /// <c>GitConfigReader.ParseGitConfigListResult</c> does this for the common
    /// case. Optional <paramref name="regexp"/> filters the underlying
    /// <c>git config</c> call via its <c>--regexp</c> argument.
    /// </summary>
    Task<IReadOnlyList<(string Key, string Value)>> ListAsync(
        Guid? repositoryId,
        string? regexp,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Read a single key. Null when the key is unset; the GUI maps null to the
    /// schema default so the value falls back to the group's schema-backed system
    /// default without extra plumbing. An empty string is a stored value, not "unset."
    /// </summary>
    Task<string?> GetAsync(Guid? repositoryId, string key, CancellationToken cancellationToken = default);

    /// <summary>Write a single key. Empty <paramref name="value"/> stores an empty string (it is part of the existing git config); use <see cref="UnsetAsync"/> to remove.</summary>
    Task SetAsync(Guid? repositoryId, string key, string value, bool global, CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove a key. Idempotent: a key that is not in git's config (exit 5) counts as
    /// already-unset, so reverting an untouched raw row never fails. Mirrors the tolerance
    /// of <see cref="IGitUserService.SetSigningAsync"/>'s <c>signingkey</c> removal, which
    /// is exactly the "revert to inherit" semantics.
    /// </summary>
    Task UnsetAsync(Guid? repositoryId, string key, bool global, CancellationToken cancellationToken = default);
}
