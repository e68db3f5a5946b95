namespace Zensavex.Integrations.Providers;

/// <summary>
/// Reads owner and repository out of a GitHub clone URL:
/// <c>https://github.com/{owner}/{repo}[.git]</c> (with or without <c>user@</c>),
/// <c>git@github.com:{owner}/{repo}[.git]</c> and <c>ssh://git@github.com/{owner}/{repo}[.git]</c>.
/// Null for anything else.
/// </summary>
public static class GitHubRemoteUrlParser
{
    public static (string Owner, string Repo)? TryParse(string? remoteUrl)
    {
        var path = RemotePath.Of(remoteUrl, host => host.Equals("github.com", StringComparison.OrdinalIgnoreCase)
                                                    || host.EndsWith(".github.com", StringComparison.OrdinalIgnoreCase));
        if (path is null) return null;
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 ? (parts[0], parts[1]) : null;
    }
}

/// <summary>
/// Reads the project path (<c>group[/subgroup...]/project</c>) out of a GitLab clone URL on a host
/// whose name says GitLab: <c>https://gitlab.example.com/{group}/{project}[.git]</c>,
/// <c>git@gitlab.com:{group}/{project}[.git]</c>. Null for anything else.
/// </summary>
public static class GitLabRemoteUrlParser
{
    public static string? TryParse(string? remoteUrl)
    {
        var path = RemotePath.Of(remoteUrl, host => host.Contains("gitlab", StringComparison.OrdinalIgnoreCase));
        if (path is null) return null;
        // A project lives in at least one group.
        return path.Split('/', StringSplitOptions.RemoveEmptyEntries).Length >= 2 ? path.Trim('/') : null;
    }
}

/// <summary>The repository path of an https/ssh/scp-style clone URL whose host passes a test, without <c>.git</c>.</summary>
internal static class RemotePath
{
    public static string? Of(string? remoteUrl, Func<string, bool> hostMatches)
    {
        if (string.IsNullOrWhiteSpace(remoteUrl)) return null;
        var url = remoteUrl.Trim();
        string host;
        string path;
        if (url.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
            host = uri.Host;
            path = Uri.UnescapeDataString(uri.AbsolutePath);
        }
        else
        {
            // scp-like: [user@]host:path
            var colon = url.IndexOf(':');
            if (colon <= 0) return null;
            var at = url.LastIndexOf('@', colon);
            host = url[(at + 1)..colon];
            path = url[(colon + 1)..];
        }

        if (!hostMatches(host)) return null;
        path = path.Trim('/');
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) path = path[..^4];
        return path.Length == 0 ? null : path;
    }
}
