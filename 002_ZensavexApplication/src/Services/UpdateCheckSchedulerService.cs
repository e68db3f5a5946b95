using Zensavex.Application.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Background poll that checks for Zensavex updates every ~6 hours (±60s jitter).
/// The first check runs a short delay after launch rather than immediately, so
/// startup stays lightweight. A found update is broadcast through
/// <see cref="IUpdateAvailableNotifier"/>.
/// </summary>
public class UpdateCheckSchedulerService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IUpdateAvailableNotifier _notifier;
    private readonly ILogger<UpdateCheckSchedulerService> _logger;

    /// <summary>Wait before the first check, keeping launch lightweight.</summary>
    internal static TimeSpan InitialDelay { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Interval between checks; ±60s jitter is applied per cycle.</summary>
    internal static TimeSpan CycleInterval { get; set; } = TimeSpan.FromHours(6);

    public UpdateCheckSchedulerService(
        IServiceScopeFactory scopeFactory,
        IUpdateAvailableNotifier notifier,
        ILogger<UpdateCheckSchedulerService> logger)
    {
        _scopeFactory = scopeFactory;
        _notifier = notifier;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(InitialDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            await RunCycleAsync(stoppingToken);

            // Random.Next has an exclusive upper bound, so the jitter runs from -60 to +59 whole
            // seconds. For a 6 h interval, each wait falls between 5:59:00 and 6:00:59.
            var jitter = TimeSpan.FromSeconds(Random.Shared.Next(-60, 60));
            try { await Task.Delay(CycleInterval + jitter, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal async Task RunCycleAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A fresh scope per cycle lets IUpdateService be scoped while this hosted service is a
            // singleton. The scope is disposed after each check.
            using var scope = _scopeFactory.CreateScope();
            var updateService = scope.ServiceProvider.GetRequiredService<IUpdateService>();
            var info = await updateService.CheckAsync(cancellationToken);
            if (info is null)
            {
                _logger.LogDebug("Update check: no update available");
                return;
            }

            _logger.LogInformation("Update check: {Available} available (current {Current})",
                info.AvailableVersion, info.CurrentVersion);
            _notifier.NotifyAvailable(info);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scheduled update check failed");
        }
    }
}
