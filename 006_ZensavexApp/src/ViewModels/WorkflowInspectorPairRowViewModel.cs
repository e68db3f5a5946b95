/*
 * Edits one row of a name/value table through two draft editors, Name and Value, whose commits go
 * to the owning table: the name renames the row's key and the value is written as text at the
 * row's path. When the row changes, OnRowChanged re-shows both drafts from the new row and
 * refreshes their enabled state and the derived labels. The Remove command deletes the row by
 * writing null at its path.
 */
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public sealed partial class WorkflowInspectorPairRowViewModel : WorkflowInspectorRowViewModel
{
    private readonly WorkflowInspectorPairsFieldViewModel _table;

    internal WorkflowInspectorPairRowViewModel(WorkflowInspectorPairsFieldViewModel table, WorkflowFormRow row, int index)
        : base(table.AutomationId, row, index)
    {
        _table = table;

        Name = new WorkflowInspectorDraftViewModel(string.Empty, "Name", NameOf(row), v => _table.RenameRow(this, v), table.HostDraftChanged);
        Value = new WorkflowInspectorDraftViewModel(string.Empty, "Value", ValueOf(row), v => _table.SetRowValue(this, v), table.HostDraftChanged);
    }

    public WorkflowInspectorDraftViewModel Name { get; }
    public WorkflowInspectorDraftViewModel Value { get; }

    public bool IsValueEditable => Row.IsEditable;
    /// <summary>
    /// The second cell is the summary; a row with fewer than two cells shows an empty one.
    /// </summary>
    public string Summary => Row.Cells.Length > 1 ? Row.Cells[1] : string.Empty;

    public string RemoveAutomationId => PartId("remove");
    public string RemoveName => "Remove " + Row.Key;

    /// <summary>
    /// A value that is not editable offers no draft of its own, only the name.
    /// </summary>
    internal override IEnumerable<WorkflowInspectorDraftViewModel> Drafts =>
        IsValueEditable ? [Name, Value] : [Name];

    /// <summary>
    /// Every draft that is not Name is the value editor.
    /// </summary>
    protected override string PartOf(WorkflowInspectorDraftViewModel draft) => ReferenceEquals(draft, Name) ? "name" : "value";

    protected override void OnRowChanged()
    {
        Name.Show(NameOf(Row));
        Value.Show(ValueOf(Row));
        Name.IsEnabled = IsEnabled;
        // The value editor needs both the row enabled and the row itself editable.
        Value.IsEnabled = IsEnabled && Row.IsEditable;
        Value.AutomationId = PartId("value");
        OnPropertyChanged(nameof(IsValueEditable));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(RemoveAutomationId));
        OnPropertyChanged(nameof(RemoveName));
    }

    [RelayCommand]
    private void Remove() => _table.RemoveRow(this);

    private static string NameOf(WorkflowFormRow row) => row.Key;

    /// <summary>
    /// A value that is not text, such as a list or map, is shown as an empty string.
    /// </summary>
    private static string ValueOf(WorkflowFormRow row)
    {
        return row.Value is WorkflowFieldValue.Text text
            ? text.Value
            : string.Empty;
    }
}
