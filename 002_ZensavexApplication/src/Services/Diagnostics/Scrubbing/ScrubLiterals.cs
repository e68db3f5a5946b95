using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// Decomposes the raw sensitive values a freshly loaded snapshot carries into the literals
/// that compare against what a sample. A repository URL becomes the whole value plus its
/// host, owner, name, and each path segment; a full name like "Jane Doe" becomes the whole
/// name plus its significant words, while a single word stays whole, a common word as much
/// as a surname.
/// </summary>
public static class ScrubLiterals
{
    /// <summary>
    /// Shortest person-name word worth scrubbing. Under this a name is a nickname ("Al",
    /// "Bob") that is also an ordinary word, too common to scrub word by word; the whole
    /// name still scrubs.
    /// </summary>
    private const int MinNameWordLength = 4;

    /// <summary>
    /// The scrub literals of a repository remote URL: the value itself plus each component a
    /// sample could name separately. HTTPS and SSH forms are handled; an unparseable URL
    /// still scrubs as its whole value, and a host shared by every ordinary remote is left in.
    /// </summary>
    public static IEnumerable<ScrubLiteral> ForRemote(string? url, LiteralSource source)
    {
        // A null, empty or blank URL yields nothing, not even a whole-value literal.
        if (string.IsNullOrWhiteSpace(url))
        {
            yield break;
        }

        // The whole value scrubs trimmed, so surrounding whitespace in the stored remote cannot
        // stop a match.
        var trimmed = url.Trim();
        yield return new ScrubLiteral(trimmed, LiteralKind.Remote, source);

        // An unsplittable URL has already yielded its whole value; only the components are
        // skipped.
        if (!TrySplitRemote(trimmed, out var host, out var segments))
        {
            yield break;
        }

        // A public host such as github.com would scrub every ordinary remote, so only other hosts
        // become literals.
        if (host.Length > 0 && !KnownHosts.IsPublic(host))
        {
            yield return new ScrubLiteral(host, LiteralKind.Host, source);
        }

        // With one segment there is no owner to tell apart from the name, so a lone segment yields
        // nothing.
        if (segments.Count >= 2)
        {
            // Every segment before the last is an owner part, so a nested group path "a/b/repo"
            // yields "a" and "b" as owners.
            for (var i = 0; i < segments.Count - 1; i++)
            {
                // "_git" is a routing segment in some hosted URLs, not an owner.
                if (!segments[i].Equals("_git", StringComparison.OrdinalIgnoreCase))
                {
                    yield return new ScrubLiteral(
                        Uri.UnescapeDataString(segments[i]), LiteralKind.Owner, source);
                }
            }

            var repo = segments[^1];
            if (repo.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            {
                // "app.git" becomes "app"; a last segment of just ".git" becomes empty and is
                // skipped below.
                repo = repo[..^4];
            }

            if (repo.Length > 0)
            {
                yield return new ScrubLiteral(Uri.UnescapeDataString(repo), LiteralKind.RepoName, source);
            }
        }
    }

    /// <summary>
    /// The scrub literals of a custom host's web URL. A self-hosted server is a host worth
    /// hiding even when no connected repository happens to point at it; the gate keeps a
    /// public mirror configured to github.com or gitlab.com out, same as in a remote URL.
    /// </summary>
    public static IEnumerable<ScrubLiteral> ForBaseUrl(string? baseUrl, LiteralSource source)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            yield break;
        }

