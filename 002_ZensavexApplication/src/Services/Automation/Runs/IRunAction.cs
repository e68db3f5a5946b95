using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// A `run.*` operation, dispatched by `uses` after the step's constants and `with` resolve. The result
// is the value the step publishes as `{{ steps.<nodeId>.result }}`.
public interface IRunAction
{
    /// <summary>
    /// The `uses` value that dispatches to this action; it must be unique among actions.
    /// </summary>
    string Uses { get; }
    /// <summary>
    /// Describes the action to the editor palette.
    /// </summary>
    RunActionInfo Info { get; }

    // May complete an operation whose outcome reaches outside the run; runs on the run's strand.
    Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct);

    // Previews the same resolved call with its effect skipped.
    Task<RunValue> ProbeAsync(ActionRequest request, CancellationToken ct);
}
