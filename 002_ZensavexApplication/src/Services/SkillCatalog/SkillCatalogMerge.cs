/*
 * Builds the GUI's catalog entries from three sources: Claude profile plugin lists merged with the
 * plugin directory and install statistics, Codex CLI plugin rows, and directory MCP server
 * listings. Claude does the real merging: it first gathers available, installed and marketplace
 * data across all profiles, then indexes the directory by repository and by name, then emits one
 * entry per surviving plugin. The Codex and Mcp methods map each input row to exactly one entry.
 * Trust and repository matching rest on URL normalisers: IsUnder checks GitHub org prefixes,
 * RepoKey builds comparison keys, and SameOwner compares the owner segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Domain.Dto.Catalog;

namespace Zensavex.Application.Services.SkillCatalog;

// Turns each harness's native data (already in Domain DTOs) into catalog entries. Pure functions, no
// shelling — the single place that decides which names are the same plugin across the two
// marketplaces Claude knows about.
public static class SkillCatalogMerge
{
    /// <summary>
    /// Marketplace name of the directory index. Plugins from it are dropped when another
    /// marketplace already offers the same name.
    /// </summary>
    public const string DirectoryMarketplace = "anthropic-plugin-directory";
    public const string OfficialMarketplace = "claude-plugins-official";
    /// <summary>
    /// Compared against each plugin id to set IsManagedByZensavex, in both the Claude and Codex
    /// mappings.
    /// </summary>
    public const string ZensavexPluginId = "zensavex-status@zensavex";

    // A plugin that exists once per marketplace must not appear twice — so this is where the lists
    // are stitched together, the directory supplying the repository, description, stats and components.
    public static IReadOnlyList<CatalogEntry> Claude(
        IReadOnlyList<ClaudeProfileLists> profiles,
        IReadOnlyList<DirectoryPluginListing> directory,
        PluginStatsSnapshot stats)
    {
        // Keyed by plugin id. The first profile to supply a row wins, because every insert uses
        // TryAdd.
        var available = new Dictionary<string, ClaudeAvailablePlugin>(StringComparer.Ordinal);
        // Plugin id to the deduplicated scope labels it is installed under, across all profiles.
        var installedAt = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Marketplace name to repository URL, used when a plugin row carries no SourceUrl of its
        // own. The first profile wins.
        var marketplaceUrl = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var profile in profiles)
        {
            foreach (var row in profile.Lists.Available.Rows)
            {
                // A row for an id already added by an earlier profile is ignored, including an
                // earlier installed-only projection with nulled fields.
                available.TryAdd(row.PluginId, row);
            }

            foreach (var plugin in profile.Lists.Installed)
            {
                if (!installedAt.TryGetValue(plugin.PluginId, out var scopes))
                {
                    installedAt[plugin.PluginId] = scopes = new List<string>();
                }

                // A null or "user" scope shows only the profile label. Any other scope is
                // appended, e.g. label "Work" with scope "project" gives "Work (project)".
                var scope = plugin.Scope is null or "user"
                    ? profile.Target.Label
                    : profile.Target.Label + " (" + plugin.Scope + ")";
                if (!scopes.Contains(scope))
                {
                    scopes.Add(scope);
                }

                // An installed plugin the available list doesn't cover is projected in too, so it
                // isn't silently dropped — its fields start out nulled and are filled from the
                // directory below where a match is found.
                var lastAt = plugin.PluginId.LastIndexOf('@');
                // Splits at the last '@': "gopls-lsp@claude-plugins-official" gives name
                // "gopls-lsp" and marketplace "claude-plugins-official". With no '@', or '@' at
                // index 0, the whole id is the name and the marketplace is empty.
                available.TryAdd(
                    plugin.PluginId,
                    new ClaudeAvailablePlugin(
                        PluginId: plugin.PluginId,
                        Name: lastAt > 0 ? plugin.PluginId[..lastAt] : plugin.PluginId,
                        Description: null,
                        MarketplaceName: lastAt > 0 ? plugin.PluginId[(lastAt + 1)..] : "",
                        Version: plugin.Version,
                        SourceUrl: null,
                        SourcePath: null,
                        InstallCount: null));
            }
            foreach (var marketplace in profile.Marketplaces)
            {
                // An owner/repo reference is turned into a GitHub URL and takes priority over the
                // marketplace's plain Url. A marketplace with neither gets no entry.
                var url = marketplace.Repo is not null ? "https://github.com/" + marketplace.Repo : marketplace.Url;
                if (url is not null)
                {
                    marketplaceUrl.TryAdd(marketplace.Name, url);
                }
            }
        }

        // A plugin's own marketplace decides where it came from (official) or which index to look it up
        // in (the directory entry with the same name). A plugin in the directory index also shows up in
        // the official list — that's the "reachable twice" case the filter exists for.
        var officialNames = available.Values
            .Where(r => r.MarketplaceName != DirectoryMarketplace)
            .Select(r => r.Name)
            .ToHashSet(StringComparer.Ordinal);

        // Repository keys are already lowercased by RepoKey, so the case-insensitive comparer
        // matters only for the path part after the '|'.
        var directoryByRepository = new Dictionary<string, DirectoryPluginListing>(StringComparer.OrdinalIgnoreCase);
        var directoryByName = new Dictionary<string, DirectoryPluginListing>(StringComparer.Ordinal);
        // A null directory is treated as empty. When two listings share a key or name, the first
        // one is kept.
        foreach (var listing in directory ?? Array.Empty<DirectoryPluginListing>())
        {
            if (listing.RepositoryUrl is { } repo)
            {
                directoryByRepository.TryAdd(RepoKey(repo, listing.RepositoryPath), listing);
            }

            directoryByName.TryAdd(listing.Name, listing);
        }

        var entries = new List<CatalogEntry>();
        foreach (var plugin in available.Values)
        {
            // officialNames holds names from every non-directory marketplace, so this drops a
            // directory row whenever any other marketplace offers the same name.
            if (plugin.MarketplaceName == DirectoryMarketplace && officialNames.Contains(plugin.Name))
            {
                continue;
            }

            // The plugin's own source URL is preferred. Otherwise the URL registered for its
            // marketplace is used, and the result may still be null.
            var sourceUrl = plugin.SourceUrl ?? (marketplaceUrl.TryGetValue(plugin.MarketplaceName, out var m) ? m : null);
            // An exact repository-plus-path match wins. A name-only match is accepted only for
            // directory plugins or when the GitHub owner matches, so an unrelated plugin that
            // shares a popular name doesn't borrow another listing's data.
            var listing = sourceUrl is not null && plugin.SourcePath is not null && directoryByRepository.TryGetValue(RepoKey(sourceUrl, plugin.SourcePath), out var byRepo)
                ? byRepo
                : (directoryByName.TryGetValue(plugin.Name, out var byName) && (plugin.MarketplaceName == DirectoryMarketplace || SameOwner(byName.RepositoryUrl, sourceUrl)) ? byName : null);

            // Stats are keyed only under the official marketplace id. Directory plugins hosted
            // inside that official repository are looked up under the same key.
            var key = plugin.MarketplaceName == OfficialMarketplace || (plugin.MarketplaceName == DirectoryMarketplace && IsUnder(sourceUrl, "github.com/anthropics/claude-plugins-official"))
                ? plugin.Name + "@claude-plugins-official"
                : null;
            // Comparing with == true folds the cases of a null stats snapshot and a missing key
            // into null.
            var counts = key is not null && stats?.ByPluginKey.TryGetValue(key, out var row) == true ? row : null;
            // Stats installs are preferred and carry the snapshot's generation time. Otherwise the
            // CLI's own count is used with no timestamp. The null-forgiving on stats holds because
            // counts is non-null only when stats was non-null.
            var metric = counts?.UniqueInstalls is { } count
                ? new CatalogMetric(CatalogMetricKind.ClaudeInstalls, count, "Claude Code installs", stats!.InstallsGeneratedAt)
                : plugin.InstallCount is { } n
                    ? new CatalogMetric(CatalogMetricKind.ClaudeInstalls, n, "claude CLI", null)
                    : null;

            // Directory data fills only the gaps the plugin row leaves: description, path and
            // update time come from the listing only when the row lacks them. ReviewedBy is shown
            // only once the review state is "done", and DataAccess keeps the distinct non-null
            // access types other than "stays_inside_claude". InstalledIn hands over the same list
            // instance stored in installedAt.
            entries.Add(
                new CatalogEntry(
                    Key: "claude:" + plugin.PluginId,
                    Kind: CatalogItemKind.Plugin,
                    Name: plugin.Name,
                    Description: plugin.Description ?? listing?.Summary,
                    Harnesses: ["claude"],
                    Trust: TrustOf(sourceUrl, plugin.MarketplaceName),
                    PluginId: plugin.PluginId,
                    MarketplaceName: plugin.MarketplaceName,
                    Version: plugin.Version,
                    RepositoryUrl: sourceUrl,
                    RepositoryPath: plugin.SourcePath ?? listing?.RepositoryPath,
                    Commit: listing?.ReviewedCommit,
                    Metric: metric,
                    DirectoryOrder: listing?.PopularityOrder,
                    InAnthropicDirectory: listing is not null || plugin.MarketplaceName == DirectoryMarketplace,
                    ReviewedBy: listing?.ReviewState == "done" ? listing.ReviewedBy : null,
                    IconUrl: listing?.IconUrl,
                    // Prefer the stats snapshot's component counts over the directory's own
                    // advertised breakdown.
                    Components: counts is not null
                        ? new CatalogComponents(counts.Skills, counts.Commands, counts.Agents, counts.Hooks, counts.McpServers, counts.LspServers)
                        : listing is { Components.Count: > 0 } ? FromDirectory(listing.Components) : null,
                    DataAccess: listing is null
                        ? Array.Empty<string>()
                        : listing.Components.Select(c => c.AccessType).OfType<string>().Where(a => a != "stays_inside_claude").Distinct().ToList(),
                    AlwaysOnTokens: counts?.AlwaysOnTokens,
                    UpdatedAt: listing?.UpdatedAt ?? counts?.LastUpdated,
                    InstalledIn: installedAt.TryGetValue(plugin.PluginId, out var scopes) ? scopes : new List<string>(),
                    IsManagedByZensavex: plugin.PluginId == ZensavexPluginId,
                    InstallPolicy: null,
                    AuthPolicy: null,
                    InstallMode: CatalogInstallMode.ClaudePlugin));
        }

        return entries;
    }

    /// <summary>
    /// Maps each Codex row to one entry, in input order, without merging.
    /// </summary>
    public static IReadOnlyList<CatalogEntry> Codex(CatalogCliList<CodexCatalogPlugin> list)
    {
        // Three bundled marketplace names count as OpenAI whatever their URL; any other
        // marketplace falls back to URL-based trust. A row marked installed reports the single
        // scope "Codex".
        return list.Rows.Select(
            row =>
            {
                // Without a display name from the plugin's interface, fall back to the
                // marketplace's own plugin name rather than showing a blank row in the GUI.
                var name = string.IsNullOrEmpty(row.DisplayName) ? row.Name : row.DisplayName;
                var summary = row.Description;
                return new CatalogEntry(
                    Key: "codex:" + row.PluginId,
                    Kind: CatalogItemKind.Plugin,
                    Name: name,
                    Description: summary,
                    Harnesses: ["codex"],
                    Trust: row.MarketplaceName is "openai-bundled" or "openai-primary-runtime" or "openai-curated"
                        ? CatalogTrust.OpenAI
                        : TrustOf(row.MarketplaceSourceUrl, row.MarketplaceName),
                    PluginId: row.PluginId,
                    MarketplaceName: row.MarketplaceName,
                    Version: row.Version,
                    RepositoryUrl: row.MarketplaceSourceUrl,
                    RepositoryPath: null,
                    Commit: null,
                    Metric: null,
                    DirectoryOrder: null,
                    InAnthropicDirectory: false,
                    ReviewedBy: null,
                    IconUrl: null,
                    Components: null,
                    DataAccess: Array.Empty<string>(),
                    AlwaysOnTokens: null,
                    UpdatedAt: null,
                    InstalledIn: row.Installed ? ["Codex"] : Array.Empty<string>(),
                    IsManagedByZensavex: row.PluginId == ZensavexPluginId,
                    InstallPolicy: row.InstallPolicy,
                    AuthPolicy: row.AuthPolicy,
                    Category: row.Category,
                    InstallMode: CatalogInstallMode.CodexPlugin);
            }).ToList();
    }

    // Every directory server becomes an entry; its install command decides which harnesses can take
    // it, and one that neither can take falls back to setup instructions.
    public static IReadOnlyList<CatalogEntry> Mcp(IReadOnlyList<DirectoryServerListing> servers, Func<string, (bool Claude, bool Codex)> installable)
    {
        // A null server list yields an empty result.
        return (servers ?? Array.Empty<DirectoryServerListing>()).Select(
            c =>
            {
                // The raw Claude Code command is reduced to a command line, and that command line
                // is what the caller's predicate judges.
                var command = McpInstallCommandParser.CommandLine(c.ClaudeCodeCommand);
                // The callback decides, per harness, whether the command can be installed. Its
                // answer alone fills Harnesses.
                var (claudeCan, codexCan) = installable(command);
                var features = new List<string>();
                if (claudeCan)
                {
                    features.Add("claude");
                }

                if (codexCan)
                {
                    features.Add("codex");
                }

                // When no harness can take the server, the install mode is None and the entry
                // relies on the parsed setup notes. The directory's popularity rank is preferred
                // over its plain order, and a server label becomes a single "sends_data_to:"
                // data-access tag.
                return new CatalogEntry(
                    Key: "mcp:" + c.Id,
                    Kind: CatalogItemKind.McpServer,
                    Name: c.Name,
                    Description: c.Description,
                    Harnesses: features,
                    Trust: c.VerifiedTier == "anthropic" ? CatalogTrust.Anthropic : CatalogTrust.ThirdParty,
                    PluginId: null,
                    MarketplaceName: null,
                    Version: null,
                    RepositoryUrl: c.DocumentationUrl,
                    RepositoryPath: null,
                    Commit: null,
                    Metric: c.PopularityScore is { } p ? new CatalogMetric(CatalogMetricKind.DirectoryPopularity, p, "Claude Directory popularity", null) : null,
                    DirectoryOrder: c.PopularityRank ?? c.Order,
                    InAnthropicDirectory: true,
                    ReviewedBy: c.VerifiedTier,
                    IconUrl: null,
                    Components: null,
                    DataAccess: c.ServerLabel is null ? Array.Empty<string>() : ["sends_data_to:" + c.ServerLabel],
                    AlwaysOnTokens: null,
                    UpdatedAt: null,
                    InstalledIn: Array.Empty<string>(),
                    IsManagedByZensavex: false,
                    InstallPolicy: null,
                    AuthPolicy: null,
                    InstallMode: features.Count > 0 ? CatalogInstallMode.McpServer : CatalogInstallMode.None,
                    ShelfNote: McpInstallCommandParser.SetupNotes(c.ClaudeCodeCommand),
                    McpCommandLine: command);
            }).ToList();
    }

    // `openai` is OpenAI's own org on GitHub. `anthropics` is Anthropic's. Anything else is a
    // third party.
    public static CatalogTrust TrustOf(string? repositoryUrl, string marketplaceName)
    {
        // Only the repository URL's GitHub org decides the result, checked in the order Anthropic,
        // then OpenAI; a null URL is third party.
        return IsUnder(repositoryUrl, "github.com/anthropics/") ? CatalogTrust.Anthropic
            : IsUnder(repositoryUrl, "github.com/openai/") ? CatalogTrust.OpenAI
            : CatalogTrust.ThirdParty;
    }

    /// <summary>
    /// Tolerates the scheme and scp-style forms of a GitHub address before the case-insensitive
    /// prefix test.
    /// </summary>
    private static bool IsUnder(string? url, string prefix)
    {
        if (string.IsNullOrEmpty(url))
        {
            return false;
        }

        var u = url.Trim();
        // Each prefix is tried in turn on the already-stripped string, so at most the matching one
        // is removed for ordinary URLs.
        foreach (var scheme in new[] { "https://", "http://", "git@" })
        {
            if (u.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                u = u[scheme.Length..];
            }
        }

        u = u.Replace("github.com:", "github.com/", StringComparison.OrdinalIgnoreCase);
        return u.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// False whenever either URL is missing, so a name-only directory match is refused when the
    /// plugin's source is unknown.
    /// </summary>
    private static bool SameOwner(string? a, string? b)
    {
        if (a is null || b is null)
        {
            return false;
        }

        var ao = Owner(a);
        var bo = Owner(b);
        return string.Equals(ao, bo, StringComparison.OrdinalIgnoreCase);
    }

    private static string? Owner(string url)
    {
        var key = RepoKey(url, null).Split('/');
        return key.Length >= 2 ? key[1] : null;
    }

    // `.../install-pr-description`, `.../install-pr-description/` and `.../install-pr-description.git`
    // all name the same repository, so comparisons only ever use this normalised key.
    private static string RepoKey(string url, string? path)
    {
        // Trailing slashes come off before ".git" is stripped, then the scheme is removed, so all
        // three forms in the comment above reduce to one host-and-path string.
        var u = url.Trim().TrimEnd('/');
        if (u.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            u = u[..^4];
        }

        foreach (var scheme in new[] { "https://", "http://" })
        {
            if (u.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                u = u[scheme.Length..];
            }
        }

        // The path drops leading dots and slashes and trailing slashes, but is not lowercased:
        // "./plugins/x/" becomes "plugins/x", and the key is "github.com/acme/tool|plugins/x".
        var p = (path ?? "").Trim().TrimStart('.', '/').TrimEnd('/');
        return u.ToLowerInvariant() + "|" + p;
    }

    /// <summary>
    /// Counts directory components by type name, ignoring case, with the aliases grouped per slot.
    /// Types that match no slot are not counted.
    /// </summary>
    private static CatalogComponents FromDirectory(IReadOnlyList<DirectoryComponent> components)
    {
        int C(params string[] types)
        {
            return components.Count(c => types.Contains(c.Type, StringComparer.OrdinalIgnoreCase));
        }

        // The argument order matches the stats-based CatalogComponents in Claude: skills,
        // commands, agents, hooks, MCP servers, LSP servers.
        return new CatalogComponents(
            C("skill"),
            C("command", "slash_command"),
            C("agent", "subagent"),
            C("hook"),
            C("mcp_server", "mcp"),
            C("lsp_server", "lsp"));
    }
}
