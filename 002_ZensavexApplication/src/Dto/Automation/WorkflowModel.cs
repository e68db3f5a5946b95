using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Dto.Automation;

/// <summary>What kind of thing the pointer is over — the drill-down key.</summary>
public enum WorkflowHitKind { None, Node, Edge, Loop, Port }
/// <summary>One pointer-hit-test result: what the pointer is over at a point.</summary>
/// <param name="NodeId">The element under the pointer, when it is a node or one of its ports.</param>
/// <param name="Edge">The edge under the pointer, when it is an arrow.</param>
/// <param name="LoopId">The loop band under the pointer, when it is a band.</param>
public sealed record WorkflowHit(WorkflowHitKind Kind, string? NodeId, WorkflowEdge? Edge, string? LoopId)
{
    /// <summary>Nothing under the pointer.</summary>
    public static WorkflowHit None { get; } = new(WorkflowHitKind.None, null, null, null);

    /// <summary>A hit on a node.</summary>
    public static WorkflowHit ForNode(string id) => new(WorkflowHitKind.Node, id, null, null);

    /// <summary>A hit on an edge.</summary>
    public static WorkflowHit ForEdge(WorkflowEdge edge) => new(WorkflowHitKind.Edge, null, edge, null);

    /// <summary>A hit on a loop band.</summary>
    public static WorkflowHit ForLoop(string id) => new(WorkflowHitKind.Loop, null, null, id);

    /// <summary>A hit on a node port (so a right-click there offers "wire from here").</summary>
    public static WorkflowHit ForPort(string id) => new(WorkflowHitKind.Port, id, null, null);
};

/// <summary>
/// One edit-protected text surface of a workflow — a step <c>description</c>, a loop <c>note</c>, or an edge
/// <c>when</c> guard — with its location, its kind, its current text, and (when present) the recorded source
/// span. Step and loop notes, step descriptions, and edge guards are edited in place; a step name is edited in
/// the structured editor; everything else is read-only.
/// </summary>
public sealed record WorkflowTextField(string NodeId, YamlPath Path, WorkflowTextKind Kind, string Value, YamlSpan? Span);

/// <summary>
/// The outcome of writing a workflow's text back (<see cref="WorkflowAutomationService.WriteText"/>): what
/// happened, and — when it happened — the new disk stamp, so the calling view can adopt it as its own.
/// </summary>
public sealed record WorkflowWriteResult(WorkflowWriteOutcome Outcome, WorkflowFileStamp? Stamp = null)
{
    /// <summary>True when the text was written to disk (i.e. the file actually changed).</summary>
    public bool IsWritten => Outcome == WorkflowWriteOutcome.Written;
}

/// <summary>One listed workflow template: where it comes from, its identity, and a short description of its trigger.</summary>
/// <param name="Source">Where the template comes from.</param>
/// <param name="TemplateId">The template's identifier.</param>
/// <param name="Name">The template's display name.</param>
/// <param name="Version">The template's version.</param>
/// <param name="Summary">A short description of the template.</param>
/// <param name="TriggerEvent">The event that triggers the workflow.</param>
/// <param name="TriggerCount">The number of triggers the workflow declares.</param>
public sealed record WorkflowTemplateEntry(string Source, string TemplateId, string Name, string Version, string Summary, string TriggerEvent, int TriggerCount);
