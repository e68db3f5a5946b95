namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>One plugin from <c>codex plugin marketplace list</c> / <c>plugin list</c>, the shape Codex itself emits.</summary>
/// <param name="PluginId">The <c>name@marketplace</c> plugin identity.</param>
/// <param name="Name">The plugin's short name.</param>
/// <param name="MarketplaceName">The name of the marketplace the plugin belongs to.</param>
/// <param name="Version">The plugin's version declared by the marketplace, or empty when unknown.</param>
/// <param name="Installed">True for <c>plugin list</c> rows; false for marketplace-declared plugins not yet installed.</param>
/// <param name="Enabled">Whether an installed plugin is enabled (false when not installed).</param>
/// <param name="InstallPolicy">
/// Codex install policy: <c>AVAILABLE</c> (install freely), <c>INSTALLED_BY_DEFAULT</c> (Codex
/// installs it for every profile), or <c>NOT_AVAILABLE</c> (blocked).
/// </param>
/// <param name="AuthPolicy">
/// Codex auth policy: <c>ON_USE</c> (authenticates when first used) or <c>ON_INSTALL</c> (requires
/// sign-in at install time).
/// </param>
/// <param name="DisplayName">The plugin's <c>interface.displayName</c>, or empty when absent.</param>
/// <param name="Description">The plugin's <c>interface.shortDescription</c> or <c>description</c>, or empty when absent.</param>
/// <param name="Developer">The plugin's <c>interface.developerName</c>, or empty when absent.</param>
/// <param name="Category">The plugin's <c>category</c>, or empty when absent.</param>
/// <param name="MarketplaceSourceUrl">The Git remote URL of the marketplace's source checkout, or empty when unknown.</param>
public sealed record CodexCatalogPlugin(
    string PluginId,
    string Name,
    string MarketplaceName,
    string Version,
    bool Installed,
    bool Enabled,
    string InstallPolicy,
    string AuthPolicy,
    string DisplayName,
    string Description,
    string Developer,
    string Category,
    string MarketplaceSourceUrl);

/// <summary>A CLI list with the count of entries the caller's strict decoder skipped.</summary>
/// <param name="Rows">The decoded entries.</param>
/// <param name="Skipped">The number of entries dropped for an unrecognized shape.</param>
/// <param name="Error">Non-null when the CLI invocation itself failed.</param>
public sealed record CatalogCliList<T>(IReadOnlyList<T> Rows, int Skipped, string? Error)
{
    /// <summary>Builds a failed result with no rows.</summary>
    public static CatalogCliList<T> Failed(string error) => new([], 0, error);
}

/// <summary>The Claude catalog lists read from one profile's config directory.</summary>
/// <param name="Available">The available-plugins list.</param>
/// <param name="Installed">The installed-plugins list.</param>
public sealed record ClaudeCatalogLists(
    CatalogCliList<ClaudeAvailablePlugin> Available,
    IReadOnlyList<ClaudeInstalledPlugin> Installed);

/// <summary>One CLI invocation that writes the catalog.</summary>
/// <param name="Harness"><c>claude</c> or <c>codex</c>.</param>
/// <param name="Arguments">The CLI arguments.</param>
/// <param name="ClaudeConfigDir">The <c>CLAUDE_CONFIG_DIR</c> override for a Claude profile session, or null.</param>
/// <param name="WorkingDirectory">The working directory for the invocation.</param>
/// <param name="DisplayCommand">The planned command as the user would type it.</param>
public sealed record CatalogCliStep(
    string Harness,
    IReadOnlyList<string> Arguments,
    string? ClaudeConfigDir,
    string WorkingDirectory,
    string DisplayCommand);
