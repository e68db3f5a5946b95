namespace Zensavex.Cli.Resolution;

/// <summary>
/// Computes a proposed worktree path: sibling directory of the repository,
/// named <c>{repo-display-name}-{branch}</c> with <c>/</c> and <c>\</c>
/// collapsed to <c>-</c> for cross-platform safety. Spec <c>09-cli.md</c>.
/// </summary>
internal static class WorktreePathProposer
{
    public static string Propose(string repoCanonicalPath, string repoDisplayName, string branch)
    {
        // Trailing separators are trimmed first, otherwise "/code/repo/" would yield "/code/repo"
        // as the parent instead of "/code". A root path has no parent and throws.
        var parent = Path.GetDirectoryName(repoCanonicalPath.TrimEnd('/', '\\'))
            ?? throw new InvalidOperationException("Repository has no parent directory.");
        // Only the branch is sanitized; the display name is used as given.
        var sanitizedBranch = branch.Replace('/', '-').Replace('\\', '-');
        return Path.Combine(parent, $"{repoDisplayName}-{sanitizedBranch}");
    }
}
