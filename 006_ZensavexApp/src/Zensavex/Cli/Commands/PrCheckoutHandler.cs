using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;
using Zensavex.Cli.Output;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Handles <c>zensavex pr checkout &lt;url-or-id&gt;</c>: resolves the pull request among the synced
/// ones and checks it out into a worktree (an existing one for the same PR is reused). Relayed to
/// the GUI over IPC when it is running; otherwise done locally.
/// </summary>
internal static class PrCheckoutHandler
{
    public static async Task<int> RunAsync(
        IServiceScopeFactory scopeFactory,
        IGuiClient guiClient,
        string urlOrId,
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

            PrCheckoutResult checkout;
            PrCheckoutResult? guiResult = await guiClient.InvokeAsync<PrCheckoutResult>(
                IpcMethods.PrCheckout, new IpcPrCheckoutParams(pr.Id), ct);
            if (guiResult is not null)
            {
                CliOutput.Trace(verbose, "GUI detected — relayed via IPC");
                checkout = guiResult;
            }
            else
            {
                CliOutput.Trace(verbose, "GUI not running — executing locally");
                checkout = await prs.CheckoutPrAsync(pr.Id, ct);
            }

            CliOutput.Write(
                json
                    ? new { id = checkout.WorktreeId, path = checkout.WorktreePath, branch = checkout.BranchName, pr = pr.ExternalId, already_existed = checkout.AlreadyExisted }
                    : $"{(checkout.AlreadyExisted ? "exists " : "created")}  {checkout.BranchName}  {checkout.WorktreePath}",
                json);
            return 0;
        }, 2);
    }
}
