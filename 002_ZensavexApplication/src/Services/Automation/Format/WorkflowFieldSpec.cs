namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// One declared field of a workflow node: its key, how its value is shaped
/// and checked, and its default.
///
/// <para>
/// A field's <c>Kind</c> is the closed set of shapes it can hold, and
/// <c>IsRequired</c> says whether an empty or absent value is legal.
/// Choice fields take <see cref="Values"/>; <see cref="WorkflowFieldKind.String"/>
/// and <see cref="WorkflowFieldKind.Integer"/> fields take
/// <see cref="Minimum"/>/<see cref="Maximum"/>; a
/// <see cref="WorkflowFieldKind.Records"/> field takes a <see cref="Record"/>
/// or a <see cref="ListForm"/>.
/// </para>
///
/// <para>
/// The <c>IsStructural</c> and <c>IsProse</c> markers record what a field
/// is in workflow terms, independent of its storage shape: an outcome
/// field and the node's own prose.
/// </para>
/// </summary>
public sealed record WorkflowFieldSpec(string Key, WorkflowFieldKind Kind)
{
    /// <summary>
    /// The allowed values of a choice field (<see cref="WorkflowFieldKind.Enum"/>,
    /// <see cref="WorkflowFieldKind.SingleChoice"/> or
    /// <see cref="WorkflowFieldKind.MultiChoice"/>); unused otherwise.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<string> Values { get; init; } = [];

    /// <summary>
    /// Whether encountering a value outside <see cref="Values"/> while
    /// reading the node is an error.
    /// </summary>
    public bool UnknownValueIsError { get; init; }

    /// <summary>
    /// The inclusive lower bound of an <see cref="WorkflowFieldKind.Integer"/>
    /// or a <see cref="WorkflowFieldKind.String"/> field (a string's is its
    /// length in characters); unused otherwise and also when unset.
    /// </summary>
    public int? Minimum { get; init; }

    /// <summary>
    /// The inclusive upper bound of an <see cref="WorkflowFieldKind.Integer"/>
    /// or a <see cref="WorkflowFieldKind.String"/> field (a string's is its
    /// length in characters); unused otherwise and also when unset.
    /// </summary>
    public int? Maximum { get; init; }

    /// <summary>
    /// The default for a scalar field.
    /// <c>null</c> means the field has no declared default.
    /// </summary>
    public string? Default { get; init; }

    /// <summary>
    /// Whether this is the node's own <i>prose</i> field — its unstructured
    /// text. Default <c>false</c>.
    /// </summary>
    public bool IsProse { get; init; }

    /// <summary>
    /// Whether this is an <i>outcome</i> field — one a workflow can depend
    /// on and check. Independent of <see cref="IsProse"/>. Default <c>false</c>.
    /// </summary>
    public bool IsStructural { get; init; }

    /// <summary>
    /// The single-occurrence record of a <see cref="WorkflowFieldKind.Records"/>
    /// field — its named field members; <c>null</c> on every other kind.
    /// </summary>
    public WorkflowRecordSpec? Record { get; init; }

    /// <summary>
    /// The list form of a records field; <c>null</c> on every
    /// other kind and on a single-occurrence records field.
    /// </summary>
    public WorkflowRecordSpec? ListForm { get; init; }

    /// <summary>
    /// The consequence of the field failing its requirement: its code,
    /// message and hint; <c>null</c> when none is declared.
    /// </summary>
    public WorkflowRequirement? Requirement { get; init; }

    /// <summary>
    /// Whether an empty or absent value is illegal — a separate axis,
    /// orthogonal to the field's <see cref="Kind"/>.
    /// </summary>
    public bool IsRequired { get; init; }

    /// <summary>
    /// Values this single-valued field is mutually exclusive with; empty
    /// when there are none.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<string> ExclusiveWith { get; init; } = [];

    /// <summary>
    /// A scalar field's initial value, decoupled from its <see cref="Default"/>.
    /// <c>null</c> means the field has no declared initial value.
    /// </summary>
    public string? Initial { get; init; }

    /// <summary>
    /// Whether the field holds free-running text: a
    /// <see cref="WorkflowFieldKind.Template"/> field, or a
    /// <see cref="WorkflowFieldKind.Literal"/> field marked as prose.
    /// </summary>
    public bool IsFreeText => Kind == WorkflowFieldKind.Template ||
                              (Kind == WorkflowFieldKind.Text && IsProse);

    /// <summary>Whether the field's kind holds a single scalar value.</summary>
    public bool IsScalar => IsText || Kind is WorkflowFieldKind.Literal or WorkflowFieldKind.Integer
        or WorkflowFieldKind.Count or WorkflowFieldKind.Boolean or WorkflowFieldKind.Duration or WorkflowFieldKind.NodeReference;

    /// <summary>
    /// Whether the field reads a textual value: unlike <see cref="IsScalar"/> this
    /// excludes <see cref="WorkflowFieldKind.Integer"/>, <see cref="WorkflowFieldKind.Count"/>
    /// and <see cref="WorkflowFieldKind.Literal"/>.
    /// </summary>
    public bool IsText => Kind is WorkflowFieldKind.Text or WorkflowFieldKind.Expression or WorkflowFieldKind.Template
        or WorkflowFieldKind.DynamicScalar or WorkflowFieldKind.Enum or WorkflowFieldKind.SingleChoice
        or WorkflowFieldKind.MultiChoice or WorkflowFieldKind.String;
}
