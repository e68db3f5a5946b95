using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Claude Code profile catalog (see docs/research/claude-profiles.md).
/// One active authenticated identity at a time — Zensavex never auto-switches or destroys
/// <c>~/.claude/*.json</c>. Each profile owns a label, a Claude config directory
/// (<c>CLAUDE_CONFIG_DIR</c>), a harness binary (<c>claude_code_path_override</c>, optional),
/// and a last-validation verdict.
///
/// Catalog scope: the read surface (<see cref="ListAsync"/> / <see cref="GetDefaultAsync"/>
/// / <see cref="GetAsync"/> / <see cref="GetConfigDirectoryAsync"/>) is what every harness-
/// spawning code path needs. The write surface is the additive management surface for multi-
/// account rollover later — it lets you capture account B without switching and provision /
/// prepare their auth before flipping the default. Creation is always explicit, never implicit.
/// </summary>
public interface IClaudeProfileService
{
    /// <summary>
    /// Raw catalog rows without the live-account substitution; switcher UIs should use
    /// GetDisplayListAsync instead.
    /// </summary>
    Task<IReadOnlyList<ClaudeProfile>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Display listing for switcher surfaces: the catalog, with the live signed-in account
    /// substituted for the default profile whenever Zensavex has nothing verdicted for it (a
    /// HOME-layout catalog that never captured the live identity — e.g. one persisted from a
    /// pre-claimed-file build or with no switch in between). Without this, the highlighted
    /// catalog row can disagree with the global identity the rows below it report.
    /// </summary>
    Task<IReadOnlyList<ClaudeProfile>> GetDisplayListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The default profile's label comes from this call; renaming it goes through
    /// SetDefaultNameAsync, never UpdateAsync.
    /// </summary>
    Task<ClaudeProfile> GetDefaultAsync(CancellationToken cancellationToken = default);

    /// <summary>Updates the default profile's name (e.g. a rename of the "Default" row).</summary>
    Task SetDefaultNameAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Capture the <b>default</b> profile's per-account identity (email + Git <c>user.name</c>),
    /// for HOME-layout profiles where the default's <c>~/.claude/.claude.json</c> holds every
    /// account's identity and the plain email capture would mash them into one catalog row.
    /// </summary>
    Task SetDefaultAccountAsync(string email, string label, CancellationToken cancellationToken = default);

    /// <summary>Returns the profile or null when no row with that id exists.</summary>
    Task<ClaudeProfile?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The config directory to hand the harness as <c>CLAUDE_CONFIG_DIR</c> — the live
    /// provisioner read (read before each spawn so a switch takes effect on the next launch
    /// with no restart, rollover plan R2). Null means inherit the ambient environment: the
    /// default profile's own layout — the HOME catalog's "PTY env untouched" identity, and
    /// a caller-default row's entire contract (VA#222147, PR#217).
    /// </summary>
    Task<string?> GetConfigDirectoryAsync(Guid? id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a catalog row for the account already signed in (the provisioning flow reads its
    /// identity, provisions the HOME layout, and only then lands the row — see
    /// <c>ProvisionMissingCatalogProfileCommand</c>), or for an explicit name and config directory
    /// (an account you want to capture without switching).
    /// </summary>
    Task<ClaudeProfile> CreateAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an EXISTING row (must not be the default profile — the default's label
    /// is the display name GetDefaultAsync attaches; use SetDefaultNameAsync for that).
    /// Does NOT write config: the caller validates/snapshots before switching.
    /// </summary>
    Task UpdateAsync(ClaudeProfile profile, CancellationToken cancellationToken = default);

    /// <summary>Removes a non-default profile row. Zensavex's auth snapshot under its config dir is left on disk.</summary>
    Task RemoveAsync(Guid id, CancellationToken cancellationToken = default);
}
