namespace Zensavex.Integrations.Providers;

/// <summary>
/// Reads organization, project and repository out of an Azure DevOps clone URL:
/// <c>https://dev.azure.com/{org}/{project}/_git/{repo}</c> (with or without <c>user@</c>),
/// <c>https://{org}.visualstudio.com/[DefaultCollection/]{project}/_git/{repo}</c>,
/// <c>git@ssh.dev.azure.com:v3/{org}/{project}/{repo}</c>, and a server's
/// <c>http(s)://host/[path/]{collection}/{project}/_git/{repo}</c>. Null for anything else.
/// </summary>
public static class AzureDevOpsRemoteUrlParser
{
    public static (string Organization, string Project, string Repository)? TryParse(string? remoteUrl)
    {
        if (string.IsNullOrWhiteSpace(remoteUrl)) return null;
        var url = remoteUrl.Trim();

        // SSH: git@ssh.dev.azure.com:v3/org/project/repo (also the vs-ssh.visualstudio.com form).
        var v3 = url.IndexOf(":v3/", StringComparison.OrdinalIgnoreCase);
        if (v3 > 0 && !url.Contains("://", StringComparison.Ordinal))
        {
            var parts = url[(v3 + 4)..].Split('/', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 3 ? Make(parts[0], parts[1], parts[2]) : null;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme == "ssh" && uri.AbsolutePath.StartsWith("/v3/", StringComparison.OrdinalIgnoreCase))
        {
            var parts = uri.AbsolutePath[4..].Split('/', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 3 ? Make(parts[0], parts[1], parts[2]) : null;
        }
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return null;

        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString).ToArray();
        var git = Array.FindIndex(segments, s => s.Equals("_git", StringComparison.OrdinalIgnoreCase));
        if (git < 0 || git + 1 >= segments.Length) return null;
        var repo = segments[git + 1];

        // {org}.visualstudio.com names the organization in the host.
        var host = uri.Host;
        if (host.EndsWith(".visualstudio.com", StringComparison.OrdinalIgnoreCase))
        {
            var org = host[..host.IndexOf('.')];
            // A project-less URL (.../_git/repo) names a repository in the project of the same name.
            var project = git >= 1 && !segments[git - 1].Equals("DefaultCollection", StringComparison.OrdinalIgnoreCase) ? segments[git - 1] : repo;
            return Make(org, project, repo);
        }

        // dev.azure.com/{org}/{project}/_git/{repo}, or a server's .../{collection}/{project}/_git/{repo};
        // .../{org}/_git/{repo} names the project of the repository's own name.
        return git switch
        {
            >= 2 => Make(segments[git - 2], segments[git - 1], repo),
            1 => Make(segments[0], repo, repo),
            _ => null,
        };
    }

    private static (string, string, string)? Make(string org, string project, string repo)
    {
        if (repo.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) repo = repo[..^4];
        return org.Length == 0 || project.Length == 0 || repo.Length == 0 ? null : (org, project, repo);
    }
}
