using System.Text;
using System.Text.Json;
using Zensavex.Domain.Dto.Catalog;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>
/// One skill fetched from <c>openai/skills</c> at the main commit: its directory name (also
/// the installed name), description and license from the SKILL.md frontmatter, and its path within
/// the repository (<c>skills/.curated/&lt;name&gt;/</c>). <see cref="License"/> is null when the
/// SKILL.md declares none.
/// </summary>
public sealed record ShelfSkill(string Name, string Description, string? License, string Path);

/// <summary>
/// The OpenAI shelf — the curated skills of one public repository, fetched live: the curated
/// directory from the git tree, name/description/license from each SKILL.md frontmatter.
/// </summary>
public sealed record OpenAiShelf(string Commit, IReadOnlyList<ShelfSkill> Skills, long? Stars);

/// <summary>One plugin on the Anthropic shelf: its name, description (with skill hook phrases), and skill names.</summary>
public sealed record AnthropicShelfPlugin(string Name, string? Description, IReadOnlyList<string> Skills);

/// <summary>
/// The Anthropic shelf — skills shipped only inside *-skills plugins, listed from the repository's marketplace file.
/// </summary>
public sealed record AnthropicShelf(string Commit, IReadOnlyList<AnthropicShelfPlugin> Plugins, long? Stars);

/// <summary>
/// Live fetch of the two external skill shelves: the openai/skills curated directory and the
/// anthropics/skills marketplace, both at their main branch.
/// </summary>
public static class SkillShelves
{
    public const string OpenAiRepo = "openai/skills";
    public const string OpenAiCuratedPrefix = "skills/.curated/";
    public const string AnthropicRepo = "anthropics/skills";
    public const string AnthropicMarketplace = "anthropic-agent-skills";

    /// <summary>Banner line for the OpenAI cards.</summary>
    public const string OpenAiDeprecatedNote = "Deprecated OpenAI catalog (frozen 2026-06-22).";

    public static async Task<OpenAiShelf?> FetchOpenAiAsync(IGitHubCatalogClient github, CancellationToken cancellationToken)
    {
        // Resolves main once so the tree and every raw read use the same commit. Returns null if
        // it can't be resolved.
        var head = await github.ResolveCommitAsync("openai", "skills", "main", null, cancellationToken);
        var commit = head.Value;
        if (!head.IsOk || commit is null)
            return null;

        var tree = await github.GetTreeAsync("openai", "skills", commit, null, cancellationToken);
        if (!tree.IsOk || tree.Value is null)
            return null;

        var folders = tree.Value.Entries
            .Where(e => e.Type == "blob"
                && e.Path.StartsWith(OpenAiCuratedPrefix, StringComparison.Ordinal)
                && e.Path.EndsWith("/SKILL.md", StringComparison.Ordinal)
                && e.Path.Count(c => c == '/') == 3)
            .Select(e => e.Path[..^"/SKILL.md".Length])
            .ToList();

        var skills = new List<ShelfSkill>();
        // Caps the SKILL.md downloads at four in flight at once.
        var gate = new SemaphoreSlim(4);
        try
        {
            var frontmatter = folders.Select(async folder =>
            {
                await gate.WaitAsync(cancellationToken);
                try
                {
                    var raw = await github.GetRawFileAsync("openai", "skills", commit, folder + "/SKILL.md", 64 * 1024, cancellationToken);
                    var (name, description, license) = raw.IsOk && raw.Value is not null
                        ? SkillFrontmatterLite.Read(Encoding.UTF8.GetString(raw.Value))
                        : (null, null, null);
                    // Falls back to the folder's last segment when the fetch failed or the
                    // frontmatter has no name. So "skills/.curated/pdf" becomes "pdf".
                    return new ShelfSkill(name ?? folder[(folder.LastIndexOf('/') + 1)..], description, license, folder);
                }
                finally
                {
                    gate.Release();
                }
            });
            // Task.WhenAll waits for every fetch, so the gate is not disposed while a task still
            // holds it. An exception from any one fetch propagates and fails the whole shelf.
            skills.AddRange(await Task.WhenAll(frontmatter));
        }
        finally
        {
            gate.Dispose();
        }

        var stars = await github.GetStarsAsync("openai", "skills", null, null, cancellationToken);
        // Skills are sorted case-insensitively because WhenAll only keeps folder order. A failed
        // star lookup leaves Stars null instead of dropping the shelf.
        return new OpenAiShelf(commit, skills.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList(), stars.IsOk ? stars.Value?.Stars : null);
    }

