using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A <see cref="WorkflowFormFieldKind.OptionLists"/> field: a name and the list of option strings it offers.
/// </summary>
public sealed class WorkflowInspectorOptionListsFieldViewModel : WorkflowInspectorTableFieldViewModel
{
    internal WorkflowInspectorOptionListsFieldViewModel(
        WorkflowInspectorFieldHost host,
        WorkflowFormField field,
        bool canEdit)
        : base(host, field, canEdit)
    {
        NewRow = new WorkflowInspectorNewRowViewModel(
            AutomationId + "-new",
            "New choice",
            "First option",
            (name, option) => AppendEntry(name, new WorkflowFieldValue.List(option.Length == 0
                ? ImmutableArray<WorkflowFieldValue>.Empty
                : [WorkflowFieldValue.Of(option)])),
            host.DraftChanged);
        ApplyRows();
    }

    protected override WorkflowInspectorRowViewModel CreateRow(WorkflowFormRow row, int index) =>
        new WorkflowInspectorOptionListRowViewModel(this, row, index);

    internal void RenameRow(WorkflowInspectorOptionListRowViewModel row, string name) => Rename(row.Row.Key, name);

    /// <summary>
    /// Example: options ["a", "b"] replace the whole list at the row's path, never a single
    /// element.
    /// </summary>
    internal WorkflowEditResult? SetOptions(WorkflowInspectorOptionListRowViewModel row, ImmutableArray<string> options)
    {
        // A list is one key and its whole option set, so the whole set is written at once.
        return SetAt(row.Row.Path, new WorkflowFieldValue.List([.. options.Select(WorkflowFieldValue.Of)]));
    }

    /// <summary>
    /// Writing null at the row's path removes the named list.
    /// </summary>
    internal void RemoveRow(WorkflowInspectorRowViewModel row) => SetAt(row.Row.Path, null);
}
