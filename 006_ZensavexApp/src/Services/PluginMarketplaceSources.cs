namespace Zensavex.App.Services;

using System;
using System.IO;
using Zensavex.Application.Services;

/// <summary>
/// Classifies a marketplace source so the plugin list can mark where a card's
/// marketplace came from: the bundled directory, the published registry, the
/// legacy dev feed, or anything else.
/// </summary>
internal static class PluginMarketplaceSources
{
    internal const string LegacyRepository = "sellara/zensavex-code";
    internal const string PublishedRepository = "TorbeNia/zensavex-plugins";

    private static readonly string[] GitHubUrlPrefixes =
    {
        "https://github.com/",
        "http://github.com/",
        "git@github.com:",
        "ssh://git@github.com/",
        "git://github.com/",
    };

    /// <summary>
    /// Classifies a GitHub <c>owner/repo</c> shorthand; an unrecognized
    /// registry is <c>Unknown</c>.
    /// </summary>
    internal static PluginMarketplaceOrigin ClassifyRepository(string? ownerRepo)
    {
        var repository = ownerRepo?.Trim().TrimEnd('/');
        // Strips one ".git" suffix case-insensitively so "owner/repo.git" and "owner/repo"
        // classify the same.
        if (repository is not null && repository.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            repository = repository[..^4];

        // A null or empty input matches neither constant and falls through to Unknown.
        if (string.Equals(repository, LegacyRepository, StringComparison.OrdinalIgnoreCase))
            return PluginMarketplaceOrigin.Dev;

        if (string.Equals(repository, PublishedRepository, StringComparison.OrdinalIgnoreCase))
            return PluginMarketplaceOrigin.Official;

        return PluginMarketplaceOrigin.Unknown;
    }

    /// <summary>
    /// Classifies a git remote URL: a URL that isn't on github.com is
    /// <c>Unknown</c>.
    /// </summary>
    internal static PluginMarketplaceOrigin ClassifyGitUrl(string? url)
    {
        var trimmed = url?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return PluginMarketplaceOrigin.Unknown;

        foreach (var prefix in GitHubUrlPrefixes)
        {
            // After the prefix, the rest must be exactly owner/repo; anything with extra path
            // segments, such as "/tree/main", becomes Unknown.
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return ClassifyRepository(trimmed[prefix.Length..]);
        }

        return PluginMarketplaceOrigin.Unknown;
    }

    /// <summary>
    /// Classifies a directory source: the bundled root itself is
    /// <c>Bundled</c>; a path ending in <c>agent-plugins/&lt;key&gt;</c> elsewhere
    /// is <c>Dev</c>; anything else is <c>Unknown</c>.
    /// </summary>
    internal static PluginMarketplaceOrigin ClassifyDirectory(string? path, string bundledRoot, string key)
    {
        if (string.IsNullOrWhiteSpace(path)) return PluginMarketplaceOrigin.Unknown;
        // The bundled-root check comes first, so the bundled directory is Bundled even if it also
        // ends in agent-plugins/<key>.
        if (SameDirectory(path, bundledRoot)) return PluginMarketplaceOrigin.Bundled;
        return EndsWithBundledSegments(path, key) ? PluginMarketplaceOrigin.Dev : PluginMarketplaceOrigin.Unknown;
    }

    internal static bool SameDirectory(string a, string b)
    {
        // Linux paths are case-sensitive; macOS and Windows are compared case-insensitively.
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return string.Equals(Normalize(a), Normalize(b), comparison);
    }

    private static string Normalize(string path)
    {
        try
        {
            // GetFullPath resolves relative paths against the current directory, and trimming the
            // separator makes "dir/" equal "dir".
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        }
        catch
        {
            // Malformed paths fall back to raw string comparison; the compare
            // path never throws.
            return path.Trim();
        }
    }

    private static bool EndsWithBundledSegments(string path, string key)
    {
        // Splits on both separators without normalizing, so the raw path text decides the last two
        // segments.
        var segments = path.Trim().Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        return segments.Length >= 2
            && string.Equals(segments[^1], key, StringComparison.OrdinalIgnoreCase)
            && string.Equals(segments[^2], "agent-plugins", StringComparison.OrdinalIgnoreCase);
    }
}
