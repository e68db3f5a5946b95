/*
 * Periodically syncs the watched pull-request feeds into the inbox: every ten minutes, with up to
 * 60 seconds of jitter, after a 25-second initial delay and with RunImmediately set. Each cycle
 * resolves IInboxPrService from a fresh DI scope and calls SyncAllAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Syncs the watched pull-request feeds (review requested, mentioned) of every connected account
/// into the inbox on a timer, beside <see cref="PrSyncSchedulerService"/>.
/// </summary>
public class InboxPrSyncSchedulerService(IServiceScopeFactory scopeFactory, ILogger<InboxPrSyncSchedulerService> logger) : PeriodicSchedulerService
{
    internal static readonly TimeSpan CycleInterval = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan CycleMaxJitter = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan CycleInitialDelay = TimeSpan.FromSeconds(25);

    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly ILogger<InboxPrSyncSchedulerService> _logger = logger;

    protected override TimeSpan Interval => CycleInterval;

    protected override TimeSpan MaxJitter => CycleMaxJitter;

    protected override bool RunImmediately => true;

    protected override TimeSpan InitialDelay => CycleInitialDelay;

    protected internal override async Task RunCycleAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A new scope per cycle means the resolved service is created for this cycle only and
            // disposed when the using block ends.
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IInboxPrService>().SyncAllAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Every exception is logged and swallowed here, cancellation included, so
            // RunCycleAsync never throws to its caller.
            _logger.LogWarning(ex, "Scheduled inbox pull-request sync cycle failed");
        }
    }
}
