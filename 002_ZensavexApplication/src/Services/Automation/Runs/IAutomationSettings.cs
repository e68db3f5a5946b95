using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Runs;

// The durable policy seam run/ reads (policy lives in preferences, owned by settings — this
// seam lets run/ enforce it without depending on settings' mutable types). Tests substitute a test
// settings store as the implementation.
public interface IAutomationSettings
{
    // Policy is scoped to the workflow being edited.
    Task<WorkflowStartPolicy> StartPolicyAsync(string workflowId, CancellationToken ct);

    // Whether automation is switched on at all (experimental.automation).
    Task<bool> IsEnabledAsync(CancellationToken ct);
}
