using System.Collections.Generic;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One reference with up to three cells and nothing to edit.
/// </summary>
public sealed class WorkflowInspectorReferenceRowViewModel : WorkflowInspectorRowViewModel
{
    readonly WorkflowInspectorReferencesFieldViewModel _table;

    /// <summary>Creates the row view over one reference.</summary>
    /// <param name="table">The owning field.</param>
    /// <param name="row">The reference.</param>
    /// <param name="index">Its position.</param>
    internal WorkflowInspectorReferenceRowViewModel(
        WorkflowInspectorReferencesFieldViewModel table,
        Zensavex.Application.Dto.Automation.WorkflowFormRow row,
        int index)
        : base(table.AutomationId, row, index) => _table = table;

    /// <summary>The first cell.</summary>
    public string First => Cell(0);

    /// <summary>The second cell.</summary>
    public string Second => Cell(1);

    /// <summary>The third cell. Empty when the row has none.</summary>
    public string Third => Cell(2);

    /// <summary>Whether the third column is shown.</summary>
    public bool HasThird => _table.HasThirdColumn;

    /// <summary>How much of the row the second column takes.</summary>
    public int SecondSpan => _table.SecondSpan;

    /// <summary>Whether the table has no third column.</summary>
    public bool IsInput => !_table.HasThirdColumn;

    /// <summary>The drafts the row holds — none, because nothing in it can be edited.</summary>
    internal override IEnumerable<WorkflowInspectorDraftViewModel> Drafts => [];

    /// <summary>Names the part a draft belongs to.</summary>
    protected override string PartOf(WorkflowInspectorDraftViewModel draft) => string.Empty;

    /// <summary>Says the row has changed.</summary>
    protected override void OnRowChanged()
    {
        // Every property reads either the row or the table, so all of them are raised on any row
        // change.
        OnPropertyChanged(nameof(First));
        OnPropertyChanged(nameof(Second));
        OnPropertyChanged(nameof(Third));
        // The table's column flags can change with a refresh, so the row raises them too for its
        // own bindings.
        OnPropertyChanged(nameof(HasThird));
        OnPropertyChanged(nameof(SecondSpan));
        OnPropertyChanged(nameof(IsInput));
    }

    /// <summary>The cell at an index, empty beyond the row's end.</summary>
    /// <param name="index">The cell.</param>
    string Cell(int index) => index < Row.Cells.Length ? Row.Cells[index] : string.Empty;
}
