/*
 * Records one node execution as an immutable row: the node, its cycle, origin, kind, title,
 * status, result text, link, time and agent. The constructor and Deconstruct share the same
 * eleven-parameter order, so positional patterns must list all eleven in that order.
 */
using System;
using Zensavex;
using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// One row per node execution. Immutable. The nested <see cref="Agent"/> ref
/// is embedded, not a free pointer.
/// </summary>
public sealed record WorkflowRunStep
{
    public WorkflowRunStep(string StepId, string NodeId, int Cycle, WorkflowRunStepOrigin Origin, WorkflowRunStepKind Kind, string Title, WorkflowNodeRunStatus Status, string Result, string Url, DateTimeOffset At, WorkflowRunAgentRef Agent)
    {
        this.StepId = StepId;
        this.NodeId = NodeId;
        this.Cycle = Cycle;
        this.Origin = Origin;
        this.Kind = Kind;
        this.Title = Title;
        this.Status = Status;
        this.Result = Result;
        this.Url = Url;
        this.At = At;
        this.Agent = Agent;
    }

    public string StepId { get; init; }

    public string NodeId { get; init; }

    /// <summary>
    /// Cycle holds a number rather than a reference to a WorkflowRunCycle object.
    /// </summary>
    public int Cycle { get; init; }

    public WorkflowRunStepOrigin Origin { get; init; }

    public WorkflowRunStepKind Kind { get; init; }

    public string Title { get; init; }

    public WorkflowNodeRunStatus Status { get; init; }

    public string Result { get; init; }

    public string Url { get; init; }

    /// <summary>
    /// DateTimeOffset.Equals compares instants. Record equality therefore treats two steps whose
    /// times are the same instant at different offsets as equal.
    /// </summary>
    public DateTimeOffset At { get; init; }

    public WorkflowRunAgentRef Agent { get; init; }

    public void Deconstruct(out string StepId, out string NodeId, out int Cycle, out WorkflowRunStepOrigin Origin, out WorkflowRunStepKind Kind, out string Title, out WorkflowNodeRunStatus Status, out string Result, out string Url, out DateTimeOffset At, out WorkflowRunAgentRef Agent)
    {
        StepId = this.StepId;
        NodeId = this.NodeId;
        Cycle = this.Cycle;
        Origin = this.Origin;
        Kind = this.Kind;
        Title = this.Title;
        Status = this.Status;
        Result = this.Result;
        Url = this.Url;
        At = this.At;
        Agent = this.Agent;
    }
}
