using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Runs the assigned issue sync for every account on a fixed cycle (through <see cref="IIssueService.SyncAllAsync"/>,
/// which takes the sync gate itself); timing comes from the base scheduler.
/// </summary>
public class IssueSyncSchedulerService : PeriodicSchedulerService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<IssueSyncSchedulerService> _logger;

    internal static readonly TimeSpan CycleInterval = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan CycleMaxJitter = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan CycleInitialDelay = TimeSpan.FromSeconds(20);

    public IssueSyncSchedulerService(IServiceScopeFactory scopeFactory, ILogger<IssueSyncSchedulerService> logger)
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
            await scope.ServiceProvider.GetRequiredService<IIssueService>().SyncAllAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scheduled assigned issue sync cycle failed");
        }
    }
}
