using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Keeps the run engine current: loads the runs a previous process left, drains the automation event
/// spool, and — after a sleep — reconciles every run with its state as of now.
/// </summary>
/// <remarks>
/// The tick is the engine noticing what <b>it</b> did not pull: a provider result that never arrived,
/// a run that was running when the machine powered off. Events are the live path; the tick is the
/// safety net behind it.
/// </remarks>
public sealed class RunReconciler
{
    /// <summary>How often the engine checks whether anything has changed without a push.</summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A gap between ticks that means the clock jumped: a sleep, a hibernate, a stopped process.
    /// Waking from one reconciles every running run at once rather than waiting its tick out.
    /// </summary>
    public static readonly TimeSpan WakeGap = TimeSpan.FromSeconds(90);

    private readonly RunActorRegistry _runs;
    private readonly AutomationEventRouter _router;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private DateTimeOffset? _lastTick;

    public RunReconciler(
        RunActorRegistry runs,
        AutomationEventRouter router,
        TimeProvider time,
        ILogger<RunReconciler>? logger = null)
    {
        _runs = runs ?? throw new ArgumentNullException(nameof(runs));
        _router = router ?? throw new ArgumentNullException(nameof(router));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? NullLogger<RunReconciler>.Instance;
    }

    /// <summary>Loads the runs a previous process left and drains what they were missing.</summary>
    /// <returns>How many runs the engine now holds.</returns>
    public async Task<int> StartAsync(IReadOnlyList<InterruptedStep> interrupted, CancellationToken ct)
    {
        var loaded = await _runs.LoadAsync(interrupted, ct).ConfigureAwait(false);
        // The tick clock starts at load, so the first tick after start is measured from now and
        // does not read the startup as a wake.
        _lastTick = _time.GetUtcNow();
        await DrainAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("The run engine loaded {Count} active runs", loaded);
        return loaded;
    }

    /// <summary>
    /// One tick: drains the spool, and reconciles every run after a gap that means the clock jumped.
    /// </summary>
    public async Task<bool> TickAsync(CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        // Before the first stamp no gap is known, so a tick never reconciles just because it is
        // the first. With a 30-second tick and a 90-second wake gap, about three missed ticks mark
        // a sleep.
        var woke = _lastTick is { } last && now - last > WakeGap;
        // The stamp is taken before reconciling or draining, so a slow or failing tick does not
        // stretch the next gap into a false wake.
        _lastTick = now;

        if (woke)
        {
            // Reconciliation runs before the drain so that spooled events land on runs already
            // brought to the current state.
            var reconciled = _runs.ReconcileAll();
            _logger.LogInformation("Woke after a gap; {Count} runs reconcile with the current state", reconciled);
        }

        await DrainAsync(ct).ConfigureAwait(false);
        return woke;
    }

    /// <summary>Runs the tick until cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay runs on the injected TimeProvider, so a test clock drives the ticks as
                // well as the gap check.
                await Task.Delay(TickInterval, _time, ct).ConfigureAwait(false);
                await TickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                // One bad tick must not end the engine's heartbeat: the next one retries.
                _logger.LogWarning(exception, "A run-engine tick failed");
            }
        }
    }

    private async Task DrainAsync(CancellationToken ct)
    {
        try
        {
            await _router.DrainInboxAsync(ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The automation event spool could not be drained");
        }
    }
}
