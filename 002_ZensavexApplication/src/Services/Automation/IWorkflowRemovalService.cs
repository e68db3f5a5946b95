using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation;

/// <summary>Removes a workflow from the library to the machine's recycle bin; see <see cref="WorkflowRemovalService"/>.</summary>
public interface IWorkflowRemovalService
{
    /// <summary>Moves the workflow with that id to the recycle bin and drops its run settings and bindings.</summary>
    Task<WorkflowRemovalResult> RemoveAsync(string id);
}
