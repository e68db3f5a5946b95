namespace Zensavex.Application.Services.CodeHosts;

/// <summary>
/// Canonical identity key for matching a discovered remote repository against an already-imported one -- host
/// plus path from the remote's web URL, ignoring the protocol (HTTPS vs SSH), any embedded credential, a
/// trailing <c>.git</c>, trailing slashes, and letter case.
/// </summary>
/// <remarks>
/// Delegates to <see cref="RepoWebUrl.ToWebUrl"/> and keys on <c>host[:port]</c> plus the
/// percent-unescaped, trimmed, lower-cased path.
/// </remarks>
internal static class RemoteMatchKey
{
    /// <summary>
    /// Derives the match key from a remote URL (HTTPS, SSH scp-like, or <c>ssh://</c>).
    /// </summary>
    /// <returns>The canonical key, or <see langword="null"/> when the remote can't be normalised to one.</returns>
    public static string? ForRemote(string? remote) => ForWebUrl(RepoWebUrl.ToWebUrl(remote));

    /// <summary>
    /// Derives the match key from an already-normalised web URL (the form a discovery result carries as its
    /// <c>WebUrl</c>).
    /// </summary>
    /// <returns>The canonical key, or <see langword="null"/> when the URL can't be parsed/normalised to one.</returns>
    public static string? ForWebUrl(string? webUrl)
    {
        if (string.IsNullOrWhiteSpace(webUrl))
        {
            return null;
        }

        // A relative URL or one without a host (such as a file path) gives no host to key on, so
        // it cannot be matched.
        if (!System.Uri.TryCreate(webUrl.Trim(), System.UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            return null;
        }

        // Decoded, trimmed, case-insensitive path; strip a trailing ".git" so discovery's normalised forms and
        // a manually-added remote's original forms reach the same key regardless.
        var path = System.Uri.UnescapeDataString(uri.AbsolutePath).Trim('/');
        if (path.EndsWith(".git", System.StringComparison.OrdinalIgnoreCase))
        {
            // Drops the four characters of ".git" case-insensitively; "Org/Repo.GIT" becomes
            // "Org/Repo", so both forms end up with the same key.
            path = path[..^4].TrimEnd('/');
        }

        if (path.Length == 0)
        {
            return null;
        }

        var hostKey = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
        return $"{hostKey}/{path}".ToLowerInvariant();
    }
}
