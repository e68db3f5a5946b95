using System.Text.RegularExpressions;
using Zensavex.Domain.Enums;
using Zensavex.Integrations.Providers;

namespace Zensavex.Application.Services;

/// <summary>
/// Pure derivation of a repo's web URL (and its provider) from its remotes JSON — the inverse of
/// <see cref="ProviderUrlBuilders"/>. Lives next to <see cref="PrRemoteUrlHelper"/> so the
/// repo-specific URL logic stays in one place; the repos <b>UI</b> resolves it into an open-able link.
/// </summary>
internal static class RepoWebUrl
{
    /// <summary>
    /// Matches scp-style remotes such as "git@host:owner/repo.git": an optional user ending in "@",
    /// a host with no colon or slash, then the path after the first colon.
    /// </summary>
    private static readonly Regex ScpLike =
        new(@"^(?:[^@/]+@)?(?<host>[^@:/]+):(?<path>.+)$", RegexOptions.Compiled);

    /// <summary>
    /// Folds SSH config aliases like "work.github.com" or "github.com-work" onto github.com: the
    /// host must be github.com or a subdomain of it, optionally followed by a non-alphanumeric
    /// suffix, so "github.company.com" does not match.
    /// </summary>
    private static readonly Regex GitHubAliasHost =
        new(@"^(?:[^.]+\.)*github\.com(?:[^a-z0-9].*)?$", RegexOptions.Compiled);

    /// <summary>
    /// The repo's web page derived from the <b>same remote</b> <see cref="PrRemoteUrlHelper.PickRemoteUrl"/>
    /// would use, so this page and PR/issue linking always point at the same provider repo.
    /// <c>(null)</c> when there is no usable remote. Provider is identified from the remote,
    /// falling back to the produced URL. A hosted Azure SSH remote still becomes an HTTPS Azure repo URL.
    /// </summary>
    public static (string Url, ProviderKind? Provider)? Derive(string? remotesJson)
    {
        if (string.IsNullOrWhiteSpace(remotesJson))
            return null;

        var remote = PrRemoteUrlHelper.PickRemoteUrl(remotesJson);
        if (remote is null)
            return null;

        var url = ToWebUrl(remote);
        return url is null
            ? null
            : (url, PrRemoteUrlHelper.IdentifyProvider(remote) ?? PrRemoteUrlHelper.IdentifyProvider(url));
    }

    /// <summary>
    /// Returns null for blank input, unparsable URLs, schemes other than http, https, ssh, git,
    /// git+ssh or ssh+git, hosts with no dot, and paths that are empty after trimming ".git".
    /// </summary>
    internal static string? ToWebUrl(string? remote)
    {
        if (string.IsNullOrWhiteSpace(remote))
            return null;

        var s = remote.Trim();
        string host;
        string path;

        if (s.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Host))
                return null;
            host = u.Host.ToLowerInvariant();
            // Hosted Azure DevOps is checked before the scheme switch so that both its HTTPS and
            // SSH remotes are rewritten to the canonical dev.azure.com "_git" page.
            if (HostedAzureDevOps(host, s) is { } azure) return azure;
            if (u.Scheme is "http" or "https") return FromHttp(u);
            if (u.Scheme is "ssh" or "git" or "git+ssh" or "ssh+git") path = u.AbsolutePath;
            else return null;
        }
        else
        {
            // Without "://" the remote must be scp-like; a plain local path has no colon, so it
            // fails the match and yields null.
            var m = ScpLike.Match(s);
            if (m.Success)
            {
                host = m.Groups["host"].Value.ToLowerInvariant();
                if (HostedAzureDevOps(host, s) is { } azure) return azure;
                path = m.Groups["path"].Value;
            }
            else return null;
        }

        return FromSsh(host, path);
    }

    private static string? HostedAzureDevOps(string host, string remote)
        => RepoIdentity.IsHostedAzureDevOps(host) && AzureDevOpsRemoteUrlParser.TryParse(remote) is { } azure
            ? $"https://dev.azure.com/{Uri.EscapeDataString(azure.Item1)}/{Uri.EscapeDataString(azure.Item2)}/_git/{Uri.EscapeDataString(azure.Item3)}"
            : null;

    private static string? FromHttp(Uri u)
    {
        var path = RepoPath(u.AbsolutePath);
        if (path is null) return null;

        // Bitbucket Data Center clone URLs are .../scm/<project>/<repo>.git and have no browsable page
        // at that path, so a leading "scm" segment (any case) yields no link.
        if (path.Split('/')[0].Equals("scm", StringComparison.OrdinalIgnoreCase))
            return null;
        return $"{u.Scheme}://{u.Authority}/{path}";
    }

    private static string? FromSsh(string host, string path)
    {
        // Gist hosts match the alias pattern, so gist.github.com is listed first to keep its host
        // instead of being folded to github.com.
        var normalized = host switch
        {
            "ssh.github.com" => "github.com",
            "altssh.gitlab.com" => "gitlab.com",
            "gist.github.com" => host,
            _ when GitHubAliasHost.IsMatch(host) => "github.com",
            _ => host,
        };
        host = normalized;
        // Rejects single-label hosts such as SSH config aliases ("myalias:owner/repo"), which
        // cannot be turned into a web host.
        if (!host.Contains('.')) return null; // require a dotted host name
        var rp = RepoPath(path);
        if (rp is null) return null;
        return Uri.TryCreate("https://" + host + "/" + rp, UriKind.Absolute, out var web) ? web.AbsoluteUri : null;
    }

    private static string? RepoPath(string path)
    {
        // Only one ".git" suffix is removed, and slashes are trimmed around it, so
        // "/owner/repo.git/" gives "owner/repo".
        path = path.Trim('/');
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            path = path[..^4].TrimEnd('/');
        if (path.Length == 0) return null;

        return path;
    }
}
