/*
 * Finds the registered repository, and optionally the worktree, whose path contains the current
 * directory most deeply, using path length as depth. Each repository's worktrees are checked right
 * after that repository, so a longer worktree path replaces the match. Paths lying below the
 * current directory are collected along the way, so that when nothing contains it, the error can
 * list them.
 */
using Zensavex.Application.Dto;
using Zensavex.Application.Services;

namespace Zensavex.Cli.Resolution;

/// <summary>
/// Spec <c>09-cli.md</c> §"Current directory resolution": when a command's
/// required repository/worktree is omitted, resolves it from the shell's
/// working directory — longest (deepest) registered root that contains it.
/// </summary>
internal static class CurrentDirectoryResolver
{
    public sealed record Match(RepositoryListItem Repository, WorktreeListItem? Worktree);

    public static async Task<Match> ResolveAsync(
        IRepoService repos,
        string currentDirectory,
        CancellationToken ct)
    {
        var all = await repos.ListRepositoriesAsync(ct);
        if (all.Count == 0)
        {
            throw new EntityResolutionException(
                "No repositories registered. Add one in the GUI first.");
        }

        var normalizedCwd = WorkspacePathMatcher.Normalize(currentDirectory);
        RepositoryListItem? bestRepo = null;
        WorktreeListItem? bestWorktree = null;
        // Starting at -1 lets the first containing path win. Later paths replace it only when
        // strictly longer, so on equal length the earlier one stays.
        var bestLength = -1;
        var contained = new SortedSet<string>(StringComparer.Ordinal);

        foreach (var repo in all)
        {
            if (WorkspacePathMatcher.IsWithin(normalizedCwd, repo.CanonicalPath)
                && repo.CanonicalPath.Length > bestLength)
            {
                bestRepo = repo;
                // A deeper repository root clears any worktree chosen under a shallower root.
                bestWorktree = null;
                bestLength = repo.CanonicalPath.Length;
            }
            AddIfBelow(contained, normalizedCwd, repo.CanonicalPath);

            var worktrees = await repos.ListWorktreesAsync(repo.Id, ct);
            foreach (var wt in worktrees)
            {
                if (WorkspacePathMatcher.IsWithin(normalizedCwd, wt.Path)
                    && wt.Path.Length > bestLength)
                {
                    bestRepo = repo;
                    bestWorktree = wt;
                    bestLength = wt.Path.Length;
                }
                AddIfBelow(contained, normalizedCwd, wt.Path);
            }
        }

        if (bestRepo is null && contained.Count > 0)
        {
            throw new EntityResolutionException(
                $"Current directory '{currentDirectory}' is not a repository, but it contains: " +
                $"{string.Join(", ", contained)}. " +
                "Run the command inside one of them.");
        }
        if (bestRepo is null)
        {
            throw new EntityResolutionException(
                $"Current directory '{currentDirectory}' is not inside any registered repository or worktree.");
        }

        return new Match(bestRepo, bestWorktree);
    }

    private static void AddIfBelow(SortedSet<string> contained, string normalizedCwd, string path)
    {
        var normalized = WorkspacePathMatcher.Normalize(path);
        // Paths not strictly longer than the current directory are skipped, so it never lists
        // itself. An empty current directory collects nothing.
        if (normalizedCwd.Length == 0 || normalized.Length <= normalizedCwd.Length)
        {
            return;
        }
        if (WorkspacePathMatcher.IsWithin(normalized, normalizedCwd))
        {
            // Keeps only the part after the current directory and one separator: for example, /src
            // and /src/app give app.
            contained.Add(normalized[(normalizedCwd.Length + 1)..]);
        }
    }
}
