using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// One field on a workflow form: metadata and the value, with no widget. The host supplies the
/// widget for its <see cref="Control"/>.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Value"/> is a <see cref="WorkflowFieldValue"/>.
/// </para>
/// <para>
/// <see cref="Path"/> is the field's address as a sequence of steps, so that one
/// <see cref="WorkflowFormControl.Rows"/> item can carry a grid of <see cref="Columns"/>.
/// </para>
/// <para>
/// A <see langword="default"/> array passed for <see cref="Path"/>, <see cref="Options"/>,
/// <see cref="Problems"/>, <see cref="Columns"/> or <see cref="Rows"/> is stored as an empty one.
/// </para>
/// </remarks>
public sealed record WorkflowFormField(
    string Id,
    ImmutableArray<WorkflowFieldStep> Path,
    string Label,
    WorkflowFormControl Control,
    WorkflowFormWrite Write,
    WorkflowFieldValue Value,
    string Default,
    ImmutableArray<WorkflowFormOption> Options,
    string OptionsSource,
    string Unit,
    string Placeholder,
    string Help,
    bool IsRequired,
    ImmutableArray<WorkflowFormProblem> Problems,
    ImmutableArray<string> Columns,
    ImmutableArray<WorkflowFormRow> Rows)
{
    /// <summary>
    /// A default array would throw on Any or enumeration, so it is replaced here; a field built
    /// with a default Path then equals one built with an empty Path.
    /// </summary>
    public ImmutableArray<WorkflowFieldStep> Path { get; init; } = Path.IsDefault ? ImmutableArray<WorkflowFieldStep>.Empty : Path;

    /// <summary>
    /// The same default-to-empty rule applies to every array member, so Equals and HasErrors never
    /// need to check IsDefault.
    /// </summary>
    public ImmutableArray<WorkflowFormOption> Options { get; init; } = Options.IsDefault ? ImmutableArray<WorkflowFormOption>.Empty : Options;

    public ImmutableArray<WorkflowFormProblem> Problems { get; init; } = Problems.IsDefault ? ImmutableArray<WorkflowFormProblem>.Empty : Problems;

    public ImmutableArray<string> Columns { get; init; } = Columns.IsDefault ? ImmutableArray<string>.Empty : Columns;

    /// <summary>
    /// HasErrors recurses through these rows, so an empty Rows ends the recursion rather than
    /// throwing.
    /// </summary>
    public ImmutableArray<WorkflowFormRow> Rows { get; init; } = Rows.IsDefault ? ImmutableArray<WorkflowFormRow>.Empty : Rows;

    /// <summary>
    /// <see langword="true"/> when this field, or any row beneath it, is flagged as an error.
    /// </summary>
    public bool HasErrors
        => Problems.Any(static p => p.IsError) || Rows.Any(static r => r.HasErrors);

    /// <summary>The scalar value as text, or <see langword="null"/> when <see cref="Value"/> is not text.</summary>
    public string? Text => Value is WorkflowFieldValue.Text text ? text.Value : null;

    /// <remarks>
    /// Compares the arrays element by element rather than as <see cref="ImmutableArray{T}"/> values,
    /// whose equality is only reference identity.
    /// </remarks>
    public bool Equals(WorkflowFormField? other)
        => other is not null
           && string.Equals(Id, other.Id, StringComparison.Ordinal)
           && WorkflowFormEquality.Same(Path, other.Path)
           && string.Equals(Label, other.Label, StringComparison.Ordinal)
           && Control == other.Control
           && Write == other.Write
           && object.Equals(Value, other.Value)
           && string.Equals(Default, other.Default, StringComparison.Ordinal)
           && WorkflowFormEquality.Same(Options, other.Options)
           && string.Equals(OptionsSource, other.OptionsSource, StringComparison.Ordinal)
           && string.Equals(Unit, other.Unit, StringComparison.Ordinal)
           && string.Equals(Placeholder, other.Placeholder, StringComparison.Ordinal)
           && string.Equals(Help, other.Help, StringComparison.Ordinal)
           && IsRequired == other.IsRequired
           && WorkflowFormEquality.Same(Problems, other.Problems)
           && WorkflowFormEquality.Same(Columns, other.Columns)
           && WorkflowFormEquality.Same(Rows, other.Rows);

    /// <summary>
    /// Hashes only a subset of what Equals compares, so two equal fields always share a hash; any
    /// member hashed here must also stay in Equals. Rows are hashed by content, because an array's
    /// own hash follows reference identity.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Control, Value, WorkflowFormEquality.Hash(Rows));
}

