using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Diagnostics;

// Re-sweeps the data root's logs/ and events/ folders during a long-lived process. The
// process-start sweep already covers launch; this repeats it every 6 hours for processes held
// open for days or weeks.
internal class LogRetentionSchedulerService : PeriodicSchedulerService
{
    internal static readonly TimeSpan CycleInterval = TimeSpan.FromHours(6);
    internal static readonly TimeSpan CycleMaxJitter = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan CycleInitialDelay = TimeSpan.FromMinutes(1);

    private readonly IAppPaths _paths;
    private readonly TimeProvider _time;
    private readonly ILogger<LogRetentionSchedulerService> _logger;

    public LogRetentionSchedulerService(IAppPaths paths, TimeProvider time, ILogger<LogRetentionSchedulerService> logger)
    {
        _paths = paths;
        _time = time;
        _logger = logger;
    }

    protected override TimeSpan Interval => CycleInterval;

    protected override TimeSpan MaxJitter => CycleMaxJitter;

    /// <summary>
    /// Set together with InitialDelay, so the first cycle runs after that delay instead of waiting
    /// a full interval.
    /// </summary>
    protected override bool RunImmediately => true;

    // The process-start sweep covers boot, so the first cycle waits the initial delay.
    protected override TimeSpan InitialDelay => CycleInitialDelay;

    protected internal override Task RunCycleAsync(CancellationToken cancellationToken)
    {
        try
        {
            LogRetention.Sweep(
                _paths.DataRoot,
                DateOnly.FromDateTime(_time.GetLocalNow().DateTime),
                _logger);
        }
        catch (Exception ex)
        {
            // Logged only; the next cycle retries.
            _logger.LogWarning(ex, "Scheduled log retention sweep failed");
        }
        return Task.CompletedTask;
    }
}
