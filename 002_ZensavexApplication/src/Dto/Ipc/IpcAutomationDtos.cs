namespace Zensavex.Application.Dto.Ipc;

/// <summary>A flat projection of a git-backed automation run, for the IPC surface.</summary>
/// <param name="RunId">The run id.</param>
/// <param name="WorkflowId">The workflow YAML id.</param>
/// <param name="WorkflowName">The workflow's display name — what the operator recognises.</param>
/// <param name="Title">The operator-supplied title.</param>
/// <param name="Phase">The run's phase.</param>
/// <param name="StartedAt">When the run was started.</param>
/// <param name="UpdatedAt">When the run was last updated.</param>
/// <param name="SubjectKey">The reconcile key, or <c>null</c> for an ad-hoc run.</param>
/// <param name="CurrentNodeId">The node currently bound, or <c>null</c> once terminal.</param>
/// <param name="Waiting">The wait state, or <c>null</c> when not waiting.</param>
/// <param name="Cycle">The current cycle ordinal.</param>
public sealed record IpcAutomationRunRow(
    string RunId,
    string WorkflowId,
    string WorkflowName,
    string Title,
    string Phase,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt,
    string? SubjectKey = null,
    string? CurrentNodeId = null,
    string? Waiting = null,
    int Cycle = 1);

/// <summary>The result of an <c>automation.runs.list</c> query.</summary>
/// <param name="Runs">The rows, newest activity first.</param>
public sealed record IpcAutomationRunsResult(IReadOnlyList<IpcAutomationRunRow> Runs);
