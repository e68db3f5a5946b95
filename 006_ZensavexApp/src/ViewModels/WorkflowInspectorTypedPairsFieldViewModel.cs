using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A <see cref="WorkflowFormFieldKind.TypedPairs"/> field: typed arguments or returns.
/// </summary>
public sealed class WorkflowInspectorTypedPairsFieldViewModel : WorkflowInspectorTableFieldViewModel
{
    public const string DefaultType = "string";

    /// <summary>
    /// The optional marker: a trailing <c>?</c> on the argument name.
    /// </summary>
    private const char OptionalMark = '?';

    internal WorkflowInspectorTypedPairsFieldViewModel(
        WorkflowInspectorFieldHost host,
        WorkflowFormField field,
        bool canEdit)
        : base(host, field, canEdit)
    {
        NewRow = new WorkflowInspectorNewRowViewModel(
            AutomationId + "-new",
            "New field",
            DefaultType,
            (name, type) => AppendEntry(name, WorkflowFieldValue.Of(type.Length == 0 ? DefaultType : type)),
            host.DraftChanged);
        ApplyRows();
    }

    /// <summary>The field's own vocabulary for its Type column, handed to every editable row.</summary>
    public IReadOnlyList<WorkflowFormOption> TypeOptions => Field.Options;

    protected override WorkflowInspectorRowViewModel CreateRow(WorkflowFormRow row, int index) =>
        new WorkflowInspectorTypedPairRowViewModel(this, row, index);

    protected override void OnRowsApplied() => OnPropertyChanged(nameof(TypeOptions));

    internal void RenameRow(WorkflowInspectorTypedPairRowViewModel row, string typed)
    {
        // The optionality belongs to the name. A name typed without its '?' keeps it: an existing optional
        // argument is not un-optionalled by retyping the same name.
        var optional = row.Row.IsOptional || typed.EndsWith(OptionalMark);
        // Example: typed "count ?" with an optional row gives name "count" and key "count?". A
        // blank name gives an empty key regardless of the marker.
        var name = typed.TrimEnd(OptionalMark).Trim();
        var key = name.Length == 0 ? string.Empty : name + (optional ? OptionalMark.ToString() : string.Empty);

        // Renaming to the same key is skipped so an unchanged commit causes no edit.
        if (!string.Equals(key, row.Row.Key, StringComparison.Ordinal))
        {
            Rename(row.Row.Key, key);
        }
    }

    internal void SetOptional(WorkflowInspectorTypedPairRowViewModel row, bool optional)
    {
        // Every trailing '?' is stripped, so toggling on always yields exactly one marker.
        var baseName = row.Row.Key.TrimEnd(OptionalMark);
        var key = optional ? baseName + OptionalMark : baseName;

        if (!string.Equals(key, row.Row.Key, StringComparison.Ordinal))
        {
            Rename(row.Row.Key, key);
        }
    }

    internal void SetType(WorkflowInspectorTypedPairRowViewModel row, string type)
    {
        // A blank type is ignored rather than written, so a type is never cleared by an empty
        // draft.
        if (type.Trim().Length > 0)
        {
            SetAt(row.Row.Path, WorkflowFieldValue.Of(type.Trim()));
        }
    }

    internal void RemoveRow(WorkflowInspectorRowViewModel row) => SetAt(row.Row.Path, null);
}
