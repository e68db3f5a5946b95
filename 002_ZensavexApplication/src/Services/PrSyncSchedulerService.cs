/*
 * Runs the pull request sync in the background on a schedule. The base scheduler is given a
 * ten-minute interval, up to sixty seconds of jitter and a twenty-second initial delay through the
 * overrides below. Each cycle opens its own DI scope, so the scoped IPrService is created and
 * disposed within that cycle.
 */
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

public class PrSyncSchedulerService : PeriodicSchedulerService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PrSyncSchedulerService> _logger;

    internal static readonly TimeSpan CycleInterval = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan CycleMaxJitter = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan CycleInitialDelay = TimeSpan.FromSeconds(20);

    public PrSyncSchedulerService(IServiceScopeFactory scopeFactory, ILogger<PrSyncSchedulerService> logger)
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
            // The service holds only the scope factory, so scoped dependencies are resolved fresh
            // each cycle and disposed when the scope ends.
            using var scope = _scopeFactory.CreateScope();
            var prService = scope.ServiceProvider.GetRequiredService<IPrService>();
            await prService.SyncAllAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Every exception is logged and swallowed, cancellation included, so none reaches the
            // base scheduler and the next cycle still runs.
            _logger.LogWarning(ex, "Scheduled PR sync cycle failed");
        }
    }
}
