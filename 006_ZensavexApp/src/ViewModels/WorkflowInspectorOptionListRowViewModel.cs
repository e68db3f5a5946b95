using System;
using Avalonia;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One named choice list in a table of them.
/// </summary>
public sealed partial class WorkflowInspectorOptionListRowViewModel : WorkflowInspectorRowViewModel
{
    readonly WorkflowInspectorOptionListsFieldViewModel _table;

    /// <summary>Creates the row over one choices row.</summary>
    /// <param name="table">The owning field.</param>
    /// <param name="row">The row.</param>
    /// <param name="index">Its position.</param>
    internal WorkflowInspectorOptionListRowViewModel(
        WorkflowInspectorOptionListsFieldViewModel table,
        WorkflowFormRow row,
        int index)
        : base(table.AutomationId, row, index)
    {
        _table = table;
        // The name draft edits the row's key; committing it renames the row through the owning
        // field.
        Name = new WorkflowInspectorDraftViewModel(
            string.Empty,
            "Choice",
            row.Key,
            name => _table.RenameRow(this, name),
            table.HostDraftChanged);
        // The first chips are built for the index-based id; OnRowChanged swaps them once the row's
        // own part id differs.
        Options = new WorkflowInspectorChipListViewModel(
            table.AutomationId + "-" + index.ToString(CultureInfo.InvariantCulture) + "-options",
            "Add option",
            values => _table.SetOptions(this, values),
            table.HostDraftChanged);
    }

    /// <summary>The name draft.</summary>
    public WorkflowInspectorDraftViewModel Name { get; }

    /// <summary>The options chips. Replaced whenever their automation id changes.</summary>
    public WorkflowInspectorChipListViewModel Options { get; private set; }

    /// <summary>Whether the row can be edited in full.</summary>
    public bool AreOptionsEditable => Row.IsEditable;

    /// <summary>The second cell, or empty when there is none.</summary>
    public string Summary => Row.Cells.Length > 1 ? Row.Cells[1] : string.Empty;

    /// <summary>The automation id of the remove button.</summary>
    public string RemoveAutomationId => PartId("remove");

    /// <summary>The accessible name of the remove button.</summary>
    public string RemoveName => "Remove " + Row.Key;

    /// <summary>The drafts the row holds.</summary>
    internal override IEnumerable<WorkflowInspectorDraftViewModel> Drafts => [Name, Options.Entry];

    /// <summary>Names the part a draft belongs to.</summary>
    protected override string PartOf(WorkflowInspectorDraftViewModel draft) =>
        ReferenceEquals(draft, Name) ? "name" : "options-add";

    /// <summary>Stops the chip entry too.</summary>
    internal override void Detach()
    {
        base.Detach();
        // The chip list holds its own entry draft, so it has to be stopped as well as the name
        // draft.
        Options.Detach();
    }

    /// <summary>Rebinds the drafts and the chips to the new row.</summary>
    protected override void OnRowChanged()
    {
        Name.Show(Row.Key);
        Name.IsEnabled = IsEnabled;

        // The chips belong to the automation id they were built for. When it changes they are
        // replaced, and the replacement is announced so bindings pick up the new list.
        if (!string.Equals(Options.AutomationId, PartId("options"), StringComparison.Ordinal))
        {
            // The old chips are stopped before being dropped so their entry no longer writes to
            // this row.
            Options.Detach();
            Options = new WorkflowInspectorChipListViewModel(
                PartId("options"),
                "Add option",
                values => _table.SetOptions(this, values),
                _table.HostDraftChanged);
            // Options has a private setter and no generated notification, so the swap must be
            // announced by hand.
            OnPropertyChanged(nameof(Options));
        }

        // Suggestions are always empty here; only the texts already stored in the row are shown as
        // chips.
        Options.Update(
            WorkflowInspectorChipsFieldViewModel.TextsOf(Row.Value),
            ImmutableArray<WorkflowFormOption>.Empty,
            IsEnabled && Row.IsEditable);
        OnPropertyChanged(nameof(AreOptionsEditable));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(RemoveAutomationId));
        OnPropertyChanged(nameof(RemoveName));
    }

    /// <summary>
    /// Removal goes through the table, which owns the written value and the row order.
    /// </summary>
    [RelayCommand]
    private void Remove() => _table.RemoveRow(this);
}
