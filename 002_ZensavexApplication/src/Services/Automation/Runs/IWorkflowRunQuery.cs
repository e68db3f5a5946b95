using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// Serves history's two calls. The store is the source: a crash persists Interrupted with its
// reason — nothing is synthesized from liveness.
public interface IWorkflowRunQuery
{
    /// <summary>
    /// When includeFinished is false, only runs still active are listed.
    /// </summary>
    Task<IReadOnlyList<WorkflowRunSummary>> ListAsync(
        string workflowId, bool includeFinished, CancellationToken ct);
    /// <summary>
    /// Reads what the store holds; a crash shows as the persisted Interrupted reason.
    /// </summary>
    Task<WorkflowRunView> GetAsync(string runId, CancellationToken ct);
}
