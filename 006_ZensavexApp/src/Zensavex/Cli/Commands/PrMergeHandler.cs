/*
 * Merges one pull request, named by URL or id, through IPrService with the chosen strategy and an
 * optional deletion of the source branch. No IPC call to the GUI is made here, and the printed
 * result echoes the resolved request's id, branches and strategy rather than anything the merge
 * call returns.
 */
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Cli.Output;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Handles <c>zensavex pr merge &lt;url-or-id&gt; [--strategy merge|squash|rebase] [--delete-source]</c>
/// through the pull request's provider.
/// </summary>
internal static class PrMergeHandler
{
    public static async Task<int> RunAsync(
        IServiceScopeFactory scopeFactory,
        string urlOrId,
        PrMergeStrategy strategy,
        bool deleteSource,
        bool json,
        bool verbose,
        CancellationToken ct)
    {
        using IServiceScope scope = scopeFactory.CreateScope();
        IEntityResolutionService resolver = scope.ServiceProvider.GetRequiredService<IEntityResolutionService>();
        IPrService prs = scope.ServiceProvider.GetRequiredService<IPrService>();

        return await CommandGuard.Guarded(async () =>
        {
            PullRequestListItem pr = await resolver.ResolvePullRequestAsync(urlOrId, allowUrl: true, ct);
            CliOutput.Trace(verbose, $"merging #{pr.ExternalId} ({pr.SourceBranch} → {pr.TargetBranch}) by {strategy}");
            // Output is written only after MergePrAsync completes, so an exception from it skips
            // the success line.
            await prs.MergePrAsync(pr.Id, strategy, deleteSource, ct);

            CliOutput.Write(
                json
                    ? new { ok = true, id = pr.ExternalId, url = pr.ExternalUrl, strategy = strategy.ToString().ToLowerInvariant(), deleted_source = deleteSource }
                    : $"merged  #{pr.ExternalId}  {pr.SourceBranch} → {pr.TargetBranch}  ({strategy.ToString().ToLowerInvariant()})",
                json);
            return 0;
        }, 2);
    }
}
