namespace Zensavex.Application.Services;

/// <summary>The install method of the Zensavex marketplace in <c>~/.claude/plugins/known_marketplaces.json</c>.</summary>
public enum PluginMarketplaceOrigin
{
    /// <summary>Not registered.</summary>
    Missing,
    /// <summary><c>source.source = "github"</c> — tracks the public repo's default branch head.</summary>
    GitHub,
    /// <summary><c>source.source = "directory"</c> — a local checkout that tracks only its own checked-out branch (a stale pin).</summary>
    Directory,
    /// <summary>A directory source that is the copy bundled with this Zensavex.</summary>
    Bundled,
    /// <summary>The legacy dev feed: the old repository, or a directory checkout of the plugins elsewhere.</summary>
    Dev,
    /// <summary>The published plugin registry on GitHub.</summary>
    Official,
    /// <summary>Any other source registered under the name <c>zensavex</c>, which Zensavex leaves alone.</summary>
    Unknown,
}

/// <summary>Point-in-time state of the bundled Claude Code plugin.</summary>
public sealed record ClaudeCodePluginStatus(
    bool ClaudeCliFound,
    string? ClaudeCliPath,
    bool PluginInstalled,
    bool ZensavexCliOnPath,
    /// <summary>Plugin version recorded in installed_plugins.json, if installed.</summary>
    string? InstalledVersion = null,
    /// <summary>True when a newer plugin version is shipped than what's installed.</summary>
    bool UpdateAvailable = false,
    /// <summary>Plugin version shipped inside the installed Zensavex release (the plugin payload's plugin.json).</summary>
    string ShippedVersion = "",
    /// <summary>How Zensavex's marketplace entry currently points at the plugin.</summary>
    PluginMarketplaceOrigin Origin = PluginMarketplaceOrigin.Missing);

/// <summary>
/// Plain success flag with a human-readable message; unlike the statusline result, it carries no
/// flag telling the caller whether anything on disk changed.
/// </summary>
public sealed record ClaudeCodePluginInstallResult(bool Success, string Message);

/// <summary>Outcome of pointing Claude Code's `statusLine` at the Zensavex CLI. <c>Changed</c> is true when
/// <c>settings.json</c> was actually rewritten (so the caller should notify Claude Code to reload it).</summary>
public sealed record StatuslineConfigResult(bool Success, string Message, bool Changed = false);

/// <summary>Outcome of syncing the shared Claude profile into a launch-environment profile directory.</summary>
public sealed record ClaudeProfileProvisionResult(
    bool SettingsCopied,
    bool MemoryCopied,
    bool SkillsLinked,
    bool PluginInstalled,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// MemoryCopied is deliberately left out, so a sync that copies settings, links skills and
    /// installs the plugin counts as complete even when memory was not copied. Warnings do not
    /// affect completeness either.
    /// </summary>
    public bool IsComplete => SettingsCopied && SkillsLinked && PluginInstalled;
}
