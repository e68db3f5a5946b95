using System.Collections.Immutable;
using System.Linq;

namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// One row of the form. *Key* is unique within the form tree: node and input names are, and the path
/// arms carry their edge ids, which unique docs guarantee unique. *Path* is the write location, used
/// only when saving. The frontend sees *Value* and never interprets *Key*.
/// <para>
/// *Cells* are the row's own columns—the directive for a node row, the action or target for an edge
/// row—so the grid reads as what the file says rather than what the form infers.
/// </para>
/// </summary>
public sealed record WorkflowFormRow(
    string Key,
    ImmutableArray<string> Cells,
    ImmutableArray<WorkflowFieldStep> Path,
    WorkflowFieldValue Value,
    bool IsOptional,
    bool IsEditable,
    WorkflowEdgeRef? Edge,
    string ItemKey,
    ImmutableArray<WorkflowFormProblem> Problems)
{
    /// <summary>A default array is taken as empty, so the row can be read without a guard.</summary>
    public ImmutableArray<string> Cells { get; init; } =
        Cells.IsDefault ? ImmutableArray<string>.Empty : Cells;

    /// <summary>
    /// Like Cells, a default Path is stored as empty, so equality and saving never meet a default
    /// array.
    /// </summary>
    public ImmutableArray<WorkflowFieldStep> Path { get; init; } =
        Path.IsDefault ? ImmutableArray<WorkflowFieldStep>.Empty : Path;

    /// <summary>
    /// A default Problems becomes empty, so HasErrors is false rather than throwing.
    /// </summary>
    public ImmutableArray<WorkflowFormProblem> Problems { get; init; } =
        Problems.IsDefault ? ImmutableArray<WorkflowFormProblem>.Empty : Problems;

    /// <summary>
    /// Whether some problem under this row is an error. This is what lets the tree mark a row red
    /// without walking anything, and leaves *IsError* as the one place the distinction is made.
    /// </summary>
    public bool HasErrors => Problems.Any(p => p.IsError);

    /// <summary>
    /// Written out because <c>Cells</c> and <c>Path</c> are <c>ImmutableArray</c>: their own
    /// equality is reference equality, so the synthesised member would call two rows of the same
    /// form unequal and redraw a field retyped mid-edit.
    /// </summary>
    public bool Equals(WorkflowFormRow? other) =>
        other is not null &&
        string.Equals(Key, other.Key, StringComparison.Ordinal) &&
        WorkflowFormEquality.Same(Cells, other.Cells) &&
        WorkflowFormEquality.Same(Path, other.Path) &&
        Equals(Value, other.Value) &&
        IsOptional == other.IsOptional &&
        IsEditable == other.IsEditable &&
        Equals(Edge, other.Edge) &&
        string.Equals(ItemKey, other.ItemKey, StringComparison.Ordinal) &&
        WorkflowFormEquality.Same(Problems, other.Problems);

    /// <summary>
    /// Only some members are hashed; rows equal under Equals still hash alike, since each hashed
    /// part is compared there and Hash treats default as empty like Same.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Key, WorkflowFormEquality.Hash(Cells), Value, Edge);
}
