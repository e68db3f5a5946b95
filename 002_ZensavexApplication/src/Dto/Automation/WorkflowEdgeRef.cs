namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The identity of one edge as the webview reports it, matching
/// <see cref="WorkflowEdge"/>: (from, slot, to) with slot null for a normal
/// edge (Section 8 edge lifecycle).
/// </summary>
public sealed record WorkflowEdgeRef(string From, string? Slot, string To)
{
    /// <summary>Wraps a runtime edge (the changed event's payload).</summary>
    public static WorkflowEdgeRef Of(WorkflowEdge edge)
    {
        // Fails fast on a null edge, before the edge's fields are read.
        ArgumentNullException.ThrowIfNull(edge);
        // Copies From, Slot and To unchanged, so a normal edge keeps its null slot.
        return new WorkflowEdgeRef(edge.From, edge.Slot, edge.To);
    }
}
