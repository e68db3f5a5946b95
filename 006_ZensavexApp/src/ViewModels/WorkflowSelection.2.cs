using System.Collections.Immutable;
using System.Linq;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>What the diagram and inspector have in common.</summary>
/// <remarks>
/// Immutable, with value equality. The search filter's selection loop can prove a snapshot unchanged
/// before touching the diagram, and a set of ids is neither comparable nor cheap to compare by hand.
/// </remarks>
public sealed record WorkflowSelection(
    ImmutableArray<string> NodeIds,
    WorkflowEdgeRef? Edge,
    string? LoopId)
{
    /// <summary>
    /// A default ImmutableArray throws on most uses; normalising to Empty lets Equals and
    /// GetHashCode iterate safely.
    /// </summary>
    private readonly ImmutableArray<string> _nodeIds = NodeIds.IsDefault ? ImmutableArray<string>.Empty : NodeIds;

    /// <summary>What "nothing selected" looks like. Compared by value, like every other selection.</summary>
    public static WorkflowSelection Empty { get; } = new(ImmutableArray<string>.Empty, null, null);

    public ImmutableArray<string> NodeIds
    {
        get => _nodeIds;
        init => _nodeIds = value.IsDefault ? ImmutableArray<string>.Empty : value;
    }

    public bool IsEmpty => NodeIds.IsEmpty && Edge is null && LoopId is null;

    /// <summary>
    /// Node ids compare in order, so the same ids selected in a different order are not equal.
    /// </summary>
    public bool Equals(WorkflowSelection? other) =>
        other is not null
        && NodeIds.SequenceEqual(other.NodeIds, StringComparer.Ordinal)
        && Equals(Edge, other.Edge)
        && string.Equals(LoopId, other.LoopId, StringComparison.Ordinal);

    /// <summary>
    /// Must hash the same parts with the same ordinal comparer as Equals, or equal selections could
    /// land in different buckets.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var id in NodeIds)
        {
            hash.Add(id, StringComparer.Ordinal);
        }
        hash.Add(Edge);
        hash.Add(LoopId, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}
