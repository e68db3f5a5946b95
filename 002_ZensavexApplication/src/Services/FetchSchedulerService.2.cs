/*
 * Runs a periodic cycle that fetches each active repository whose remotes list is not empty, one
 * at a time, and asks the repository health service to refresh each repository that fetched
 * without error. Each cycle opens its own dependency-injection scope to get the database context
 * and worktree service, loads the matching repository ids, and calls FetchAsync for each one.
 * Failures are logged as warnings at two levels, per repository and per cycle, so no exception
 * leaves RunCycleAsync.
 */
using Zensavex.Domain.Entities;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Background service that periodically fetches from all repositories with remotes.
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
            // A new scope per cycle means the context and worktree service live only for this run
            // and are disposed with it, while the health service and logger are held in fields.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
            var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();

            // Only ids are loaded, and they are all materialized before any fetch starts; a
            // repository whose RemotesJson is exactly "[]" is skipped, but other text is not.
            var repos = await db.Repositories
                .Where(r => r.Status == RepositoryStatus.Active && r.RemotesJson != "[]")
                .Select(r => r.Id)
                .ToListAsync(cancellationToken);

            foreach (var repoId in repos)
            {
                // Cancellation is checked between repositories. A cancel during FetchAsync is
                // caught and logged below like any other failure, and the next check then ends the
                // loop.
                if (cancellationToken.IsCancellationRequested) break;
                try
                {
                    await svc.FetchAsync(repoId, cancellationToken);
                    _logger.LogDebug("Periodic fetch completed for repo {RepoId}", repoId);
                    // Ahead/behind status may have changed after the fetch.
                    _repoHealth.RequestRefresh(repoId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Periodic fetch failed for repo {RepoId}", repoId);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Periodic fetch cycle failed");
        }
    }
}
