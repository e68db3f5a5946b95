using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Cli.Output;
using Zensavex.Cli.Resolution;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Validation;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Handles <c>zensavex worktree new</c>. The positional argument is treated as a ticket ref if
/// it is a valid ticket ref; otherwise as a branch name.
/// </summary>
internal static class WorktreeNewHandler
{
    public static async Task<int> RunAsync(
        IServiceScopeFactory scopeFactory,
        IGuiClient guiClient,
        string ticket,
        string? baseBranch,
        string? repoName,
        bool json,
        bool verbose,
        CancellationToken ct)
    {
        using IServiceScope scope = scopeFactory.CreateScope();
        IEntityResolutionService resolver = scope.ServiceProvider.GetRequiredService<IEntityResolutionService>();
        IWorktreeService worktrees = scope.ServiceProvider.GetRequiredService<IWorktreeService>();

        // Runs inside CommandGuard with 2 as its second argument.
        return await CommandGuard.Guarded(async () =>
        {
            RepositoryListItem repo = await resolver.ResolveRepositoryAsync(repoName, ct);

            // If the ticket positional looks like a ticket ID, use it both as the fallback branch
            // and as the TicketRef; otherwise treat as a plain branch name.
            bool isTicket = TicketRefValidator.IsValid(ticket);
            // A ticket ref is normalized into a branch name. The raw ticket text is kept
            // separately as TicketRef.
            string branch = isTicket ? TicketRefValidator.NormalizeBranchName(ticket) : ticket;

            // The path is proposed before the relay and sent inside the request, so the GUI and
            // local paths receive the same target.
            string proposedPath = WorktreePathProposer.Propose(repo.CanonicalPath, repo.DisplayName, branch);

            var request = new CreateWorktreeRequest(
                RepositoryId: repo.Id,
                TargetPath: proposedPath,
                BranchName: branch,
                CreateNewBranch: true,
                BaseBranch: baseBranch ?? repo.DefaultBranch,
                TicketRef: isTicket ? ticket : null,
                Purpose: WorktreePurpose.Feature,
                SourceIssue: null);

            WorktreeListItem created;
            WorktreeListItem? guiResult = await guiClient.InvokeAsync<WorktreeListItem>(
                "worktree.new", request, ct);
            // A null result is the signal to fall back to local execution. A GUI that answers with
            // null therefore also causes a local create.
            if (guiResult is not null)
            {
                CliOutput.Trace(verbose, "GUI detected — relayed via IPC");
                created = guiResult;
            }
            else
            {
                CliOutput.Trace(verbose, "GUI not running — executing locally");
                created = await worktrees.CreateWorktreeAsync(request, ct);
            }

            CliOutput.Write(
                payload: json
                    ? (object)new { id = created.Id, path = created.Path, branch = created.BranchName, head = created.HeadSha?.Value }
                    : $"created  {created.BranchName}  {created.Path}",
                json: json);
            return 0;
        }, 2);
    }
}
