/*
 * Keeps embedded credentials out of git remote URLs. ValidateCloneUrl throws ArgumentException on
 * disallowed credential-bearing input. Sanitize rebuilds one URL without password, query or
 * fragment. RedactText runs Sanitize over every URL found in free text. A regex fallback handles
 * scp-style user:secret@ forms.
 */
using System;
using System.Text.RegularExpressions;

namespace Zensavex.Domain.ValueObjects;

public static partial class GitUrlSecurity
{
    public static void ValidateCloneUrl(string url)
    {
        var value = url.Trim();
        if (value.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var httpUri) ||
                string.IsNullOrEmpty(httpUri.Host) ||
                !string.IsNullOrEmpty(httpUri.UserInfo) ||
                value.Contains('?') || value.Contains('#'))
            {
                throw new ArgumentException(
                    "Use a clone URL without credentials, query parameters, or a fragment. Configure authentication through the credential store.");
            }

            return;
        }

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            if (!IsSsh(uri.Scheme) ||
                Uri.UnescapeDataString(uri.UserInfo).Contains(':'))
            {
                throw new ArgumentException(
                    "Passwords are not allowed in clone URLs. Configure authentication through the credential store.");
            }

            return;
        }

        // Remaining scp-style forms fail only on user:secret@, so git@host:org/r.git passes.
        if (ScpPassword().IsMatch(value))
        {
            throw new ArgumentException(
                "Passwords are not allowed in clone URLs. Configure authentication through the credential store.");
        }
    }

    public static string? Sanitize(string? url)
    {
        if (url is null || url.Length == 0) return url;
        var value = url.Trim();
        var queryStart = value.IndexOfAny(['?', '#']);
        if (Uri.TryCreate(
                queryStart < 0 ? value : value[..queryStart],
                UriKind.Absolute,
                out var uri) &&
            value.Contains("://", StringComparison.Ordinal))
        {
            return new UriBuilder(uri)
            {
                Password = string.Empty,
                Query = string.Empty,
                Fragment = string.Empty,
                UserName = IsSsh(uri.Scheme)
                    ? Uri.UnescapeDataString(uri.UserInfo).Split(':', 2)[0]
                    : string.Empty,
            }.Uri.AbsoluteUri;
        }

        // Scheme-style text that fails to parse is replaced wholesale rather than partially
        // scrubbed.
        if (value.Contains("://", StringComparison.Ordinal)) return "[redacted URL]";
        return ScpPassword().Replace(url, "${user}@");
    }

    public static string? RedactText(string? text)
    {
        if (text is null || text.Length == 0) return text;
        var redacted = UrlInText().Replace(text, match =>
        {
            var queryStart = match.Value.IndexOfAny(['?', '#']);
            var urlText = queryStart < 0 ? match.Value : match.Value[..queryStart];
            // Splits the match at each scheme start so URLs joined without whitespace are
            // sanitized one by one; anything after the first ? or # is dropped.
            var starts = UrlStart().Matches(urlText);
            var builder = new System.Text.StringBuilder();
            for (var i = 0; i < starts.Count; i++)
            {
                var end = i + 1 < starts.Count ? starts[i + 1].Index : urlText.Length;
                builder.Append(Sanitize(urlText[starts[i].Index..end]));
            }
            return builder.ToString();
        });
        // A final pass scrubs scp-style user:secret@ anywhere in the text, including outside
        // matched URLs.
        return redacted.Contains('@')
            ? ScpPassword().Replace(redacted, "${user}@")
            : redacted;
    }

    private static bool IsSsh(string scheme) =>
        scheme is "ssh" or "git+ssh" or "ssh+git";

    [GeneratedRegex(@"(?i)\b[a-z][a-z0-9+.-]*://[^\s<>]+", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex UrlInText();

    [GeneratedRegex(@"(?i)\b[a-z][a-z0-9+.-]*://", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex UrlStart();

    /// <summary>
    /// Matches user:secret@ not preceded by a word character or slash, capturing the user; a match
    /// running past 1000 ms throws RegexMatchTimeoutException.
    /// </summary>
    [GeneratedRegex(@"(?<![\w/])(?<user>[^\s/:@\""'<>]+):[^\s/@\""'<>]+@", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex ScpPassword();
}
