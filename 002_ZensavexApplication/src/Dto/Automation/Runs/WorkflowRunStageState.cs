/*
 * Describes one node's state in a run banner: its status, visit count, waiting aggregate and agent
 * reference. It is built and taken apart positionally in the same five-field order.
 */
using System;
using Zensavex;
using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// Per-node banner state. Enum fields stay strongly typed; waiting flags
/// travel as the runtime's aggregate.
/// </summary>
public sealed record WorkflowRunStageState
{
    public WorkflowRunStageState(string NodeId, WorkflowNodeRunStatus Status, int Visits, WorkflowRunWaiting Waiting, WorkflowRunAgentRef Agent)
    {
        this.NodeId = NodeId;
        this.Status = Status;
        this.Visits = Visits;
        this.Waiting = Waiting;
        this.Agent = Agent;
    }

    public string NodeId { get; init; }

    public WorkflowNodeRunStatus Status { get; init; }

    /// <summary>
    /// Visits is a plain int with no range check here, so any value, including a negative one, is
    /// stored as given.
    /// </summary>
    public int Visits { get; init; }

    public WorkflowRunWaiting Waiting { get; init; }

    public WorkflowRunAgentRef Agent { get; init; }

    public void Deconstruct(out string NodeId, out WorkflowNodeRunStatus Status, out int Visits, out WorkflowRunWaiting Waiting, out WorkflowRunAgentRef Agent)
    {
        NodeId = this.NodeId;
        Status = this.Status;
        Visits = this.Visits;
        Waiting = this.Waiting;
        Agent = this.Agent;
    }
}
