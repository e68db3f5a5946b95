using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// One named route a <see cref="WorkflowStage"/> can take out : the node it leads to, its
/// name, a label, and whether it is the failure route. Mirrors flowcanvas's
/// <c>Return.go</c>.
/// </summary>
public sealed record WorkflowStageReturn(string ToNodeId, string ToName, string Label, bool IsFailure);

/// <summary>
/// One independently toggleable unit of a <see cref="WorkflowSequenceDocument"/> : an action,
/// rule, or test and everything connected left of it that exists for no other box, folded into
/// one row by <see cref="WorkflowSequenceBuilderService.GroupIntoStages"/>. Mirrors flowcanvas's
/// <c>Stage.go</c> so a stage grouped here means the same thing as one flowcanvas's grouping
/// produces.
/// </summary>
public sealed record WorkflowStage(
    string NodeId,
    WorkflowNodeType Type,
    string Name,
    int Rank,
    ImmutableArray<string> EntryNotes,
    ImmutableArray<WorkflowStageReturn> Returns,
    ImmutableArray<string> FoldedNodeIds);