/// <summary>One section of a page: an optional heading and its fields, in definition order.</summary>
public sealed record WorkflowFormSection(string Title, ImmutableArray<WorkflowFormField> Fields)
{
    /// <summary>
    /// Normalised so AllFields and Find can enumerate every section without a default check.
    /// </summary>
    public ImmutableArray<WorkflowFormField> Fields { get; init; } = Fields.IsDefault ? ImmutableArray<WorkflowFormField>.Empty : Fields;

    /// <remarks>
    /// Per the array note on <see cref="WorkflowFormField.Equals(WorkflowFormField)"/>: compared element by
    /// element, not as an <see cref="ImmutableArray{T}"/>.
    /// </remarks>
    public bool Equals(WorkflowFormSection? other)
        => other is not null
           && string.Equals(Title, other.Title, StringComparison.Ordinal)
           && WorkflowFormEquality.Same(Fields, other.Fields);

    /// <summary>
    /// Hashes the fields by content to match the element-by-element Equals; a reference-based hash
    /// would split equal sections across buckets.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Title, WorkflowFormEquality.Hash(Fields));
}

/// <summary>
/// One tab's page of fields, in section order. <see cref="HasErrors"/> is whether any problem on the
/// page is an error, supplied once here so a tab header is a lookup rather than a scan over every
/// field's problems.
/// </summary>
public sealed record WorkflowFormPage(
    WorkflowFormTab Tab,
    ImmutableArray<WorkflowFormSection> Sections,
    string EmptyNote,
    bool HasErrors)
{
    /// <summary>
    /// A default Sections would make AllFields throw; storing an empty array lets Find return null
    /// on an empty page instead.
    /// </summary>
    public ImmutableArray<WorkflowFormSection> Sections { get; init; } = Sections.IsDefault ? ImmutableArray<WorkflowFormSection>.Empty : Sections;

    /// <remarks>
    /// Per the array note on <see cref="WorkflowFormField.Equals(WorkflowFormField)"/>: compared element by
    /// element, so a default <see cref="Sections"/> equals an empty one.
    /// </remarks>
    public bool Equals(WorkflowFormPage? other)
        => other is not null
           && Tab == other.Tab
           && WorkflowFormEquality.Same(Sections, other.Sections)
           && string.Equals(EmptyNote, other.EmptyNote, StringComparison.Ordinal)
           && HasErrors == other.HasErrors;

    /// <summary>
    /// HasErrors is hashed and compared even though it is supplied, not derived, so two pages with
    /// the same sections but a different flag are unequal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Tab, WorkflowFormEquality.Hash(Sections), EmptyNote, HasErrors);

    /// <summary>Every field on the page, in section order.</summary>
    public IEnumerable<WorkflowFormField> AllFields() => Sections.SelectMany(static s => s.Fields);

    /// <summary>The field with the given <see cref="WorkflowFormField.Id"/>, or <see langword="null"/>.</summary>
    public WorkflowFormField? Find(string id) => AllFields().FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.Ordinal));
}

/// <summary>
/// A drag source: one script the user can drop onto a lifecycle phase, identified by its id, name
/// and label.
/// </summary>
public sealed record WorkflowFormNodeRef(string Id, string Name, string Label);
