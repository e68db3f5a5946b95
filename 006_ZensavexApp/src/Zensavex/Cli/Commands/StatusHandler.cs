/*
 * Builds the report behind `zensavex status` from one IStatusReportService resolved in a fresh DI
 * scope, and prints it either as JSON or as text lines through CliOutput. The scope is created
 * before the guarded body and disposed when RunAsync returns, after the awaited report has been
 * written. CommandGuard.Guarded wraps the whole body with the value 2, and RunAsync returns
 * whatever Guarded returns. Each branch that completes returns 0.
 */
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Cli.Output;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Handles <c>zensavex status</c>: the registered repositories, their worktrees and how many open
/// pull requests are yours or wait for your review, from Zensavex's own records.
/// </summary>
internal static class StatusHandler
{
    public static async Task<int> RunAsync(
        IServiceScopeFactory scopeFactory,
        bool json,
        CancellationToken ct)
    {
        using IServiceScope scope = scopeFactory.CreateScope();
        IStatusReportService status = scope.ServiceProvider.GetRequiredService<IStatusReportService>();

        return await CommandGuard.Guarded(async () =>
        {
            StatusReport report = await status.GetReportAsync(ct);
            if (json)
            {
                // JSON mode keeps repositories and worktrees as two flat arrays linked by repoId,
                // and writes even when both are empty; head becomes null when HeadSha is null.
                CliOutput.Write(new
                {
                    repositories = report.Repositories.Select(r => new
                    {
                        id = r.Id,
                        name = r.DisplayName,
                        path = r.CanonicalPath,
                        default_branch = r.DefaultBranch,
                        status = r.Status.ToString(),
                        worktrees = r.WorktreeCount,
                    }),
                    worktrees = report.Worktrees.Select(w => new
                    {
                        id = w.Id,
                        repoId = w.RepositoryId,
                        branch = w.BranchName,
                        path = w.Path,
                        head = w.HeadSha?.Value,
                        primary = w.IsPrimary,
                    }),
                    open_pull_requests_for_me = report.OpenPullRequestsForMe,
                }, json: true);
                return 0;
            }

            // Only the text output special-cases an empty registry, and then it skips the pull
            // request count too.
            if (report.Repositories.Count == 0)
            {
                CliOutput.Write("(no repositories registered)", json: false);
                return 0;
            }

            var lines = new List<string>();
            foreach (RepositoryListItem repo in report.Repositories)
            {
                // Pluralises from the count, so 1 gives "1 worktree" and 3 gives "3 worktrees".
                lines.Add($"{repo.DisplayName}  {repo.CanonicalPath}  (default {repo.DefaultBranch}, {repo.WorktreeCount} worktree{(repo.WorktreeCount == 1 ? "" : "s")})");
                // Worktrees are grouped under their repository by RepositoryId, so any worktree
                // whose RepositoryId matches no listed repository is not printed.
                foreach (WorktreeListItem w in report.Worktrees.Where(w => w.RepositoryId == repo.Id))
                {
                    // A "*" in the second column marks the primary worktree; other rows get a
                    // space so branches stay aligned.
                    lines.Add($"  {(w.IsPrimary ? "*" : " ")} {w.BranchName}  {w.Path}");
                }
            }
            lines.Add($"Open pull requests for you: {report.OpenPullRequestsForMe}");
            CliOutput.Write(lines, json: false);
            return 0;
        }, 2);
    }
}