        // Only the host matters here; path segments of a base URL name no repository.
        if (TrySplitRemote(baseUrl.Trim(), out var host, out _) &&
            host.Length > 0 && !KnownHosts.IsPublic(host))
        {
            yield return new ScrubLiteral(host, LiteralKind.Host, source);
        }
    }

    /// <summary>
    /// The scrub literals of one login: the whole value, bare of any Windows domain prefix
    /// when it has one.
    /// </summary>
    public static IEnumerable<ScrubLiteral> ForLogin(string? login, LiteralSource source)
    {
        if (string.IsNullOrWhiteSpace(login))
        {
            yield break;
        }

        var trimmed = login.Trim();
        yield return new ScrubLiteral(trimmed, LiteralKind.Login, source);

        // Only the last backslash splits, so "CORP\jdoe" yields login "jdoe" and domain "CORP".
        var slash = trimmed.LastIndexOf('\\');
        // A leading or trailing backslash leaves one side empty, so no split is yielded.
        if (slash > 0 && slash < trimmed.Length - 1)
        {
            yield return new ScrubLiteral(trimmed[(slash + 1)..], LiteralKind.Login, source);
            yield return new ScrubLiteral(trimmed[..slash], LiteralKind.Domain, source);
        }
    }

    /// <summary>
    /// The scrub literals of one person name: the whole name, then each significant word of
    /// it on its own. "Jane Doe" yields "Jane Doe", "Jane", and "Doe"; "madonna" yields just
    /// "madonna". The whole name keeps "Jane Doe" that spans a wrapped line; the words keep
    /// "Jane" alone elsewhere, so bare words are what decide where one person's name ends
    /// and the next begins. Punctuation clings to neighbours in running prose, so the words
    /// are trimmed of it; words shorter than a nickname stay, since matching them would
    /// scrub far more than the name.
    /// </summary>
    public static IEnumerable<ScrubLiteral> ForPerson(string? name, LiteralSource source)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            yield break;
        }

        var trimmed = name.Trim();
        yield return new ScrubLiteral(trimmed, LiteralKind.Person, source);

        // Commas split as well, so "Doe, Jane" yields "Doe" and "Jane" as words.
        var words = trimmed.Split([' ', '\t', ','],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A single-word name has already been yielded whole; its one word would only repeat it.
        if (words.Length < 2)
        {
            yield break;
        }

        foreach (var raw in words)
        {
            // Trimming comes before the length check, so "(Al)" is measured as "Al" and skipped.
            var word = raw.Trim('.', '(', ')', '"', '\'');
            if (word.Length < MinNameWordLength)
            {
                continue;
            }

            // A word with no letters in it is punctuation or a number; scrubbing it would
            // match digits and dots generally. A word the full name already scrubs stays
            // once.
            if (!word.Any(char.IsLetter) || string.Equals(word, trimmed, StringComparison.Ordinal))
            {
                continue;
            }

            yield return new ScrubLiteral(word, LiteralKind.Person, source);
        }
    }

    /// <summary>
    /// Splits a repository URL into its host (lowercased, credentials and port removed) and
    /// path segments (decoded). An scp-style remote (<c>host:owner/repo</c>) splits at its
    /// colon. False only when there is neither scheme nor colon to read.
    /// </summary>
    internal static bool TrySplitRemote(string url, out string host, out List<string> segments)
    {
        host = string.Empty;
        segments = [];

        string path;
        // Only a scheme at index 1 or later counts; a string starting with "://" falls to the scp
        // branch.
        var schemeIndex = url.IndexOf("://", StringComparison.Ordinal);
        if (schemeIndex > 0)
        {
            var rest = url[(schemeIndex + 3)..];
            var slash = rest.IndexOf('/');
            var authority = slash < 0 ? rest : rest[..slash];
            path = slash < 0 ? string.Empty : rest[slash..];

            // The last '@' strips credentials even when a password itself contains '@'.
            var at = authority.LastIndexOf('@');
            if (at >= 0)
            {
                authority = authority[(at + 1)..];
            }

            var colon = authority.LastIndexOf(':');
            // A trailing ']' marks a bracketed IPv6 host whose colons are not a port.
            if (colon > 0 && !authority.EndsWith(']'))
            {
                authority = authority[..colon]; // port
            }

            host = authority.ToLowerInvariant();
        }
        else
        {
            // scp-style: [user@]host:owner/repo
            var at = url.IndexOf('@');
            // With no '@', at is -1 and the colon search starts at 0, so "host:owner/repo" still
            // splits.
            var colon = url.IndexOf(':', at + 1);
            // A colon at index 0 leaves no host, so the remote is treated as unreadable.
            if (colon <= 0)
            {
                return false;
            }

            // A single letter before ":\" or ":/" is a Windows drive, not a host.
            var drive = at < 0 && colon == 1 && char.IsLetter(url[0]) &&
                url.Length > 2 && (url[2] == '\\' || url[2] == '/');
            host = drive ? string.Empty : url[(at + 1)..colon].ToLowerInvariant();
            path = url[(colon + 1)..];
        }

        // Query and fragment are cut before splitting, so "?ref=x" never becomes a segment.
        var query = path.IndexOfAny(['?', '#']);
        if (query >= 0)
        {
            path = path[..query];
        }

        // Backslashes are folded to '/' so Windows-style paths split the same way; empty pieces
        // from "//" are dropped.
        segments = path.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        return host.Length > 0 || segments.Count > 0;
    }
}
