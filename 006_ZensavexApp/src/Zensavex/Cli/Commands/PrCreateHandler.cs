/*
 * Creates a pull request from the worktree that contains the current directory. The directory is
 * matched to a repository and worktree, and the first integration account listed for that
 * repository is taken. The current branch is read, and the last commit message supplies a missing
 * title or body. The branch is then published or pushed so the remote has it before the PR service
 * opens the request. A missing account or branch returns 1 and a missing title returns 2. The body
 * runs through CommandGuard.Guarded with 2 as its second argument, and on success the new
 * request's id and URL are printed as text or JSON.
 */
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Cli.Output;
using Zensavex.Cli.Resolution;
using Zensavex.Domain.Dto;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Handles <c>zensavex pr create</c> in a worktree: publishes the branch (or pushes its new commits),
/// then opens a pull request through the first integration account bound to the repository, as the
/// worktree's Create PR button does. Title and body default to the last commit's message.
/// </summary>
internal static class PrCreateHandler
{
    public static async Task<int> RunAsync(
        IServiceScopeFactory scopeFactory,
        string currentDirectory,
        string? title,
        string? body,
        string? baseBranch,
        bool draft,
        bool json,
        bool verbose,
        CancellationToken ct)
    {
        using IServiceScope scope = scopeFactory.CreateScope();
        // All four services come from the single scope created above, which is disposed when
        // RunAsync returns.
        IRepoService repos = scope.ServiceProvider.GetRequiredService<IRepoService>();
        IWorktreeService worktrees = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
        IIntegrationAccountService accounts = scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>();
        IPrService prs = scope.ServiceProvider.GetRequiredService<IPrService>();

        return await CommandGuard.Guarded(async () =>
        {
            // The resolver gives the repository and, when the path lies inside one of its
            // worktrees, that worktree; a repository match without a worktree is rejected next,
            // since a pull request needs a checked-out branch.
            CurrentDirectoryResolver.Match match = await CurrentDirectoryResolver.ResolveAsync(repos, currentDirectory, ct);
            RepositoryListItem repo = match.Repository;
            WorktreeListItem worktree = match.Worktree
                ?? throw new EntityResolutionException(
                    $"Current directory '{currentDirectory}' is not inside a worktree of {repo.DisplayName}.");

            // Only the first account returned is used, so with several bound accounts the order
            // ListForRepositoryAsync returns decides which provider receives the request.
            IntegrationAccountListItem? account = (await accounts.ListForRepositoryAsync(repo.Id, ct)).FirstOrDefault();
            if (account is null)
            {
                CliOutput.Error($"No integration account is bound to {repo.DisplayName}. Connect its provider in Zensavex (Settings > Accounts).");
                return 1;
            }

            // The branch reported by GetCurrentBranchAsync wins; the stored BranchName is only a
            // fallback when that call returns null.
            string? branch = await worktrees.GetCurrentBranchAsync(worktree.Id, ct) ?? worktree.BranchName;
            if (string.IsNullOrWhiteSpace(branch))
            {
                CliOutput.Error("Check out a branch in this worktree before creating a pull request.");
                return 1;
            }

            if (title is null || body is null)
            {
                // The summary line is the title; the rest, after the blank line, is the body.
                string message = (await worktrees.GetLastCommitMessageAsync(worktree.Id, ct) ?? string.Empty).Trim();
                // Example: the message "Fix parser\n\nHandle empty input" gives the title "Fix
                // parser" and, after trimming, the body "Handle empty input"; a one-line message
                // gives an empty body, and options already passed are kept by ??=.
                int newline = message.IndexOf('\n');
                title ??= newline < 0 ? message : message[..newline].Trim();
                body ??= newline < 0 ? string.Empty : message[(newline + 1)..].Trim();
            }
            // An empty or missing commit message leaves the title blank, which ends as a usage
            // error (2) rather than a state error (1).
            if (string.IsNullOrWhiteSpace(title))
            {
                CliOutput.Error("The pull request needs a title: pass --title, or commit first.");
                return 2;
            }

            // With no upstream the branch is published; with one, only unpushed commits (Ahead >
            // 0) trigger a push, and a branch that is merely behind is left as it is.
            AheadBehind aheadBehind = await worktrees.GetAheadBehindAsync(worktree.Id, ct);
            if (!aheadBehind.HasUpstream)
            {
                CliOutput.Trace(verbose, $"publishing {branch}");
                await worktrees.PublishBranchAsync(worktree.Id, ct);
            }
            else if (aheadBehind.Ahead > 0)
            {
                CliOutput.Trace(verbose, $"pushing {aheadBehind.Ahead} commit(s)");
                await worktrees.PushAsync(worktree.Id, ct);
            }

            // The base branch falls back to the repository's default branch, and the JSON output
            // repeats the same expression so it reports the target that was used.
            PrWriteResult result = await prs.CreatePrAsync(
                repo.Id,
                account.Id,
                new CreatePrRequest(title, body, branch, baseBranch ?? repo.DefaultBranch, draft),
                ct);

            CliOutput.Write(
                json
                    ? new { ok = true, id = result.ExternalId, url = result.ExternalUrl, branch, target = baseBranch ?? repo.DefaultBranch, draft }
                    : $"created  #{result.ExternalId}  {result.ExternalUrl}",
                json);
            return 0;
        }, 2);
    }
}
