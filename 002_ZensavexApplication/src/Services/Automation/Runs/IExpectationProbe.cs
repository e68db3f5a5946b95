using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// Checks whether a run's awaited event has already happened, for the event ids it handles.
public interface IExpectationProbe
{
    /// <summary>
    /// Only probes for event ids this returns true for should be called.
    /// </summary>
    bool Handles(string eventId);

    /// <summary>
    /// Lets a run skip waiting when the event already happened.
    /// </summary>
    Task<ProbeResult> ProbeAsync(AutomationRun run, RunExpectation expectation, CancellationToken ct);
}
