/*
 * Runs a full issue sync on each cycle of the base periodic scheduler. Every cycle gets a fresh DI
 * scope, so the scoped IIssueService and its dependencies last for that cycle only.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Syncs the assigned issues of every connected account on a timer, the issue-side twin of
/// <see cref="PrSyncSchedulerService"/>.
/// </summary>
public class IssueSyncSchedulerService(IServiceScopeFactory scopeFactory, ILogger<IssueSyncSchedulerService> logger) : PeriodicSchedulerService
{
    /// <summary>
    /// These three values back the Interval, MaxJitter and InitialDelay overrides below.
    /// </summary>
    internal static readonly TimeSpan CycleInterval = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan CycleMaxJitter = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan CycleInitialDelay = TimeSpan.FromSeconds(15);

    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly ILogger<IssueSyncSchedulerService> _logger = logger;

    protected override TimeSpan Interval => CycleInterval;

    protected override TimeSpan MaxJitter => CycleMaxJitter;

    protected override bool RunImmediately => true;

    protected override TimeSpan InitialDelay => CycleInitialDelay;

    /// <summary>
    /// Every exception, cancellation included, is logged as a warning and swallowed, so none
    /// escapes to the base scheduler.
    /// </summary>
    protected internal override async Task RunCycleAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IIssueService>().SyncAllAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scheduled issue sync cycle failed");
        }
    }
}
