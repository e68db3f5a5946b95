using System.Text.RegularExpressions;

namespace Zensavex.Git;

/// <summary>
/// Parses git worktree conflict errors ("already used by worktree at" or "already checked out at").
/// </summary>
public static partial class WorktreeConflictParser
{
    public static (string Branch, string Path) Parse(string? errorText)
    {
        if (string.IsNullOrEmpty(errorText))
        {
            return (string.Empty, string.Empty);
        }

        // A failed match returns two empty strings, the same result as empty input.
        var m = ErrorRegex().Match(errorText);
        if (!m.Success)
        {
            return (string.Empty, string.Empty);
        }

        var branch = m.Groups["b"].Value.Trim();
        var path = m.Groups["p"].Value.Trim();
        return (branch, path);
    }

    /// <summary>
    /// Both groups are greedy, so when a line has several quoted spans, "b" and "p" extend to the
    /// last matching quote.
    /// </summary>
    [GeneratedRegex(@"'(?<b>.+)' is already (?:used by worktree|checked out) at '(?<p>.+)'")]
    private static partial Regex ErrorRegex();
}
