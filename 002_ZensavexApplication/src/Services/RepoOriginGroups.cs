/*
 * Turns a repository's stored remotes into a grouping label naming the namespace above the repo.
 * DeriveLabel picks one remote URL from the JSON through PrRemoteUrlHelper, then
 * DeriveLabelFromUrl tries the parser for the provider hint, then every provider parser, and
 * finally generic URL patterns. Blank results become null so the next step can be tried.
 */
using System.Text.RegularExpressions;
using Zensavex.Domain.Enums;
using Zensavex.Integrations.Providers;

namespace Zensavex.Application.Services;

/// Namespace-level origin-group label derived from repo remote URLs.
/// Accepts any remote, so repos whose provider is not recognised still
/// group by their upstream namespace.
internal static class RepoOriginGroups
{
    /// <summary>
    /// Tried in order: https, scp-like ssh, then ssh scheme. The first pattern that matches decides
    /// the result, even when that result is null.
    /// </summary>
    private static readonly Regex[] GenericPathPatterns =
    [
        // https scheme: http(s)://host[:port]/group/sub/repo(.git)
        new(@"^https?://[^/]+/(?<path>.+?)(?:\.git)?/?$", RegexOptions.Compiled),
        // scp-like ssh: git@host:group/sub/repo(.git)
        new(@"^git@[^:]+:(?<path>.+?)(?:\.git)?/?$", RegexOptions.Compiled),
        // ssh scheme: ssh://git@host[:port]/group/sub/repo(.git)
        new(@"^ssh://git@[^/]+(?::\d+)?/(?<path>.+?)(?:\.git)?/?$", RegexOptions.Compiled)
    ];

    public static string? DeriveLabel(ProviderHint hint, string? remotesJson)
    {
        // Blank JSON returns null before the helper is called.
        if (string.IsNullOrWhiteSpace(remotesJson)) return null;
        var url = PrRemoteUrlHelper.PickRemoteUrl(remotesJson);
        return url is null ? null : DeriveLabelFromUrl(hint, url);
    }

    internal static string? DeriveLabelFromUrl(ProviderHint hint, string url)
    {
        // The hinted parser runs first, so a URL that several parsers accept gets the hinted
        // provider's label.
        string? label = hint switch
        {
            ProviderHint.AzureDevOps => FromAzureDevOps(url),
            ProviderHint.GitLab => FromGitLab(url),
            ProviderHint.GitHub => FromGitHub(url),
            _ => null
        };

        // Unclassified repos still get namespace-aware grouping from the
        // URL path.
        return label
            ?? FromAzureDevOps(url)
            ?? FromGitLab(url)
            ?? FromGitHub(url)
            ?? FromPathNamespace(url);
    }

    private static string? FromAzureDevOps(string url)
    {
        var parsed = AzureDevOpsRemoteUrlParser.TryParse(url);
        return parsed is null ? null : NonEmpty(parsed.Value.Project);
    }

    private static string? FromGitLab(string url)
    {
        var projectPath = GitLabRemoteUrlParser.TryParse(url);
        if (projectPath is null) return null;

        // Group namespace = everything before the final segment.
        var slash = projectPath.LastIndexOf('/');
        // For example, "team/sub/app" gives the label "team/sub". A path with no slash, or only a
        // leading one, gives null.
        return slash > 0 ? NonEmpty(Uri.UnescapeDataString(projectPath[..slash])) : null;
    }

    private static string? FromGitHub(string url)
    {
        var parsed = GitHubRemoteUrlParser.TryParse(url);
        return parsed is null ? null : NonEmpty(parsed.Value.Owner);
    }

    private static string? FromPathNamespace(string url)
    {
        foreach (var pattern in GenericPathPatterns)
        {
            var m = pattern.Match(url.Trim());
            if (!m.Success) continue;

            var path = m.Groups["path"].Value.Trim('/');
            var slash = path.LastIndexOf('/');
            // For example, "a/repo" gives "a", while "repo" gives null.
            return slash > 0 ? NonEmpty(Uri.UnescapeDataString(path[..slash])) : null;
        }

        return null;
    }

    private static string? NonEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}
