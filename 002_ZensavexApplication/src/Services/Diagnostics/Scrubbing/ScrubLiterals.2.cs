namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>Literal decomposition. The full remote URL always yields a
/// Remote literal; segments of <c>owner/repo.git</c> yield Owner and one
/// RepoName each.</summary>
public static class ScrubLiterals
{
    /// <summary>
    /// Shorter words of a name are skipped so initials and short particles do not turn into
    /// literals that match everywhere.
    /// </summary>
    private const int MinNameWordLength = 4;

    /// <summary>Remote URL decomposition. Full URL plus each path segment,
    /// with the repo's ".git" suffix peeled off the last segment. Segments
    /// are URI-unescaped (Azure DevOps project names contain spaces).</summary>
    public static IEnumerable<ScrubLiteral> ForRemote(string url, LiteralSource source)
    {
        // The full trimmed URL is always emitted first, even when it cannot be split, so an
        // unparsable remote is still scrubbed as a whole.
        if (string.IsNullOrWhiteSpace(url)) yield break;
        var trimmed = url.Trim();
        yield return new ScrubLiteral(trimmed, LiteralKind.Remote, source);

        if (!TrySplitRemote(trimmed, out var host, out var segments)) yield break;
        // Public hosts are left readable; only a private host becomes a Host literal.
        if (host.Length > 0 && !KnownHosts.IsPublic(host))
            yield return new ScrubLiteral(host, LiteralKind.Host, source);
        // A single segment yields no Owner or RepoName, because there is no owner/repo pair to
        // tell apart.
        if (segments.Count >= 2)
        {
            for (var i = 0; i < segments.Count - 1; i++)
            {
                // The "_git" marker between project and repo is path structure, not an owner, so
                // it is skipped.
                if (segments[i].Equals("_git", StringComparison.OrdinalIgnoreCase)) continue;
                yield return new ScrubLiteral(Uri.UnescapeDataString(segments[i]), LiteralKind.Owner, source);
            }
            var repo = segments[^1];
            // Strips ".git" in any case, so "repo.GIT" gives "repo"; a segment that was only
            // ".git" ends up empty and is dropped.
            if (repo.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) repo = repo[..^4];
            if (repo.Length > 0)
                yield return new ScrubLiteral(Uri.UnescapeDataString(repo), LiteralKind.RepoName, source);
        }
    }

    /// <summary>Base URL decomposition for the session providers: only a
    /// non-public host survives.</summary>
    public static IEnumerable<ScrubLiteral> ForBaseUrl(string? baseUrl, LiteralSource source)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)) yield break;
        if (TrySplitRemote(baseUrl.Trim(), out var host, out _) && host.Length > 0
            && !KnownHosts.IsPublic(host))
            yield return new ScrubLiteral(host, LiteralKind.Host, source);
    }

    /// <summary>Login plus domain components. A DOMAIN\user value yields
    /// the bare user as a Login and the domain as its own kind.</summary>
    public static IEnumerable<ScrubLiteral> ForLogin(string? login, LiteralSource source)
    {
        if (string.IsNullOrWhiteSpace(login)) yield break;
        var trimmed = login.Trim();
        yield return new ScrubLiteral(trimmed, LiteralKind.Login, source);
        var slash = trimmed.LastIndexOf('\\');
        if (slash > 0 && slash < trimmed.Length - 1)
        {
            yield return new ScrubLiteral(trimmed[(slash + 1)..], LiteralKind.Login, source);
            yield return new ScrubLiteral(trimmed[..slash], LiteralKind.Domain, source);
        }
    }

    /// <summary>Configured person name: the full label plus every long
    /// word of it.</summary>
    public static IEnumerable<ScrubLiteral> ForPerson(string? name, LiteralSource source)
    {
        if (string.IsNullOrWhiteSpace(name)) yield break;
        var trimmed = name.Trim();
        yield return new ScrubLiteral(trimmed, LiteralKind.Person, source);
        var words = trimmed.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A one-word name is already covered by the full label, so no per-word literals are
        // emitted.
        if (words.Length < 2) yield break;
        foreach (var raw in words)
        {
            var word = raw.Trim('.', '(', ')', '"', '\'');
            if (word.Length < MinNameWordLength) continue;
            // Words with no letter are skipped, and so is a word equal to the whole label, which
            // would duplicate it.
            if (!word.Any(char.IsLetter) || string.Equals(word, trimmed, StringComparison.Ordinal)) continue;
            yield return new ScrubLiteral(word, LiteralKind.Person, source);
        }
    }

    internal static bool TrySplitRemote(string url, out string host, out List<string> segments)
    {
        host = string.Empty;
        segments = [];

        string rest;
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        if (scheme > 0)
        {
            var afterScheme = url[(scheme + 3)..];
            var slash = afterScheme.IndexOf('/');
            var authority = slash < 0 ? afterScheme : afterScheme[..slash];
            rest = slash < 0 ? string.Empty : afterScheme[slash..];
            var at = authority.LastIndexOf('@');
            // Drops any userinfo up to the last '@', so a password holding '@' does not leak into
            // the host.
            if (at >= 0) authority = authority[(at + 1)..];
            var colon = authority.LastIndexOf(':');
            // Strips a port, but not from a bracketed IPv6 literal ending in ']', whose colons
            // belong to the address.
            if (colon > 0 && !authority.EndsWith(']')) authority = authority[..colon];
            host = authority.ToLowerInvariant();
        }
        else
        {
            // With no '@', IndexOf returns -1, so the host starts at index 0 and the colon search
            // begins there.
            var at = url.IndexOf('@');
            var colon = url.IndexOf(':', at + 1);
            // A string without a colon, or one starting with it, is not a remote, nor is a
            // drive-letter path; this also rejects plain local paths.
            if (colon <= 0 || (at < 0 && colon == 1 && char.IsLetter(url[0]))) return false;
            host = url[(at + 1)..colon].ToLowerInvariant();
            rest = url[(colon + 1)..];
        }

        // Query and fragment are cut before splitting so they never become segments.
        var query = rest.IndexOfAny(['?', '#']);
        if (query >= 0) rest = rest[..query];
        // Backslashes count as separators, so Windows-style paths split the same way as URLs.
        segments = [.. rest.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)];
        return host.Length > 0 || segments.Count > 0;
    }
}
