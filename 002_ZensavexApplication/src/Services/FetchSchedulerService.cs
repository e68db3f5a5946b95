/*
 * Runs a repository fetch pass on a fixed cycle: it gives the PeriodicSchedulerService base a
 * five-minute interval and up to thirty seconds of jitter, and the base calls RunCycleAsync. Each
 * cycle opens its own DI scope and reads the ids of Active repositories whose remotes list is not
 * the empty JSON array. It then fetches those repositories one at a time through the worktree
 * service. A successful fetch asks the repo health service to refresh that repository, and a
 * failing one is logged before the loop moves on.
 */
using Zensavex.Application.Services;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Hosted service that periodically fetches all Active repos.
/// Creates its own DI scope for each cycle.
/// </summary>
public class FetchSchedulerService : PeriodicSchedulerService
{
    internal static readonly TimeSpan CycleInterval = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan CycleMaxJitter = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IRepoHealthService _repoHealth;
    private readonly ILogger<FetchSchedulerService> _logger;

    public FetchSchedulerService(
        IServiceScopeFactory scopeFactory,
        IRepoHealthService repoHealth,
        ILogger<FetchSchedulerService> logger)
    {
        _scopeFactory = scopeFactory;
        _repoHealth = repoHealth;
        _logger = logger;
    }

    protected override TimeSpan Interval => CycleInterval;

    protected override TimeSpan MaxJitter => CycleMaxJitter;

    protected internal override async Task RunCycleAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The database context and worktree service come from a per-cycle scope that is
            // disposed when the cycle ends. The health service is held from the constructor for
            // the service's whole lifetime.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
            var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();

            var repoIds = await db.Repositories
                .Where(r => r.Status == Domain.Enums.RepositoryStatus.Active && r.RemotesJson != "[]")
                .Select(r => r.Id)
                .ToListAsync(cancellationToken);

            foreach (var id in repoIds)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    await svc.FetchAsync(id, cancellationToken);
                    _logger.LogDebug("Periodic fetch completed for repo {RepoId}", id);
                    _repoHealth.RequestRefresh([id]);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Periodic fetch failed for repo {RepoId}", id);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Periodic fetch cycle failed");
        }
    }
}
