namespace Zensavex.Application.Services;

/// <summary>
/// An honest snapshot of the Codex plugin's local state — the contract `zensavex codex status` reports
/// and the panels bind to. A pure-data record so the decision logic reads cleanly against fixtures,
/// with no I/O in the type itself.
/// </summary>
/// <param name="CodexCliFound">True if the `codex` executable is on PATH.</param>
/// <param name="CodexCliPath">Where `codex` resolves, or <see langword="null"/> when it isn't on PATH.</param>
/// <param name="PluginInstalled">True if `${CODEX_HOME:-~/.codex}/plugins/&lt;plugin&gt;` exists as a directory — a symlink or a copy.</param>
/// <param name="ZensavexCliOnPath">True if the `zensavex` executable is on PATH (the Zensavex CLI itself, not the link inside the plugin).</param>
/// <param name="InstalledVersion">The version of the locally installed plugin, or <see langword="null"/> when it isn't installed.</param>
/// <param name="UpdateAvailable">True when a copy-installed plugin's version doesn't match the shipped one. Always false for symlinks.</param>
/// <param name="ShippedVersion">The plugin version this Zensavex release ships.</param>
/// <param name="Origin">Where the installed plugin's files actually live — see <see cref="PluginMarketplaceOrigin"/>. Defaults to <see cref="PluginMarketplaceOrigin.Missing"/>.</param>
public sealed record CodexPluginStatus(
    bool CodexCliFound,
    string? CodexCliPath,
    bool PluginInstalled,
    bool ZensavexCliOnPath,
    string? InstalledVersion = null,
    bool UpdateAvailable = false,
    string ShippedVersion = CodexPluginInstaller.PluginVersion,
    PluginMarketplaceOrigin Origin = PluginMarketplaceOrigin.Missing);

/// <summary>The outcome of `zensavex codex install/update`, surfaced to the caller honestly.</summary>
public sealed record CodexPluginInstallResult(bool Success, string Message);
