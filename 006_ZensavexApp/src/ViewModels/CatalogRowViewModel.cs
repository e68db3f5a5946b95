using System.Globalization;
using Zensavex.App.Services;
using Zensavex.Application.Services.SkillCatalog;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One row of the catalog window: the entry plus the wording each part of the
/// UI shares.
/// </summary>
public sealed class CatalogRowViewModel(CatalogEntry entry)
{
    /// <summary>The entry itself, for the detail pane's buttons and which preview loads.</summary>
    public CatalogEntry Entry { get; } = entry;

    public string Name => Entry.Name;

    /// <summary>The first line of the description only.</summary>
    public string? DescriptionPreview =>
        Entry.Description?.Split('\n')[0].Trim();

    /// <summary>
    /// Only Skill and Mcp get their own label; any other kind, including values added to the enum
    /// later, reads as "Plugin".
    /// </summary>
    public string KindLabel => Entry.Kind switch
    {
        CatalogItemKind.Skill => "Skill",
        CatalogItemKind.McpServer => "MCP",
        _ => "Plugin",
    };

    /// <summary>
    /// Harnesses are joined in the order the entry lists them; an entry with none gives an empty
    /// string, not null.
    /// </summary>
    public string AgentsLabel => string.Join(" · ",
        Entry.Harnesses.Select(h => AiHarness.ForKind(h).DisplayName));

    public string TrustLabel => CatalogFormat.Trust(Entry);

    public string? MetricText => CatalogFormat.Metric(Entry.Metric);

    /// <summary>
    /// Managed wins over installed, so a skill Zensavex manages never shows the plainer "Installed".
    /// </summary>
    public string? StatusText =>
        Entry.IsManagedByZensavex ? "Managed by Zensavex" :
        Entry.IsInstalled ? "Installed" : null;
}

/// <summary>
/// The wording the catalog UI shows, in one place, so its views can't drift.
/// </summary>
internal static class CatalogFormat
{
    /// <summary>
    /// Only the two vendors get their own label; everything else from the
    /// registries reads as third-party.
    /// </summary>
    public static string Trust(CatalogEntry e) => e.Trust switch
    {
        CatalogTrust.Anthropic => "Anthropic",
        CatalogTrust.OpenAI => "OpenAI",
        _ => "Third-party",
    };

    /// <summary>
    /// A null metric gives null, so the view can hide the line instead of showing an empty one.
    /// </summary>
    public static string? Metric(CatalogMetric? metric) => metric is null ? null
        // Sources differ, so the unit and the source are both said.
        : metric.Kind switch
        {
            CatalogMetricKind.ClaudeInstalls => $"{Compact(metric.Value)} installs · {metric.SourceLabel}",
            CatalogMetricKind.GitHubStars => $"{Compact(metric.Value)} stars · GitHub",
            _ => $"{Compact(metric.Value)} · {metric.SourceLabel}",
        };

    /// <summary>1234 → "1.2k", 850000 → "850k", 1250000 → "1.3M".</summary>
    public static string Compact(long value) =>
        value >= 1_000_000 ? (value / 1_000_000.0).ToString("0.#", CultureInfo.InvariantCulture) + "M"
        : value >= 10_000 ? (value / 1_000.0).ToString("0", CultureInfo.InvariantCulture) + "k"
        : value >= 1_000 ? (value / 1_000.0).ToString("0.#", CultureInfo.InvariantCulture) + "k"
        : value.ToString(CultureInfo.InvariantCulture);
}
