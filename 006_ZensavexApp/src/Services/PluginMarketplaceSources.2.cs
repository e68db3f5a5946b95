/*
 * Sorts a plugin marketplace source into an origin. A GitHub owner/repo, a git URL and a local
 * directory each get their own classifier. ClassifyGitUrl strips a recognised GitHub prefix and
 * passes the rest to ClassifyRepository. ClassifyDirectory checks for the current checkout before
 * it looks at the trailing path segments. Anything unmatched is External.
 */
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

internal static class PluginMarketplaceSources
{
    // OWNER/REPO of the day-zero marketplace.
    internal const string LegacyRepository = "example-owner/zensavex-code";

    // OWNER/REPO of the marketplace published for users from first launch.
    internal const string PublishedRepository = "example-org/zensavex-plugins";

    internal static PluginMarketplaceOrigin ClassifyRepository(string ownerRepo)
    {
        // A null input stays null and falls through to External. Trailing slashes are removed
        // before the .git suffix, so " Example-Owner/zensavex-code.git/ " becomes
        // example-owner/zensavex-code, matches ignoring case, and returns Bundled.
        var normalized = ownerRepo?.Trim().TrimEnd('/');
        if (normalized is not null && normalized.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[..^4];
        }

        if (string.Equals(normalized, LegacyRepository, StringComparison.OrdinalIgnoreCase))
        {
            return PluginMarketplaceOrigin.Bundled;
        }

        if (string.Equals(normalized, PublishedRepository, StringComparison.OrdinalIgnoreCase))
        {
            return PluginMarketplaceOrigin.Published;
        }

        return PluginMarketplaceOrigin.External;
    }

    internal static PluginMarketplaceOrigin ClassifyGitUrl(string url)
    {
        var trimmed = url?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return PluginMarketplaceOrigin.External;
        }

        foreach (var host in GitHubUrlPrefixes)
        {
            if (trimmed.StartsWith(host, StringComparison.OrdinalIgnoreCase))
            {
                return ClassifyRepository(trimmed[host.Length..]);
            }
        }

        return PluginMarketplaceOrigin.External;
    }

    internal static PluginMarketplaceOrigin ClassifyDirectory(string path, string bundledRoot, string key)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return PluginMarketplaceOrigin.External;
        }

        // The exact match with the bundled root is checked first, so that root reports
        // CurrentCheckout even when it also ends in agent-plugins/key.
        if (SameDirectory(path, bundledRoot))
        {
            return PluginMarketplaceOrigin.CurrentCheckout;
        }

        return EndsWithBundledSegments(path, key)
            ? PluginMarketplaceOrigin.Bundled
            : PluginMarketplaceOrigin.External;
    }

    internal static bool SameDirectory(string a, string b)
    {
        // Comparison is case-sensitive on Linux only; on other systems, paths that differ only in
        // casing still match.
        var comparison = OperatingSystem.IsLinux()
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        return string.Equals(Normalize(a), Normalize(b), comparison);
    }

    private static string Normalize(string path)
    {
        try
        {
            // Relative paths resolve against the current directory and a trailing separator is
            // dropped, so /a/b/ equals /a/b. If resolving throws, the trimmed text is compared as
            // is.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        }
        catch
        {
            return path.Trim();
        }
    }

    private static bool EndsWithBundledSegments(string path, string key)
    {
        // Both separator kinds split, and empty entries are dropped, so C:\x\agent-plugins\foo\
        // with key foo gives segments ending agent-plugins, foo and returns true.
        var segments = path.Trim().Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        return segments.Length >= 2
            && string.Equals(segments[^1], key, StringComparison.OrdinalIgnoreCase)
            && string.Equals(segments[^2], "agent-plugins", StringComparison.OrdinalIgnoreCase);
    }

    private static readonly string[] GitHubUrlPrefixes =
    [
        "https://github.com/",
        "http://github.com/",
        "git@github.com:",
        "ssh://git@github.com/",
        "git://github.com/",
    ];
}
