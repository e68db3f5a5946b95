using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A table whose rows are references with two or three columns.
/// </summary>
public sealed class WorkflowInspectorReferencesFieldViewModel : WorkflowInspectorTableFieldViewModel
{
    /// <summary>Creates the field.</summary>
    /// <param name="host">The inspector.</param>
    /// <param name="field">The field.</param>
    /// <param name="canEdit">Whether the rows can be edited.</param>
    internal WorkflowInspectorReferencesFieldViewModel(
        WorkflowInspectorFieldHost host,
        WorkflowFormField field,
        bool canEdit)
        : base(host, field, canEdit) => ApplyRows();

    /// <summary>Whether the table has a third column.</summary>
    public bool HasThirdColumn => Field.Columns.Length > 2;

    /// <summary>How much of the row the second column takes, in parent cells.</summary>
    /// <remarks>2 when there is no third column; otherwise 1.</remarks>
    public int SecondSpan => HasThirdColumn ? 1 : 2;

    /// <summary>Rows are not kept by place.</summary>
    protected override bool KeepsRowsByPlace => false;

    /// <summary>Creates a row view.</summary>
    protected override WorkflowInspectorRowViewModel CreateRow(WorkflowFormRow row, int index) =>
        new WorkflowInspectorReferenceRowViewModel(this, row, index);

    /// <summary>Announces the column layout again.</summary>
    protected override void OnRowsApplied()
    {
        // Columns can change with any refresh, so the layout flags are announced even when they
        // did not change.
        OnPropertyChanged(nameof(HasThirdColumn));
        OnPropertyChanged(nameof(SecondSpan));
    }
}
