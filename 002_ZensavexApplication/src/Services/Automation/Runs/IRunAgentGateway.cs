using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// The seam an agent uses to act on and observe a run. The gateway presents a small typed
// capability; it does not perform a workflow action. Tests substitute capture fakes.
public interface IRunAgentGateway
{
    /// <summary>
    /// Each verb's outcome comes back as a result, including refusals.
    /// </summary>
    Task<RunVerbResult> ApplyAsync(RunVerb verb, CancellationToken ct);

    /// <summary>
    /// Read-only: reports the run's status to the origin without changing it.
    /// </summary>
    Task<RunStatusView> StatusAsync(RunVerbOrigin origin, CancellationToken ct);
}
