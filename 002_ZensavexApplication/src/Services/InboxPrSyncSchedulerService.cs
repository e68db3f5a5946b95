using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Runs the inbox pull request sync for every account on a fixed cycle (through <see cref="IInboxPrService.SyncAllAsync"/>,
/// which takes the sync gate itself); timing comes from the base scheduler.
/// </summary>
public class InboxPrSyncSchedulerService : PeriodicSchedulerService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<InboxPrSyncSchedulerService> _logger;

    internal static readonly TimeSpan CycleInterval = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan CycleMaxJitter = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan CycleInitialDelay = TimeSpan.FromSeconds(20);

    public InboxPrSyncSchedulerService(IServiceScopeFactory scopeFactory, ILogger<InboxPrSyncSchedulerService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override TimeSpan Interval => CycleInterval;

    protected override TimeSpan MaxJitter => CycleMaxJitter;

    protected override bool RunImmediately => true;

    protected override TimeSpan InitialDelay => CycleInitialDelay;

    protected internal override async Task RunCycleAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IInboxPrService>().SyncAllAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scheduled inbox pull request sync cycle failed");
        }
    }
}
