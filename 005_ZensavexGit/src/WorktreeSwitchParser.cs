using System.Text.RegularExpressions;

namespace Zensavex.Git;

/// <summary>
/// Parses error messages triggered when attempting to switch a git branch while another operation is in progress.
/// Example: "cannot switch branch while bisecting" or "cannot switch branch in the middle of a rebase".
/// </summary>
public static partial class WorktreeSwitchParser
{
    public static string Parse(string stderrText)
    {
        if (string.IsNullOrEmpty(stderrText))
        {
            return string.Empty;
        }

        var match = OperationRegex().Match(stderrText);
        return match.Success ? match.Groups["op"].Value : string.Empty;
    }

    /// <summary>
    /// "op" accepts only lowercase letters, hyphens and spaces, so it stops at punctuation. "in the
    /// middle of a rebase." gives "rebase".
    /// </summary>
    [GeneratedRegex(@"cannot switch branch (?:while|in the middle of an?) (?<op>[a-z\- ]+)")]
    private static partial Regex OperationRegex();
}
