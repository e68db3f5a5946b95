using Zensavex.Domain;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>
/// What the Claude browse hosts need for one profile's lists: the profile's <see cref="CatalogClaudeTarget"/>
/// (so a partial read keeps the right list identity) plus the marketplace menu to merge in.
/// </summary>
public sealed record ClaudeProfileLists(
    CatalogClaudeTarget Target,
    ClaudeCatalogLists Lists,
    IReadOnlyList<ClaudeMarketplaceInfo> Marketplaces);
