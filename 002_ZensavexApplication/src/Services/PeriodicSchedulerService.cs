using Microsoft.Extensions.Hosting;

namespace Zensavex.Application.Services;

/// <summary>
/// A background service that runs one task on a fixed cadence, spreading instances across a host fleet.
/// </summary>
/// <remarks>
/// <para>
/// Per-repository throttles dedupe polls within a single host, but they can't see a second host. When
/// more than one Zensavex instance shares a user's repositories, each would otherwise fire on the same
/// beat and hit the forges and every checkout at once.
/// </para>
/// <para>
/// Each cycle therefore waits a random span within <see cref="MaxJitter"/> either side of
/// <see cref="Interval"/>. Because the offset is re-rolled every cycle - not fixed at startup - a host
/// that lands near another, or drifts back toward it, is knocked apart again on its next pass.
/// </para>
/// </remarks>
public abstract class PeriodicSchedulerService : BackgroundService
{
    /// <summary>Target period between cycles.</summary>
    protected abstract TimeSpan Interval { get; }

    /// <summary>
    /// The largest distance a cycle's next start may sit either side of <see cref="Interval"/>.
    /// </summary>
    protected abstract TimeSpan MaxJitter { get; }

    /// <summary>Run one cycle.</summary>
    protected internal abstract Task RunCycleAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Run one cycle straight away instead of waiting out a period first. The periodic cadence that
    /// follows is still jittered; what this buys is that a restart no longer leaves the first cycle a
    /// whole <see cref="Interval"/> away.
    /// </summary>
    protected virtual bool RunImmediately => false;

    /// <summary>
    /// How long to wait before the immediate first run. Only consulted when <see cref="RunImmediately"/>
    /// is set.
    /// </summary>
    protected virtual TimeSpan InitialDelay => TimeSpan.Zero;

    protected sealed override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yield first so host startup is not held up by a cycle running synchronously.
        await Task.Yield();

        // An exception from this first cycle propagates out of ExecuteAsync before the loop
        // starts.
        if (RunImmediately)
        {
            if (InitialDelay > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(InitialDelay, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Host shut down before the first pass.
                    return;
                }
            }

            await RunCycleAsync(stoppingToken);
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Fractional seconds are dropped. Example: MaxJitter of 90s gives an offset from -90
            // up to 89 whole seconds.
            var jitterSeconds = (int)MaxJitter.TotalSeconds;
            var offset = TimeSpan.FromSeconds(Random.Shared.Next(-jitterSeconds, jitterSeconds));

            try
            {
                // Interval must exceed MaxJitter, or a negative offset could make the delay
                // negative and throw.
                await Task.Delay(Interval + offset, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Host shutdown, which is the normal way this loop ends.
                break;
            }

            // The token is passed in, so a cycle can end early on shutdown. An exception here ends
            // the loop.
            await RunCycleAsync(stoppingToken);
        }
    }
}
