using Zensavex.Domain;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>One row in the marketplace — a skill, plugin, or MCP connector.</summary>
public sealed record CatalogEntry(
    string Key,
    CatalogItemKind Kind,
    string Name,
    string Description,
    /// <summary>Harness slugs this works with (e.g. "claude-code", "microsoft-copilot", "codex-cli").</summary>
    IReadOnlyList<string> Harnesses,
    CatalogTrust Trust,
    /// <summary>Bare plugin name for <c>claude plugin install &lt;name&gt;@&lt;marketplace&gt;</c>.</summary>
    string? PluginId,
    string? MarketplaceName,
    string? Version,
    string? RepositoryUrl,
    string? RepositoryPath,
    string? Commit,
    CatalogMetric? Metric,
    /// <summary>Position in the docs directory listing (lower = more visible). Null when not listed.</summary>
    int? DirectoryOrder,
    /// <summary>True when the official directory's public view explicitly lists this item.</summary>
    bool InAnthropicDirectory,
    string? ReviewedBy,
    string? IconUrl,
    /// <summary>Which parts a plugin provides (skills/McpServers/…), for the detail page.</summary>
    CatalogComponents? Components,
    /// <summary>What data the item touches, from directory <c>aggregated_data_access_requirements</c>.</summary>
    IReadOnlyList<string>? DataAccess,
    /// <summary>Per-session context cost, when the directory reports it.</summary>
    int? AlwaysOnTokens,
    DateTimeOffset? UpdatedAt,
    /// <summary>Harness slugs where it's already installed/connected. Filled by discovery.</summary>
    IReadOnlyList<string>? InstalledIn,
    /// <summary>True when Zensavex installed it (vs. already present on Claude Code).</summary>
    bool IsManagedByZensavex,
    /// <summary>How the item ships, from directory <c>policy</c>.</summary>
    string? InstallPolicy,
    /// <summary>Directory <c>authRequirement</c>.</summary>
    string? AuthPolicy,
    CatalogInstallMode InstallMode,
    string? ShelfNote = null,
    string? McpCommandLine = null,
    string? Category = null)
{
    /// <summary>
    /// True only when InstalledIn holds at least one harness slug; a null list and an empty list
    /// both count as not installed, so discovery may leave it null.
    /// </summary>
    public bool IsInstalled => InstalledIn is { Count: > 0 };
    /// <summary>
    /// Only the two Anthropic trust levels count as official; every other CatalogTrust value,
    /// including ones added later, reads as not official unless listed here.
    /// </summary>
    public bool IsOfficial => Trust is CatalogTrust.Anthropic;
}
