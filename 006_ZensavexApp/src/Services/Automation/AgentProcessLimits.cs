using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// Resource caps applied to one agent subprocess by the runner.
/// </summary>
/// <param name="Timeout">The maximum wall-clock time the subprocess may run.</param>
/// <param name="IdleTimeout">The maximum time since the last stdout/stderr data point.</param>
/// <param name="StopGrace">How long to wait for a graceful exit before forcibly killing.</param>
/// <param name="WatchdogPeriod">How often the watchdog re-reads the clock.</param>
/// <param name="ExitDrain">How long to wait after exit for a still-reading drain task to complete.</param>
internal sealed record AgentProcessLimits(
    TimeSpan Timeout,
    TimeSpan IdleTimeout,
    TimeSpan StopGrace,
    TimeSpan WatchdogPeriod,
    TimeSpan ExitDrain)
{
    // ____________________________________________________________________________________________
    // ** APIs

    /// <summary>
    /// Builds a <see cref="AgentProcessLimits"/> with the conventional runner defaults: 1-second
    /// watchdog, 2-second exit drain, and a 5-second graceful-exit window by default.
    /// </summary>
    /// <param name="timeout">The wall-clock cap.</param>
    /// <param name="idleTimeout">The idle-output cap.</param>
    /// <param name="stopGrace">Optional override for the graceful-exit window.</param>
    /// <returns>The configured <see cref="AgentProcessLimits"/>.</returns>
    public static AgentProcessLimits For(TimeSpan timeout, TimeSpan idleTimeout, TimeSpan? stopGrace = null) =>
        new(
            Timeout: timeout,
            IdleTimeout: idleTimeout,
            StopGrace: stopGrace ?? DefaultStopGrace,
            WatchdogPeriod: TimeSpan.FromSeconds(1),
            ExitDrain: TimeSpan.FromSeconds(2));

    // ____________________________________________________________________________________________
    // ** Constants

    /// <summary>
    /// The default grace window after cancellation before the runner force-kills the subprocess.
    /// </summary>
    public static readonly TimeSpan DefaultStopGrace = TimeSpan.FromSeconds(5);
}

/// <summary>
/// Final result of an <see cref="AgentProcess"/> wait, surfaced to the runner.
/// </summary>
/// <param name="ExitCode">The agent's exit code, or null if none was obtained.</param>
/// <param name="Stop">Why the turn ended.</param>
/// <param name="StdErrTail">The tail of stderr captured during the run.</param>
internal sealed record AgentProcessOutcome(
    int? ExitCode,
    AgentTurnStop Stop,
    string StdErrTail);
