namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>A marketplace registered in <c>known_marketplaces.json</c>.</summary>
/// <param name="Name">The marketplace's registered name (e.g. <c>zensavex-skills</c>).</param>
/// <param name="Repo">The GitHub <c>owner/repo</c> it was registered from (may be empty).</param>
/// <param name="Url">The git remote URL of its backing repository.</param>
/// <param name="InstallLocation">The local path of the marketplace's git checkout.</param>
public sealed record ClaudeMarketplaceInfo(string Name, string Repo, string Url, string InstallLocation);
