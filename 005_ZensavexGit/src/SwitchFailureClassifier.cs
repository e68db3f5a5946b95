/*
 * Classify checks the error text against three cases in a fixed order and returns the first one
 * that matches: a branch held by another worktree, local changes that would be overwritten, then
 * an operation in progress. If none match, it falls back to an InvalidOperationException that
 * carries the trimmed text. The exception is returned to the caller, not thrown. ListedPaths and
 * OperationNoun shape the details for two of these exceptions.
 */
using System.Text.RegularExpressions;

using Zensavex.Domain;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Git;

/// <summary>
/// Classifies the stderr of a failed <c>git switch</c> into a named domain exception,
/// or a plain error when the failure is something else entirely. Each pattern is a <see cref="GeneratedRegexAttribute" /> member.
/// </summary>
internal static partial class SwitchFailureClassifier
{
    public static Exception Classify(string branchName, string stdErr)
    {
        // A null stderr is treated as empty, so no case matches and the message is just "git
        // switch failed: ".
        string err = stdErr ?? string.Empty;

        Match elsewhere = CheckedOutElsewhere().Match(err);
        if (elsewhere.Success)
        {
            // The branch name comes from the error text's b group, not from the branchName
            // argument; p is the other worktree's path.
            return new GitBranchCheckedOutElsewhereException(elsewhere.Groups["b"].Value, elsewhere.Groups["p"].Value);
        }

        if (err.Contains("would be overwritten by checkout", StringComparison.Ordinal))
        {
            // Only the tab-indented lines of the error text become the listed paths.
            return new GitLocalChangesWouldBeOverwrittenException(branchName, ListedPaths(err));
        }

        Match inProgress = InProgress().Match(err);
        if (inProgress.Success)
        {
            // Trim drops spaces the character class may capture at the ends. For example, "cannot
            // switch branch while merging" captures "merging", which becomes "a merge".
            return new GitOperationInProgressException(OperationNoun(inProgress.Groups["op"].Value.Trim()));
        }

        return new InvalidOperationException("git switch failed: " + err.Trim());
    }

    private static string OperationNoun(string gitWording)
    {
        // Wording not in this table passes through unchanged.
        return gitWording switch
        {
            "merging" => "a merge",
            "rebasing" => "a rebase",
            "cherry-picking" => "a cherry-pick",
            "reverting" => "a revert",
            "am session" => "an am session",
            _ => gitWording
        };
    }

    private static IReadOnlyList<string> ListedPaths(string stdErr)
    {
        List<string> paths = [];
        // A path wrapped in double quotes is unwrapped, so "\t\"a b.txt\"" gives a b.txt.
        // Duplicates are dropped and first-seen order is kept.
        foreach (string rawLine in stdErr.Split('\n'))
        {
            string line = rawLine.TrimEnd('\r');
            if (line.StartsWith('\t'))
            {
                string path = line.Trim();
                if (path.Length >= 2 && path[0] == '"' && path[^1] == '"')
                {
                    path = path[1..^1];
                }

                if (path.Length > 0 && !paths.Contains(path, StringComparer.Ordinal))
                {
                    paths.Add(path);
                }
            }
        }

        return paths;
    }

    /// <summary>
    /// Matches both the "already used by worktree" and the "already checked out" wording.
    /// </summary>
    [GeneratedRegex(@"'(?<b>.+)' is already (?:used by worktree|checked out) at '(?<p>.+)'")]
    private static partial Regex CheckedOutElsewhere();

    [GeneratedRegex(@"cannot switch branch (?:while|in the middle of an?) (?<op>[a-z\- ]+)")]
    private static partial Regex InProgress();
}
