/*
 * Lists every worktree of every registered repository, as JSON objects or as an aligned text
 * table. It gets IRepoService from a fresh DI scope, reads the repository roster, then queries
 * worktrees one repository at a time. Each worktree yields a text row and a JSON object in the
 * same pass, and the output mode is chosen only after all repositories are read. An empty roster
 * ends early with an empty array or a message.
 */
using System.Linq;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Cli.Output;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Handles <c>zensavex worktree ls</c>. Lists worktrees across all repos by enumerating repos.
/// </summary>
internal static class WorktreeLsHandler
{
    public static async Task<int> RunAsync(
        IServiceScopeFactory scopeFactory,
        bool json,
        CancellationToken ct)
    {
        using IServiceScope scope = scopeFactory.CreateScope();
        IRepoService repos = scope.ServiceProvider.GetRequiredService<IRepoService>();

        IReadOnlyList<RepositoryListItem> roster = await repos.ListRepositoriesAsync(ct);
        if (roster.Count == 0)
        {
            // With no repositories, JSON mode still prints a valid empty array, while text mode
            // prints a placeholder line.
            CliOutput.Write(json ? (object)Array.Empty<object>() : "(no repositories registered)", json);
            return 0;
        }

        // Both lists are filled for every worktree even though only one of them is printed.
        var rows = new List<(string Repo, string Branch, string Path, string Head, string Flags)>();
        var jsonRows = new List<object>();

        foreach (RepositoryListItem repo in roster)
        {
            IReadOnlyList<WorktreeListItem> worktrees = await repos.ListWorktreesAsync(repo.Id, ct);
            foreach (WorktreeListItem w in worktrees)
            {
                // Only the true flags are kept. For example, a primary, locked worktree gives
                // "primary,locked", and one with no flags gives "", which later suppresses the
                // suffix.
                string flags = string.Join(",", new[]
                {
                    w.IsPrimary ? "primary" : null,
                    w.IsLocked ? "locked" : null,
                    w.IsPrunable ? "prunable" : null,
                }.Where(x => x is not null));

                // A missing or empty head SHA becomes "", so the HEAD column stays non-null for
                // the width calculation.
                rows.Add((repo.DisplayName, w.BranchName ?? "(detached)", w.Path, w.HeadSha is { IsEmpty: false } sha ? sha.Short : "", flags));
                jsonRows.Add(new
                {
                    repo = repo.DisplayName,
                    repoId = repo.Id,
                    id = w.Id,
                    branch = w.BranchName,
                    path = w.Path,
                    head = w.HeadSha?.Value,
                    primary = w.IsPrimary,
                    locked = w.IsLocked,
                    prunable = w.IsPrunable,
                    last_activity = w.LastActivityAt,
                });
            }
        }

        if (json)
        {
            CliOutput.Write(jsonRows, json: true);
            return 0;
        }

        // This is reached only in text mode, and it keeps rows.Max below from running on an empty
        // sequence, which would throw.
        if (rows.Count == 0)
        {
            CliOutput.Write("(no worktrees)", json: false);
            return 0;
        }

        // Each width is at least its header's length. For example, repo names of length 3 still
        // get width 4 so "REPO" fits.
        int repoW = Math.Max(4, rows.Max(r => r.Repo.Length));
        int branchW = Math.Max(6, rows.Max(r => r.Branch.Length));
        int headW = Math.Max(4, rows.Max(r => r.Head.Length));
        Console.WriteLine($"{"REPO".PadRight(repoW)}  {"BRANCH".PadRight(branchW)}  {"HEAD".PadRight(headW)}  PATH");
        foreach ((string repo, string branch, string path, string head, string flags) in rows)
        {
            string suffix = string.IsNullOrEmpty(flags) ? "" : $"  ({flags})";
            Console.WriteLine($"{repo.PadRight(repoW)}  {branch.PadRight(branchW)}  {head.PadRight(headW)}  {path}{suffix}");
        }
        return 0;
    }
}
