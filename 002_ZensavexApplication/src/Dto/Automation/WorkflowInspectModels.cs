/*
 * Defines the immutable inspector models the frontend shows for a single node, a multi-node
 * selection, an edge and a loop. Each record turns a default ImmutableArray argument into Empty,
 * so that its members and callers can enumerate the arrays without first checking IsDefault. Each
 * record also overrides value equality to compare arrays with WorkflowFormEquality.Same instead of
 * the struct's built-in equality, which compares the underlying array references. Strings are
 * compared ordinally.
 */
using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation;

/// <summary>One node in the inspector, as the frontend shows it.</summary>
public sealed record WorkflowNodeForm(
    string NodeId,
    string TypeLabel,
    string TypeName,
    string Name,
    bool IsKnownType,
    string Harness,
    ImmutableArray<WorkflowFormPage> Pages,
    ImmutableArray<WorkflowFormProblem> Problems,
    ImmutableArray<string> OtherKeys)
{
    /// <summary>
    /// The initializer reads the positional parameter of the same name, not the property. A default
    /// array would throw when enumerated by Page or Find, so it is replaced with Empty before
    /// anything reads it.
    /// </summary>
    public ImmutableArray<WorkflowFormPage> Pages { get; init; } =
        Pages.IsDefault ? ImmutableArray<WorkflowFormPage>.Empty : Pages;

    public ImmutableArray<WorkflowFormProblem> Problems { get; init; } =
        Problems.IsDefault ? ImmutableArray<WorkflowFormProblem>.Empty : Problems;

    public ImmutableArray<string> OtherKeys { get; init; } =
        OtherKeys.IsDefault ? ImmutableArray<string>.Empty : OtherKeys;

    /// <summary>
    /// Scans the pages in order and returns the first one whose Tab matches, or the default value
    /// when none does.
    /// </summary>
    public WorkflowFormPage? Page(WorkflowFormTab tab)
        => Pages.FirstOrDefault(p => p.Tab == tab);

    /// <summary>
    /// Asks each page in order for the id and stops at the first non-null hit, because LINQ
    /// evaluates lazily. If two pages hold the same id, the earlier page wins.
    /// </summary>
    public WorkflowFormField? Find(string id)
        => Pages.Select(p => p.Find(id)).FirstOrDefault(f => f is not null);

    /// <summary>
    /// This replaces the synthesized record equality, so == and != use it too. Two forms built from
    /// separate but element-equal arrays count as equal here.
    /// </summary>
    public bool Equals(WorkflowNodeForm? other)
        => other is not null
           && string.Equals(NodeId, other.NodeId, StringComparison.Ordinal)
           && string.Equals(TypeLabel, other.TypeLabel, StringComparison.Ordinal)
           && string.Equals(TypeName, other.TypeName, StringComparison.Ordinal)
           && string.Equals(Name, other.Name, StringComparison.Ordinal)
           && IsKnownType == other.IsKnownType
           && string.Equals(Harness, other.Harness, StringComparison.Ordinal)
           && WorkflowFormEquality.Same(Pages, other.Pages)
           && WorkflowFormEquality.Same(Problems, other.Problems)
           && WorkflowFormEquality.Same(OtherKeys, other.OtherKeys);

    /// <summary>
    /// Only NodeId, TypeName, Name and Pages are hashed. Forms that differ only in the other
    /// members share a hash but are still told apart by Equals.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(NodeId, TypeName, Name, WorkflowFormEquality.Hash(Pages));
}

/// <summary>The inspector for a selection of several nodes.</summary>
public sealed record WorkflowNodesForm(
    ImmutableArray<string> NodeIds,
    ImmutableArray<WorkflowFormNodeRef> Nodes,
    bool CanGroup,
    string GroupRefusal)
{
    /// <summary>
    /// This initializer runs for NodeIds and Nodes alike. It makes a selection built with default
    /// arrays equal to one built with empty arrays.
    /// </summary>
    public ImmutableArray<string> NodeIds { get; init; } =
        NodeIds.IsDefault ? ImmutableArray<string>.Empty : NodeIds;

    public ImmutableArray<WorkflowFormNodeRef> Nodes { get; init; } =
        Nodes.IsDefault ? ImmutableArray<WorkflowFormNodeRef>.Empty : Nodes;

    /// <summary>
    /// Compares the ids and the node references as separate arrays, so order and contents matter
    /// for both.
    /// </summary>
    public bool Equals(WorkflowNodesForm? other)
        => other is not null
           && WorkflowFormEquality.Same(NodeIds, other.NodeIds)
           && WorkflowFormEquality.Same(Nodes, other.Nodes)
           && CanGroup == other.CanGroup
           && string.Equals(GroupRefusal, other.GroupRefusal, StringComparison.Ordinal);

    /// <summary>
    /// Nodes is not hashed, so selections with the same ids but different node references collide.
    /// Equals still separates them.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(WorkflowFormEquality.Hash(NodeIds), CanGroup, GroupRefusal);
}

