using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The <b>detail form</b> of a graph: identity and origin, size, and problems.
/// </summary>
public sealed record WorkflowDocumentForm(
    string Name,
    string Description,
    string Origin,
    int NodeCount,
    int TransitionCount,
    int LoopCount,
    ImmutableArray<WorkflowFormProblem> Problems)
{
    /// <summary>
    /// A default (uninitialized) array is swapped for Empty so Problems can always be enumerated
    /// and compared; without this, a record built from default would throw on iteration.
    /// </summary>
    public ImmutableArray<WorkflowFormProblem> Problems { get; init; } =
        Problems.IsDefault ? ImmutableArray<WorkflowFormProblem>.Empty : Problems;

    /// <summary>
    /// Equality compares strings ordinally and Problems by content through
    /// WorkflowFormEquality.Same, since the generated record equality would compare the array
    /// wrappers rather than their elements.
    /// </summary>
    public bool Equals(WorkflowDocumentForm? other)
    {
        return (object?)other != null && string.Equals(Name, other.Name, StringComparison.Ordinal) && string.Equals(Description, other.Description, StringComparison.Ordinal) && string.Equals(Origin, other.Origin, StringComparison.Ordinal) && NodeCount == other.NodeCount && TransitionCount == other.TransitionCount && LoopCount == other.LoopCount && WorkflowFormEquality.Same<WorkflowFormProblem>(Problems, other.Problems);
    }

    /// <summary>
    /// Problems is left out of the hash so it stays cheap; forms that differ only in problems
    /// collide but still compare unequal, which keeps the Equals/GetHashCode contract.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine<string, string, string, int, int, int>(Name, Description, Origin, NodeCount, TransitionCount, LoopCount);
    }
}

/// <summary>How an automation was built, read from its provenance header.</summary>
public sealed record WorkflowOrigin(
    string Template,
    string Version,
    string Source);

/// <summary>
/// A template's version and summary.
/// </summary>
public sealed record WorkflowTemplateInfo(
    string Version,
    string Summary);

/// <summary>
/// Where a node is drawn, in graph units.
/// </summary>
public readonly record struct WorkflowLayoutPoint(int X, int Y);

/// <summary>
/// The shape of a graph: nodes, sequencing edges, branch loops, layout, text fields and data references.
/// </summary>
public sealed record WorkflowGraph(
    int? SchemaVersion,
    string? Name,
    string? Description,
    WorkflowOrigin? Origin,
    WorkflowTemplateInfo? Template,
    ImmutableArray<WorkflowNode> Nodes,
    ImmutableArray<WorkflowEdge> Edges,
    ImmutableArray<WorkflowLoop> Loops,
    ImmutableDictionary<string, WorkflowLayoutPoint> Layout,
    ImmutableArray<WorkflowTextField> TextFields,
    ImmutableArray<WorkflowDataReference> DataReferences)
{
    /// <summary>The node with the given id, or <c>null</c> when there is none.</summary>
    public WorkflowNode? FindNode(string id)
    {
        // A null id throws here instead of quietly matching a node whose Id is null.
        ArgumentNullException.ThrowIfNull(id);
        foreach (var node in Nodes)
        {
            // Ids match case-sensitively and ordinally, so "Step1" and "step1" are different
            // nodes. If ids repeat, the first in Nodes order is returned.
            if (string.Equals(node.Id, id, StringComparison.Ordinal))
            {
                return node;
            }
        }
        // A lookup that misses costs a scan of every node, since the graph keeps no index by id.
        return null;
    }

    /// <summary>The loop with the given id, or <c>null</c> when there is none.</summary>
    public WorkflowLoop? FindLoop(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        foreach (var loop in Loops)
        {
            // Matching and order follow FindNode: ordinal, first loop in Loops order wins.
            if (string.Equals(loop.Id, id, StringComparison.Ordinal))
            {
                return loop;
            }
        }
        return null;
    }

    /// <summary>The edges going out of the node.</summary>
    public IEnumerable<WorkflowEdge> EdgesFrom(string id) =>
        Edges.Where(e => string.Equals(e.From, id, StringComparison.Ordinal));

    /// <summary>The edges coming into the node.</summary>
    public IEnumerable<WorkflowEdge> EdgesTo(string id) =>
        Edges.Where(e => string.Equals(e.To, id, StringComparison.Ordinal));

    /// <summary>The data references resolved from the node.</summary>
    public IEnumerable<WorkflowDataReference> ReferencesTo(string id) =>
        DataReferences.Where(r => string.Equals(r.NodeId, id, StringComparison.Ordinal));
}
