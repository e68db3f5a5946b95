namespace Zensavex.Application.Services;

/// <summary>
/// One spelling per repository, whatever URL form names it: <c>host/path</c> with the host in
/// lower case, no scheme, user, port, trailing slash or <c>.git</c>. The https, ssh and scp-like
/// (<c>git@host:owner/repo.git</c>) forms of one repository give the same identity.
/// </summary>
public static class RepoIdentity
{
    /// <summary><c>host/path</c> for a repository URL, or null when the text names no host and path.</summary>
    public static string? Canonicalize(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var value = url.Trim();
        string host;
        string path;
        if (value.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host)) return null;
            host = uri.Host;
            path = uri.AbsolutePath;
        }
        else
        {
            var colon = value.IndexOf(':');
            if (colon <= 0) return null;
            var at = value.LastIndexOf('@', colon);
            host = value[(at + 1)..colon];
            path = value[(colon + 1)..];
        }

        // Azure DevOps' ssh host and its v3 prefix name the same repository as dev.azure.com.
        if (host.Equals("ssh.dev.azure.com", StringComparison.OrdinalIgnoreCase))
        {
            host = "dev.azure.com";
            if (path.StartsWith("v3/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/v3/", StringComparison.OrdinalIgnoreCase))
                path = path[(path.IndexOf("v3/", StringComparison.OrdinalIgnoreCase) + 3)..];
        }

        path = path.Trim('/');
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) path = path[..^4];
        if (host.Length == 0 || path.Length == 0) return null;
        return host.ToLowerInvariant() + "/" + path;
    }

    /// <summary>True for the hosted Azure DevOps hosts: dev.azure.com, its ssh host, and *.visualstudio.com.</summary>
    public static bool IsHostedAzureDevOps(string? host)
    {
        if (string.IsNullOrEmpty(host)) return false;
        return host.Equals("dev.azure.com", StringComparison.OrdinalIgnoreCase)
               || host.Equals("ssh.dev.azure.com", StringComparison.OrdinalIgnoreCase)
               || host.EndsWith(".visualstudio.com", StringComparison.OrdinalIgnoreCase);
    }
}
