/*
 * Adapts a workflow form field that holds a list of values to a chip list editor. The field's text
 * items, options and enabled state are pushed into the chip list, and the chip list's edits come
 * back through WriteList as a new field value.
 */
using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>Chips/tags field: free-typed values plus catalog suggestions.</summary>
public sealed class WorkflowInspectorChipsFieldViewModel : WorkflowInspectorFieldViewModel
{
    internal WorkflowInspectorChipsFieldViewModel(WorkflowInspectorFieldHost host, WorkflowFormField field, bool canEdit)
        : base(host, field, canEdit)
    {
        List = new WorkflowInspectorChipListViewModel(
            AutomationId,
            field.Placeholder ?? "Add a value",
            WriteList,
            host.DraftChanged);
        // This runs after List is assigned, because ApplyField fills List from the field.
        ApplyField();
    }

    public WorkflowInspectorChipListViewModel List { get; }

    public override bool HasPendingDraft => !IsDetached && List.HasPendingDraft;

    public override void CommitDraft() => List.CommitDraft();

    public override void CancelDraft() => List.CancelDraft();

    internal override void Detach()
    {
        base.Detach();
        List.Detach();
    }

    protected override void OnFormFieldChanged(WorkflowFormField previous) => ApplyField();

    private void ApplyField() => List.Update(TextsOf(Field.Value), Field.Options, IsEnabled);

    /// <summary>
    /// An empty chip set writes null rather than an empty list; otherwise each string becomes one
    /// list item.
    /// </summary>
    private WorkflowEditResult WriteList(ImmutableArray<string> values) =>
        Write(values.IsEmpty ? null : new WorkflowFieldValue.List([.. values.Select(WorkflowFieldValue.Of)]));

    /// <summary>
    /// A non-list value gives no chips, and non-text items in a list are dropped, so a list of two
    /// texts and one other item shows two chips.
    /// </summary>
    internal static ImmutableArray<string> TextsOf(WorkflowFieldValue? value) =>
        value is not WorkflowFieldValue.List list
            ? ImmutableArray<string>.Empty
            : [.. list.Items.OfType<WorkflowFieldValue.Text>().Select(static t => t.Value)];
}
