using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// The one path an inbound event becomes a run: spool durably first, acknowledge, mature by the
// workflow-scoped settings seam, idempotent on the event's id (store index). Tracker subscriptions
// and the generic webhook deliver here; the engine turn itself still happens on the run's strand.
// See locks-and-queues.md (ingress queue).
public interface IAutomationIngress
{
    /// <summary>
    /// Publishing the same event id twice yields one run, since the store index is on the id.
    /// </summary>
    Task<IngressResult> PublishAsync(AutomationEvent automationEvent, CancellationToken ct);

    // For an operator or developer to author and start a run without waiting for an event.
    Task<StartResult> StartAsync(string workflowId, RunValue input, CancellationToken ct);

    // Manual issue-scoped entry. Reruns deliberately: each manual click owns a fresh correlation.
    Task<StartResult> StartOrFindForIssueAsync(string connection, string issueKey,
        string workflowId, CancellationToken ct);
}
