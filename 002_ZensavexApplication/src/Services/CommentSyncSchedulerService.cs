/*
 * Runs a periodic cycle that picks every open pull request whose repository and integration
 * account are both active, then asks the comment sync service to sync each one in turn. Each cycle
 * creates a fresh dependency scope and takes the database context and sync service from it.
 * Failures are logged as warnings at two levels, for each pull request and for the whole cycle, so
 * the cycle method returns instead of throwing.
 */
using Zensavex.Domain.Enums;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Background scheduler that periodically walks Zensavex-watched pull requests and
/// syncs their comments into the local store via <see cref="ICommentSyncService"/>.
/// </summary>
public class CommentSyncSchedulerService : PeriodicSchedulerService
{
    // Internal-visible for tests.
    internal static readonly TimeSpan CycleInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Both values reach the base scheduler only through the Interval and MaxJitter overrides
    /// below.
    /// </summary>
    internal static readonly TimeSpan CycleMaxJitter = TimeSpan.FromSeconds(60);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<CommentSyncSchedulerService> _logger;

    public CommentSyncSchedulerService(
        IServiceScopeFactory scopeFactory,
        ILogger<CommentSyncSchedulerService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override TimeSpan Interval => CycleInterval;

    protected override TimeSpan MaxJitter => CycleMaxJitter;

    protected override internal async Task RunCycleAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The scope, and with it the context and every tracked entity, is disposed when the
            // cycle ends, so no state carries over into the next cycle.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
            var commentSync = scope.ServiceProvider.GetRequiredService<ICommentSyncService>();

            // Only ids are loaded here, and each sync call loads its own pull request through its
            // own repository.
            var candidates = await db.PullRequests
                .Where(p => p.State == PullRequestState.Open
                            && p.Repository!.Status == RepositoryStatus.Active
                            && p.IntegrationAccount!.Status == IntegrationAccountStatus.Active)
                .Select(p => p.Id)
                .ToListAsync(cancellationToken);

            if (candidates.Count == 0)
            {
                return;
            }

            foreach (var prId in candidates)
            {
                // Checked between pull requests, so once cancellation is requested the remaining
                // ones are skipped. A sync already running depends on the token it was given.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    await commentSync.SyncForPullRequestAsync(prId, cancellationToken);
                    _logger.LogDebug("Scheduled comment sync completed for PR {PrId}", prId);
                }
                catch (Exception ex)
                {
                    // Per-PR isolation: one failure must not abort the whole cycle.
                    _logger.LogWarning(ex, "Scheduled comment sync failed for PR {PrId}", prId);
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures outside the per-PR loop, such as scope creation, service resolution
            // or the candidate query, so the cycle ends with a warning instead of an exception.
            _logger.LogWarning(ex, "Scheduled comment sync cycle failed");
        }
    }
}
