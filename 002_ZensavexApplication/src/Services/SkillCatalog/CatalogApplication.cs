using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>
/// One end-user measurement of how much the skills library actually does
/// (PRINCIPLES §10): the desk is wide, and these are the numbers that say so —
/// each grounded in a real query, not asserted. <paramref name="SourceLabel"/>
/// names what the number counts (rows in the table it names); <paramref name="AsOf"/>
/// names how fresh the underlying data is (<see langword="null"/> when the metric isn't
/// timestamped — a count, or a catalog with nothing cached).
/// </summary>
public sealed record CatalogMetric(
    CatalogMetricKind Kind,
    long Value,
    string SourceLabel,
    DateTimeOffset? AsOf);

/// <summary>
/// What a catalog entry carries, one count per plugin component category (PRINCIPLES §9):
/// how much the library gives the desk, with Hooks/McpServers/LspServers the part that
/// runs code — so callers can warn before installing it. Shared by the browse results
/// (<see cref="CatalogResult"/>) and the detail panel
/// (<see cref="CatalogEntryDetail"/>); zero counts a kind the entry doesn't ship.
/// </summary>
public sealed record CatalogComponents(
    int Skills,
    int Commands,
    int Agents,
    int Hooks,
    int McpServers,
    int LspServers)
{
    /// <summary>True when the kit ships anything that runs code on the host.</summary>
    public bool RunsCode => Hooks > 0 || McpServers > 0 || LspServers > 0;
}
