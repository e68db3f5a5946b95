/*
 * Lists the synced pull requests of one repository, chosen by name with --repo or else by the
 * current directory. It asks the PR service for every row with PrFilter.All and filters in memory,
 * so --all only decides whether states other than Open and Draft are kept. The result is printed
 * as one JSON array or as a text table whose column widths come from the longest values. The body
 * runs through CommandGuard.Guarded with 2 as its second argument.
 */
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Cli.Output;
using Zensavex.Cli.Resolution;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Handles <c>zensavex pr list [--repo &lt;name&gt;] [--all]</c>: the pull requests Zensavex has
/// synced for a repository (that of the current directory unless <c>--repo</c> names one), open
/// and draft ones unless <c>--all</c>. Reads local rows only; nothing is fetched.
/// </summary>
internal static class PrListHandler
{
    public static async Task<int> RunAsync(
        IServiceScopeFactory scopeFactory,
        string currentDirectory,
        string? repoName,
        bool all,
        bool json,
        bool verbose,
        CancellationToken ct)
    {
        using IServiceScope scope = scopeFactory.CreateScope();
        IEntityResolutionService resolver = scope.ServiceProvider.GetRequiredService<IEntityResolutionService>();
        IRepoService repos = scope.ServiceProvider.GetRequiredService<IRepoService>();
        IPrService prs = scope.ServiceProvider.GetRequiredService<IPrService>();

        return await CommandGuard.Guarded(async () =>
        {
            // An explicit --repo name takes precedence over the directory; the worktree part of a
            // directory match is not used here.
            RepositoryListItem repo = repoName is not null
                ? await resolver.ResolveRepositoryAsync(repoName, ct)
                : (await CurrentDirectoryResolver.ResolveAsync(repos, currentDirectory, ct)).Repository;
            CliOutput.Trace(verbose, $"repository {repo.DisplayName}  {repo.CanonicalPath}");

            // The filtered rows are materialised once, because the width calculations below
            // enumerate them several times.
            IReadOnlyList<PullRequestListItem> rows = (await prs.ListAsync(repo.Id, PrFilter.All, ct))
                .Where(p => all || p.State is PullRequestState.Open or PullRequestState.Draft)
                .ToList();

            // JSON mode prints the array even when it is empty, so a script gets [] instead of the
            // placeholder text below.
            if (json)
            {
                CliOutput.Write(rows.Select(p => new
                {
                    id = p.ExternalId,
                    url = p.ExternalUrl,
                    title = p.Title,
                    state = p.State.ToString().ToLowerInvariant(),
                    source = p.SourceBranch,
                    target = p.TargetBranch,
                    mine = p.AuthorIsMe,
                    reviewing = p.ReviewerIsMe,
                }).ToList(), json: true);
                return 0;
            }
            if (rows.Count == 0)
            {
                CliOutput.Write(all ? "(no pull requests)" : "(no open pull requests)", json: false);
                return 0;
            }

            // The id column fits "#" plus the longest id and is at least 2 wide for the "ID"
            // header; ids "7" and "123" give idW = max(2, 2, 4) = 4.
            int idW = Math.Max(2, rows.Max(p => p.ExternalId.Length + 1));
            int stateW = rows.Max(p => p.State.ToString().Length);
            // The branch column fits "source → target" (3 extra characters for the arrow and
            // spaces) and is at least 6 wide for "BRANCH"; the title is the last column and is not
            // padded.
            int branchW = Math.Max(6, rows.Max(p => p.SourceBranch.Length + p.TargetBranch.Length + 3));
            // The state width is measured on the enum name before lowercasing, which has the same
            // length, and Math.Max(5, …) leaves room for the "STATE" header.
            var lines = new List<string> { $"{"ID".PadRight(idW)}  {"STATE".PadRight(Math.Max(5, stateW))}  {"BRANCH".PadRight(branchW)}  TITLE" };
            lines.AddRange(rows.Select(p =>
                $"{("#" + p.ExternalId).PadRight(idW)}  {p.State.ToString().ToLowerInvariant().PadRight(Math.Max(5, stateW))}  {(p.SourceBranch + " → " + p.TargetBranch).PadRight(branchW)}  {p.Title}"));
            CliOutput.Write(lines, json: false);
            return 0;
        }, 2);
    }
}
