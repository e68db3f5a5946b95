/*
 * Runs the leftover workspace sweep on a timer through the PeriodicSchedulerService base class,
 * which calls RunCycleAsync on each cycle. Each run resolves the sweeper from its own DI scope,
 * and failures are logged instead of being thrown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Background service that periodically sweeps leftover workspace folders.
/// </summary>
public class WorkspaceLeftoverCleanupSchedulerService : PeriodicSchedulerService
{
    /// <summary>
    /// These values reach the base class through the overrides below: a six-hour interval, up to
    /// ten minutes of jitter and a three-minute initial delay.
    /// </summary>
    internal static readonly TimeSpan CycleInterval = TimeSpan.FromHours(6);
    internal static readonly TimeSpan CycleMaxJitter = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan CycleInitialDelay = TimeSpan.FromMinutes(3);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<WorkspaceLeftoverCleanupSchedulerService> _logger;

    public WorkspaceLeftoverCleanupSchedulerService(
        IServiceScopeFactory scopeFactory,
        ILogger<WorkspaceLeftoverCleanupSchedulerService> logger)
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
            // A fresh scope per cycle lets the scoped sweeper and its dependencies be created and
            // disposed on each run, because this hosted service outlives any single scope.
            using var scope = _scopeFactory.CreateScope();
            var sweeper = scope.ServiceProvider.GetRequiredService<IWorkspaceLeftoverCleanupService>();
            await sweeper.SweepAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Scheduler is shutting down - expected
        }
        catch (Exception ex)
        {
            // Any other failure is logged as a warning and not passed to the base scheduler.
            // Cancellation is treated as expected only when this cycle's token was signalled.
            _logger.LogWarning(ex, "Scheduled leftover workspace sweep failed");
        }
    }
}
