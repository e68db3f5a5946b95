using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Runs the "PR-activity notifications" cycle on a schedule. Each cycle calls
/// <see cref="IPrReviewNotificationService.SyncAllAsync"/>, which checks for new
/// PR activity and raises notifications for it. Failures are logged and the next
/// cycle runs as usual.
/// </summary>
public class PrReviewNotificationSchedulerService : PeriodicSchedulerService
{
    /// <summary>
    /// Each wait is the interval plus up to this much jitter, so consecutive cycles are 10 to 11
    /// minutes apart.
    /// </summary>
    internal static readonly TimeSpan CycleInterval = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan CycleMaxJitter = TimeSpan.FromSeconds(60);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PrReviewNotificationSchedulerService> _logger;

    public PrReviewNotificationSchedulerService(
        IServiceScopeFactory scopeFactory,
        ILogger<PrReviewNotificationSchedulerService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override TimeSpan Interval => CycleInterval;
    protected override TimeSpan MaxJitter => CycleMaxJitter;
    // Sync once at startup, before the first interval lands.
    protected override bool RunImmediately => true;

    protected internal override async Task RunCycleAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A fresh scope per cycle gives each run its own scoped services, which are disposed
            // when the cycle ends.
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPrReviewNotificationService>();
            await service.SyncAllAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scheduled PR-activity notification cycle failed");
        }
    }
}
