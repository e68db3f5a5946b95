/*
 * Converts a repository's stored remotes into an https web address and, when possible, a hosting
 * provider. Derive asks PrRemoteUrlHelper to choose one remote URL from the JSON, then passes it
 * to ToWebUrl. ToWebUrl splits the remote into a host and a path, taking scheme URLs and scp-style
 * remotes down separate branches. Hosted Azure DevOps remotes are rewritten first into the
 * dev.azure.com form. Other http(s) remotes keep their scheme and authority, and ssh-style remotes
 * go through FromSsh. RepoPath is shared by both paths and trims slashes and a trailing .git.
 */
using System;
using System.Text.RegularExpressions;
using Zensavex.Domain.Enums;
using Zensavex.Integrations.Providers;

namespace Zensavex.Application.Services;

/// <summary>
/// Turns a repository's stored remotes into the web address of the repository (https form),
/// together with the hosting provider when one can be identified.
/// </summary>
internal static class RepoWebUrl
{
    private static readonly Regex ScpLike = new("^(?:[^@/]+@)?(?<host>[^@:/]+):(?<path>.+)$", RegexOptions.Compiled);
    /// <summary>
    /// Matches github.com with any dot-ended labels before it and an optional tail that starts with
    /// a non-alphanumeric character, so "github.com-work" and "x.github.com" match but
    /// "mygithub.com" does not.
    /// </summary>
    private static readonly Regex GitHubAliasHost = new("^(?:[^.]+\\.)*github\\.com(?:[^a-z0-9].*)?$", RegexOptions.Compiled);

    /// <summary><c>null</c> when no remote can be picked or it has no web form.</summary>
    public static (string Url, ProviderKind? Provider)? Derive(string? remotesJson)
    {
        if (string.IsNullOrWhiteSpace(remotesJson))
            return null;

        var remote = PrRemoteUrlHelper.PickRemoteUrl(remotesJson);
        if (remote is null)
            return null;

        var webUrl = ToWebUrl(remote);
        if (webUrl is null)
            return null;

        // The provider is tried on the raw remote first and then on the web URL, so a host already
        // mapped to github.com can still be identified.
        return (webUrl, PrRemoteUrlHelper.IdentifyProvider(remote) ?? PrRemoteUrlHelper.IdentifyProvider(webUrl));
    }

    /// <summary>
    /// The https address for an http(s), ssh/git URL or scp-like (<c>user@host:path</c>) remote;
    /// <c>null</c> for anything else.
    /// </summary>
    internal static string? ToWebUrl(string? remote)
    {
        if (string.IsNullOrWhiteSpace(remote))
            return null;

        var trimmed = remote.Trim();
        string host;
        string path;
        // Only remotes containing "://" are parsed as URIs; everything else must match the
        // scp-style pattern.
        if (trimmed.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
                return null;

            host = uri.Host.ToLowerInvariant();
            // The Azure check runs before the scheme dispatch, so https and ssh Azure remotes end
            // up with the same canonical address.
            var azure = HostedAzureDevOps(host, trimmed);
            if (azure is not null)
                return azure;

            if (uri.Scheme is "http" or "https")
                return FromHttp(uri);

            if (uri.Scheme is not ("ssh" or "git" or "git+ssh" or "ssh+git"))
                return null;

            path = uri.AbsolutePath;
        }
        else
        {
            var match = ScpLike.Match(trimmed);
            if (!match.Success)
                return null;

            host = match.Groups["host"].Value.ToLowerInvariant();
            var azure = HostedAzureDevOps(host, trimmed);
            if (azure is not null)
                return azure;

            path = match.Groups["path"].Value;
        }

        return FromSsh(host, path);
    }

    private static string? HostedAzureDevOps(string host, string remote)
    {
        if (!RepoIdentity.IsHostedAzureDevOps(host) || AzureDevOpsRemoteUrlParser.TryParse(remote) is not { } parts)
            return null;

        // Each of the parser's three parts is escaped separately so it stays a single path
        // segment.
        return $"https://dev.azure.com/{Uri.EscapeDataString(parts.Item1)}/{Uri.EscapeDataString(parts.Item2)}/_git/{Uri.EscapeDataString(parts.Item3)}";
    }

    private static string? FromHttp(Uri uri)
    {
        var repoPath = RepoPath(uri.AbsolutePath);
        if (repoPath is null)
            return null;

        // Clone paths under "scm/" are not browsable web pages.
        if (repoPath.Split('/')[0].Equals("scm", StringComparison.OrdinalIgnoreCase))
            return null;

        return $"{uri.Scheme}://{uri.Authority}/{repoPath}";
    }

    private static string? FromSsh(string host, string path)
    {
        // gist.github.com is matched before the alias pattern, which would otherwise turn it into
        // github.com.
        host = host switch
        {
            "ssh.github.com" => "github.com",
            "altssh.gitlab.com" => "gitlab.com",
            "gist.github.com" => host,
            _ when GitHubAliasHost.IsMatch(host) => "github.com",
            _ => host,
        };

        // A host without a dot, such as the "C" matched from "C:\repo", yields no address.
        if (!host.Contains('.'))
            return null;

        var repoPath = RepoPath(path);
        if (repoPath is null)
            return null;

        return Uri.TryCreate("https://" + host + "/" + repoPath, UriKind.Absolute, out var uri) ? uri.AbsoluteUri : null;
    }

    private static string? RepoPath(string path)
    {
        // "/org/repo.git/" becomes "org/repo"; a path of only "/" or ".git" ends up empty.
        path = path.Trim('/');
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            path = path[..^4].TrimEnd('/');

        return path.Length != 0 ? path : null;
    }
}