    public static async Task<AnthropicShelf?> FetchAnthropicAsync(IGitHubCatalogClient github, CancellationToken cancellationToken)
    {
        var head = await github.ResolveCommitAsync("anthropics", "skills", "main", null, cancellationToken);
        var commit = head.Value;
        if (!head.IsOk || commit is null)
            return null;

        var marketplace = await github.GetRawFileAsync("anthropics", "skills", commit, ".claude-plugin/marketplace.json", 256 * 1024, cancellationToken);
        if (!marketplace.IsOk || marketplace.Value is null)
            return null;

        List<AnthropicShelfPlugin> plugins;
        try
        {
            using var doc = JsonDocument.Parse(marketplace.Value);
            if (!doc.RootElement.TryGetProperty("plugins", out var array) || array.ValueKind != JsonValueKind.Array)
                return null;
            plugins = [];
            foreach (var p in array.EnumerateArray())
            {
                // Plugins without a string name are skipped, not treated as errors.
                if (!p.TryGetProperty("name", out var nameElement) || nameElement.ValueKind != JsonValueKind.String)
                    continue;
                var skills = p.TryGetProperty("skills", out var skillArray) && skillArray.ValueKind == JsonValueKind.Array
                    ? skillArray.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()!.TrimEnd('/').Split('/').Last())
                        .ToList()
                    : [];
                var description = p.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
                plugins.Add(new AnthropicShelfPlugin(nameElement.GetString()!, description, skills));
            }
        }
        catch (JsonException)
        {
            return null;
        }

        var stars = await github.GetStarsAsync("anthropics", "skills", null, null, cancellationToken);
        return new AnthropicShelf(commit, plugins, stars.IsOk ? stars.Value?.Stars : null);
    }

    /// <summary>
    /// Shelf rows for the catalog listing: each Anthropic shelf plugin Zensavex doesn't already know
    /// becomes a claude-only entry that installs as a Claude Code plugin; each openai/skills folder
    /// becomes a copyable skill entry with its compatibility widened to {claude, codex, opencode}
    /// and a "deprecated catalog" banner.
    /// </summary>
    /// <param name="knownPluginIds">Canonical ids Zensavex already shows from other sources — overlaps are skipped.</param>
    /// <param name="installed">Browse-side install rows; the target paths of those copied from an openai/skills folder go with that folder's entry.</param>
    public static IEnumerable<CatalogEntry> Entries(
        OpenAiShelf? openAi, AnthropicShelf? anthropic, ISet<string> knownPluginIds, IReadOnlyList<CatalogInstallRecord> installed)
    {
        if (anthropic is not null)
        {
            foreach (var plugin in anthropic.Plugins)
            {
                // Builds the same name@marketplace form used in knownPluginIds, so plugins already
                // listed from other sources are not shown twice.
                var id = plugin.Name + "@" + AnthropicMarketplace;
                if (knownPluginIds.Contains(id))
                    continue;
                // With no skills the suffix is empty. A null description concatenates as empty, so
                // the text can be just the skill line.
                var skillLine = plugin.Skills.Count > 0 ? " Skills: " + string.Join(", ", plugin.Skills) + "." : "";
                yield return new CatalogEntry(
                    Key: "claude:" + id,
                    Kind: CatalogItemKind.Skill,
                    Name: plugin.Name,
                    Description: plugin.Description + skillLine,
                    Harnesses: new[] { "claude" },
                    Trust: CatalogTrust.Anthropic,
                    PluginId: id,
                    MarketplaceName: AnthropicMarketplace,
                    RepositoryPath: null,
                    RepositoryUrl: "https://github.com/" + AnthropicRepo,
                    Commit: anthropic.Commit,
                    Metric: anthropic.Stars is { } stars ? new CatalogMetric(CatalogMetricKind.GitHubStars, stars, "GitHub stars of anthropics/skills", null) : null,
                    DirectoryOrder: null,
                    InAnthropicDirectory: false,
                    ReviewedBy: null,
                    IconUrl: null,
                    InstalledIn: null,
                    IsManagedByZensavex: false,
                    Components: new CatalogComponents(plugin.Skills.Count, 0, 0, 0, 0, 0),
                    DataAccess: Array.Empty<string>(),
                    AlwaysOnTokens: null,
                    Version: null,
                    UpdatedAt: null,
                    InstallPolicy: null,
                    AuthPolicy: null,
                    InstallMode: CatalogInstallMode.ClaudePluginOnly,
                    ShelfNote: "Installed as a Claude Code plugin — its license doesn't allow copying these skills anywhere else.");
            }
        }

        if (openAi is not null)
        {
            foreach (var skill in openAi.Skills)
            {
                // An install row belongs to this skill only when both the source repo and the
                // exact folder path match.
                var installedPaths = installed
                    .Where(r => r.SourceRepo == OpenAiRepo && r.SourcePath == skill.Path)
                    .Select(r => r.TargetPath)
                    .ToList();
                yield return new CatalogEntry(
                    Key: "skill:openai:" + skill.Name,
                    Kind: CatalogItemKind.Skill,
                    Name: skill.Name,
                    Description: skill.Description,
                    Harnesses: new[] { "claude", "codex", "opencode" },
                    Trust: CatalogTrust.ThirdParty,
                    PluginId: null,
                    MarketplaceName: null,
                    RepositoryUrl: "https://github.com/" + OpenAiRepo,
                    RepositoryPath: skill.Path,
                    Commit: openAi.Commit,
                    Metric: openAi.Stars is { } stars ? new CatalogMetric(CatalogMetricKind.GitHubStars, stars, "GitHub stars of openai/skills", null) : null,
                    DirectoryOrder: null,
                    InAnthropicDirectory: false,
                    ReviewedBy: null,
                    IconUrl: null,
                    IsManagedByZensavex: false,
                    Components: null,
                    DataAccess: Array.Empty<string>(),
                    AlwaysOnTokens: null,
                    Version: null,
                    UpdatedAt: null,
                    InstalledIn: installedPaths,
                    InstallPolicy: null,
                    AuthPolicy: null,
                    InstallMode: CatalogInstallMode.CopySkill,
                    ShelfNote: OpenAiDeprecatedNote);
            }
        }
    }
}

