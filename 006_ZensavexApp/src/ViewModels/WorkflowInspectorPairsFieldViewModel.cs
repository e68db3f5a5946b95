/*
 * Backs a table of rows that each pair a key with one text value. The new-row editor appends a key
 * and its text to the field's map, while existing rows rename through Rename and write through
 * SetAt. Both of those return null without writing while the field is detached or disabled.
 */
using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A <see cref="WorkflowFormFieldKind.Pairs"/> field: rows of two free-text cells.
/// </summary>
public sealed class WorkflowInspectorPairsFieldViewModel : WorkflowInspectorTableFieldViewModel
{
    internal WorkflowInspectorPairsFieldViewModel(
        WorkflowInspectorFieldHost host,
        WorkflowFormField field,
        bool canEdit)
        : base(host, field, canEdit)
    {
        // AppendEntry keeps the current map entries and adds this one, or starts a fresh map when
        // the value is not a map.
        NewRow = new WorkflowInspectorNewRowViewModel(
            AutomationId + "-new",
            "New name",
            "Value",
            (name, value) => AppendEntry(name, WorkflowFieldValue.Of(value)),
            host.DraftChanged);
        // Runs after NewRow is assigned, so ApplyRows can pass it the field's enabled state.
        ApplyRows();
    }

    protected override WorkflowInspectorRowViewModel CreateRow(WorkflowFormRow row, int index) =>
        new WorkflowInspectorPairRowViewModel(this, row, index);

    internal void RenameRow(WorkflowInspectorPairRowViewModel row, string name) => Rename(row.Row.Key, name);

    internal void SetRowValue(WorkflowInspectorPairRowViewModel row, string value) =>
        SetAt(row.Row.Path, WorkflowFieldValue.Of(value));

    /// <summary>
    /// Writing null at the row's path removes that entry.
    /// </summary>
    internal void RemoveRow(WorkflowInspectorRowViewModel row) => SetAt(row.Row.Path, null);
}
