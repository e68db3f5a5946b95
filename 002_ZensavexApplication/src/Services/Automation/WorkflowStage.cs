using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// A path by which a stage returns to a step an earlier pass already evaluated.
/// </summary>
/// <param name="ToNodeId">The destination node's id.</param>
/// <param name="ToName">The destination node's declared name; the id when it has none.</param>
/// <param name="Label">The note framing the loop; null when there is none.</param>
/// <param name="IsFailure">True when this is a failure path.</param>
public sealed record WorkflowStageReturn(
    string ToNodeId,
    string ToName,
    string? Label,
    bool IsFailure);

/// <summary>
/// One step's entry in a run's outline: its identity and rank, the notes attached to it, every path out of
/// it, and the node ids folded into it.
/// </summary>
/// <param name="NodeId">The declared node id the edges point at.</param>
/// <param name="Type">The step's type.</param>
/// <param name="Name">The step's declared name, blank when it has none.</param>
/// <param name="Rank">Its declared depth in the tree.</param>
/// <param name="EntryNotes">The notes written for the step, oldest first; empty when there are none.</param>
/// <param name="Returns">The paths back to earlier steps; empty when there are none.</param>
/// <param name="FoldedNodeIds">The node ids shown as belonging to this step; empty when there are none.</param>
/// <param name="Outcomes">Every path out of the step.</param>
public sealed record WorkflowStage(
    string NodeId,
    WorkflowNodeType Type,
    string Name,
    int Rank,
    ImmutableArray<string> EntryNotes,
    ImmutableArray<WorkflowStageReturn> Returns,
    ImmutableArray<string> FoldedNodeIds,
    ImmutableArray<WorkflowStageOutcome> Outcomes)
{
    /// <summary>True when the step's <see cref="Type"/> is a decision.</summary>
    public bool IsDecision => WorkflowStageOutline.IsDecision(Type);
}
