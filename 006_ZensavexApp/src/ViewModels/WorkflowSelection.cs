using System;
using System.Collections.Immutable;
using System.Linq;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// What the canvas has selected, gathered into one value, so the inspector
/// never reads the parts out of step with each other.
/// </summary>
public sealed record WorkflowSelection(
    ImmutableArray<string> NodeIds,
    WorkflowEdgeRef? Edge,
    string? LoopId = null)
{
    /// <summary>
    /// What a new workflow starts with: nothing selected.
    /// </summary>
    public static WorkflowSelection Empty { get; } = new(ImmutableArray<string>.Empty, null, null);

    /// <summary>
    /// Records with positional parameters would otherwise store a default array; this initialiser
    /// normalises the constructor path as the init accessor below normalises with-expressions.
    /// </summary>
    private readonly ImmutableArray<string> _nodeIds = NodeIds.IsDefault ? ImmutableArray<string>.Empty : NodeIds;

    /// <summary>
    /// A default <c>ImmutableArray&lt;string&gt;</c> throws on use, so both
    /// the constructor and an init normalise it to an empty array.
    /// </summary>
    public ImmutableArray<string> NodeIds
    {
        get => _nodeIds;
        init => _nodeIds = value.IsDefault ? ImmutableArray<string>.Empty : value;
    }

    /// <summary>
    /// True when nothing at all is selected: the state of a fresh workflow.
    /// </summary>
    public bool IsEmpty => NodeIds.IsEmpty && Edge is null && LoopId is null;

    /// <summary>
    /// Compares the node ids by content, in order and ordinally, rather than
    /// by array reference.
    /// </summary>
    public bool Equals(WorkflowSelection? other) =>
        other is not null
        && NodeIds.SequenceEqual(other.NodeIds, StringComparer.Ordinal)
        && object.Equals(Edge, other.Edge)
        && string.Equals(LoopId, other.LoopId, StringComparison.Ordinal);

    /// <summary>
    /// Must agree with Equals: node ids hashed in order and ordinally, so equal selections always
    /// hash equally.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        // Iterating element by element hashes content, not the array reference, which differs
        // between equal selections.
        foreach (var id in NodeIds)
            hash.Add(id, StringComparer.Ordinal);
        hash.Add(Edge);
        hash.Add(LoopId, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}
