namespace Zensavex.Application.Dto.Automation.Runs;


/// <summary>Why a run is in the waiting phase.</summary>
/// <param name="Kind">The kind of wait.</param>
/// <param name="Label">Human-readable wait reason.</param>
/// <param name="System">The external system being waited on.</param>
/// <param name="Since">When the wait began.</param>
public sealed record WorkflowRunWaiting(
    WorkflowRunWaitKind Kind,
    string Label,
    string System,
    DateTimeOffset Since);

/// <summary>One workflow run within the runs query surface.</summary>
/// <param name="RunId">The run identifier.</param>
/// <param name="WorkflowId">The workflow identifier.</param>
/// <param name="WorkflowName">The workflow name.</param>
/// <param name="Title">Run title.</param>
/// <param name="SubjectKey">Runtime subject key.</param>
/// <param name="Phase">Coarse lifecycle phase.</param>
/// <param name="CurrentNodeId">Current node id, when known.</param>
/// <param name="Waiting">Wait information when waiting, otherwise null.</param>
/// <param name="Cycle">Loop cycle counter.</param>
/// <param name="StartedAt">When the run was created.</param>
/// <param name="UpdatedAt">When the run was last updated.</param>
public sealed record WorkflowRunSummary(
    string RunId,
    string WorkflowId,
    string WorkflowName,
    string Title,
    string SubjectKey,
    WorkflowRunPhase Phase,
    string? CurrentNodeId,
    WorkflowRunWaiting? Waiting,
    int Cycle,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt);

/// <summary>Live node-execution reference within a run.</summary>
/// <param name="RunId">Owning run id.</param>
/// <param name="ExecId">Node execution id.</param>
/// <param name="HarnessKind">Harness kind running the node.</param>
/// <param name="IsLive">True when a live session exists.</param>
/// <param name="IsPaused">True when the live session is paused.</param>
/// <param name="SessionId">Persisted agent session id, when known.</param>
/// <param name="WorktreePath">Working directory for the node.</param>
/// <param name="Profile">Configured agent profile name.</param>
public sealed record WorkflowRunAgentRef(
    string RunId,
    string ExecId,
    string HarnessKind,
    bool IsLive,
    bool IsPaused,
    string? SessionId = null,
    string? WorktreePath = null,
    string? Profile = null)
{
    /// <summary>Gets the "(RunId, ExecId)" composite identity.</summary>
    public StepKey Key => new(RunId, ExecId);
}