/// <summary>
/// A minimal SKILL.md frontmatter reader for the shelf fetch — name, description (inline or
/// folded/literal block form), license.
/// </summary>
internal static class SkillFrontmatterLite
{
    public static (string? Name, string? Description, string? License) Read(string content)
    {
        // Normalizes CRLF and drops a leading BOM so the "---" checks compare cleanly.
        var lines = content.Replace("\r\n", "\n").TrimStart('\uFEFF').Split('\n');
        // Content without an opening "---" line has no frontmatter, and all three fields come back
        // null.
        if (lines.Length < 2 || lines[0].Trim() != "---")
            return default;

        string? name = null, description = null, license = null;
        for (var i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.Trim() == "---")
                break;
            var colon = line.IndexOf(':');
            // Skips lines with no key before a colon, and indented lines, since those are not
            // top-level keys.
            if (colon <= 0 || char.IsWhiteSpace(line[0]))
                continue;
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (value is "|" or ">" or "|-" or ">-")
            {
                var block = new List<string>();
                // A block value continues over lines that are empty or start with a space. It
                // stops at the closing "---" or at the next unindented line.
                while (i + 1 < lines.Length && (lines[i + 1].StartsWith(' ') || lines[i + 1].Length == 0) && lines[i + 1].Trim() != "---")
                    block.Add(lines[++i].Trim());
                // "|" and "|-" keep line breaks, while ">" and ">-" fold lines with spaces. For
                // example, the lines "a" and "b" become "a\nb" or "a b".
                value = string.Join(value.StartsWith('|') ? "\n" : " ", block).Trim();
            }
            // Removes any surrounding single or double quotes from both ends.
            value = value.Trim('"', '\'');
            // A repeated key overwrites the earlier value, and unknown keys are ignored.
            switch (key)
            {
                case "name": name = value; break;
                case "description": description = value; break;
                case "license": license = value; break;
            }
        }
        return (name, description, license);
    }
}