/// <summary>One edge's inspector.</summary>
public sealed record WorkflowTransitionForm(
    WorkflowEdgeRef Edge,
    string ExitKey,
    string FromId,
    string FromName,
    string ToId,
    string ToName,
    WorkflowTransitionKind Kind,
    bool CanChangeKind,
    string Label,
    ImmutableArray<WorkflowFormField> Fields,
    ImmutableArray<WorkflowFormProblem> Problems)
{
    public ImmutableArray<WorkflowFormField> Fields { get; init; } =
        Fields.IsDefault ? ImmutableArray<WorkflowFormField>.Empty : Fields;

    public ImmutableArray<WorkflowFormProblem> Problems { get; init; } =
        Problems.IsDefault ? ImmutableArray<WorkflowFormProblem>.Empty : Problems;

    /// <summary>
    /// Edge is compared with object.Equals, so two null edges count as equal. A null edge against a
    /// non-null edge is unequal and does not throw.
    /// </summary>
    public bool Equals(WorkflowTransitionForm? other)
        => other is not null
           && object.Equals(Edge, other.Edge)
           && string.Equals(ExitKey, other.ExitKey, StringComparison.Ordinal)
           && string.Equals(FromId, other.FromId, StringComparison.Ordinal)
           && string.Equals(FromName, other.FromName, StringComparison.Ordinal)
           && string.Equals(ToId, other.ToId, StringComparison.Ordinal)
           && string.Equals(ToName, other.ToName, StringComparison.Ordinal)
           && Kind == other.Kind
           && CanChangeKind == other.CanChangeKind
           && string.Equals(Label, other.Label, StringComparison.Ordinal)
           && WorkflowFormEquality.Same(Fields, other.Fields)
           && WorkflowFormEquality.Same(Problems, other.Problems);

    /// <summary>
    /// Only Edge, Kind, Label and Fields feed the hash. The endpoint ids and names are left out,
    /// but they still take part in Equals.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Edge, Kind, Label, WorkflowFormEquality.Hash(Fields));
}

/// <summary>A loop's inspector.</summary>
public sealed record WorkflowLoopForm(
    string LoopId,
    string Name,
    string MaxIterations,
    string OnLimit,
    ImmutableArray<WorkflowFormOption> OnLimitOptions,
    ImmutableArray<WorkflowFormNodeRef> Members,
    ImmutableArray<WorkflowFormProblem> Problems)
{
    public ImmutableArray<WorkflowFormOption> OnLimitOptions { get; init; } =
        OnLimitOptions.IsDefault ? ImmutableArray<WorkflowFormOption>.Empty : OnLimitOptions;

    public ImmutableArray<WorkflowFormNodeRef> Members { get; init; } =
        Members.IsDefault ? ImmutableArray<WorkflowFormNodeRef>.Empty : Members;

    public ImmutableArray<WorkflowFormProblem> Problems { get; init; } =
        Problems.IsDefault ? ImmutableArray<WorkflowFormProblem>.Empty : Problems;

    /// <summary>
    /// MaxIterations and OnLimit are compared as raw text. For example, "10" and "010" make two
    /// loop forms unequal even though they may name the same number.
    /// </summary>
    public bool Equals(WorkflowLoopForm? other)
        => other is not null
           && string.Equals(LoopId, other.LoopId, StringComparison.Ordinal)
           && string.Equals(Name, other.Name, StringComparison.Ordinal)
           && string.Equals(MaxIterations, other.MaxIterations, StringComparison.Ordinal)
           && string.Equals(OnLimit, other.OnLimit, StringComparison.Ordinal)
           && WorkflowFormEquality.Same(OnLimitOptions, other.OnLimitOptions)
           && WorkflowFormEquality.Same(Members, other.Members)
           && WorkflowFormEquality.Same(Problems, other.Problems);

    /// <summary>
    /// OnLimitOptions and Problems are not hashed. Loop forms that differ only in them share a hash
    /// code.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(LoopId, Name, MaxIterations, OnLimit, WorkflowFormEquality.Hash(Members));
}
