/*
 * Scans multi-line bisect output line by line, taking the remaining-revision count from lines
 * starting with "Bisecting:" and the commit id that precedes a "first bad commit" phrase, in plain
 * or quoted 'bad' form. Later matching lines overwrite earlier values, so the last match wins.
 * Either value stays null when no line matches.
 */
using System.Globalization;

namespace Zensavex.Git;

/// <summary>
/// Parses raw 'git bisect' command output to extract progress information.
/// </summary>
public static class BisectOutputParser
{
    /// <summary>
    /// Attempts to locate 'Bisecting: N revision(s) left' progress line
    /// OR the entry of the first bad commit.
    /// </summary>
    public static (int? Remaining, string? FirstBadSha) Parse(string? output)
    {
        int? remaining = null;
        string? bad = null;
        if (string.IsNullOrWhiteSpace(output))
        {
            return (remaining, bad);
        }
        foreach (var rawLine in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Trimming also strips a trailing '\r' from CRLF output.
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            if (line.StartsWith("Bisecting:", StringComparison.Ordinal))
            {
                var after = line.Substring("Bisecting:".Length).TrimStart();
                var spaceIdx = after.IndexOf(' ');
                // For "Bisecting: 3 revisions left", after is "3 revisions left", spaceIdx is 1,
                // and "3" parses to 3. A non-numeric token leaves remaining unchanged.
                if (int.TryParse(spaceIdx > 0 ? after.Substring(0, spaceIdx) : after, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r))
                {
                    remaining = r;
                }
            }
            else
            {
                var idx = line.IndexOf(" is the first bad commit", StringComparison.Ordinal);
                if (idx < 0)
                {
                    idx = line.IndexOf(" is the first 'bad' commit", StringComparison.Ordinal);
                }
                // Requiring idx > 0 skips a phrase at the very start of a line, which has no id
                // before it.
                if (idx > 0)
                {
                    var sha = line.Substring(0, idx).Trim();
                    if (sha.Length > 0)
                    {
                        bad = sha;
                    }
                }
            }
        }
        return (remaining, bad);
    }
}
