using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Avalonia;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One transition in a transition table — the node it comes from and a pattern.
/// </summary>
public sealed partial class WorkflowInspectorRecordRowViewModel : WorkflowInspectorRowViewModel
{
    readonly WorkflowInspectorRowsFieldViewModel _table;
    WorkflowInspectorOptionViewModel? _from;
    string? _shownFrom;
    bool _updating;

    /// <summary>The nodes it may point from.</summary>
    [ObservableProperty]
    IReadOnlyList<WorkflowInspectorOptionViewModel> fromOptions = [];

    /// <summary>Creates a row view over one transition.</summary>
    /// <param name="table">The owning field.</param>
    /// <param name="row">The transition.</param>
    /// <param name="index">Its position.</param>
    internal WorkflowInspectorRecordRowViewModel(
        WorkflowInspectorRowsFieldViewModel table,
        WorkflowFormRow row,
        int index)
        : base(table.AutomationId, row, index)
    {
        _table = table;
        // Remembers the node the pattern draft was shown for, so a later change of node can be
        // detected.
        _shownFrom = TextAt(row, WorkflowInspectorRowsFieldViewModel.FromKey);
        Pattern = new WorkflowInspectorDraftViewModel(
            string.Empty,
            "Pattern",
            PatternOf(row),
            value => _table.SetPattern(this, value),
            table.HostDraftChanged)
        {
            Placeholder = "e.g. screenshots/*.png",
        };
    }

    /// <summary>The pattern to match.</summary>
    public WorkflowInspectorDraftViewModel Pattern { get; }

    /// <summary>The node the transition points from.</summary>
    public WorkflowInspectorOptionViewModel? SelectedFrom
    {
        get => _from;
        set
        {
            // Null, the same item, and echoes raised while the row updates the combo itself are
            // not user choices.
            if (_updating || value is null || ReferenceEquals(value, _from))
            {
                return;
            }

            if (IsEnabled && Row.IsEditable)
            {
                // A read-only row still reasserts below, so the combo snaps back to the stored
                // node.
                _table.SetFrom(this, value.Value);
            }

            // The box has not been told. Until it is, it shows a choice that was never made.
            Reassert();
        }
    }

    /// <summary>Whether the transition can be edited in full.</summary>
    public bool AreCellsEditable => Row.IsEditable;

    /// <summary>The transition, guard and all.</summary>
    public string Summary => string.Join(" · ", Row.Cells);

    /// <summary>The automation id of the from choice.</summary>
    public string FromAutomationId => PartId("from");

    /// <summary>The automation id of the remove button.</summary>
    public string RemoveAutomationId => PartId("remove");

    /// <summary>The accessible name of the remove button.</summary>
    public string RemoveName => "Remove " + string.Join(" ", Row.Cells);

    /// <summary>The drafts the row holds.</summary>
    internal override IEnumerable<WorkflowInspectorDraftViewModel> Drafts =>
        Row.IsEditable ? [Pattern] : [];

    /// <summary>Names the part a draft belongs to.</summary>
    protected override string PartOf(WorkflowInspectorDraftViewModel draft) => "pattern";

    /// <summary>Rebinds the draft and points the choice at the row it now describes.</summary>
    protected override void OnRowChanged()
    {
        var from = TextAt(Row, WorkflowInspectorRowsFieldViewModel.FromKey);

        // A pattern belongs to the transition it was typed on. When the transition comes from a
        // different node, the draft does not follow it.
        if (!string.Equals(from, _shownFrom, StringComparison.Ordinal))
        {
            // Clearing before Show drops any half-typed pattern so it is not carried onto another
            // node's transition.
            Pattern.Clear();
        }

        _shownFrom = from;
        Pattern.Show(PatternOf(Row));
        Pattern.IsEnabled = IsEnabled && Row.IsEditable;

        // A dropdown that omits the value it holds stood on nothing, so a node the options lack
        // is put in at the top.
        var options = _table.Field.Options;
        // A null from means no node is stored; then nothing is inserted and no option is selected.
        if (from is not null && options.All(o => o.Value != from))
        {
            // The inserted option uses the id as both value and label, since no other label is
            // known for it.
            options = options.Insert(0, new WorkflowFormOption(from, from, false));
        }

        // Replacing the items and selection would call the setter back; the flag keeps that from
        // writing to the table.
        _updating = true;
        try
        {
            if (!FromOptions.Select(o => o.Option).SequenceEqual(options))
            {
                var appended = new List<WorkflowInspectorOptionViewModel>();
                appended.AddRange(options.Select(o =>
                    new WorkflowInspectorOptionViewModel(o, PartId("from-" + o.Value), _ => { })));
                FromOptions = [.. appended];
            }

            var chosen = FromOptions.FirstOrDefault(o => string.Equals(o.Value, from, StringComparison.Ordinal));
            // Comparing by reference avoids announcing a selection the combo already holds.
            if (!ReferenceEquals(chosen, _from))
            {
                _from = chosen;
                OnPropertyChanged(nameof(SelectedFrom));
            }
        }
        finally
        {
            _updating = false;
        }

        OnPropertyChanged(nameof(AreCellsEditable));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(FromAutomationId));
        OnPropertyChanged(nameof(RemoveAutomationId));
        OnPropertyChanged(nameof(RemoveName));
    }

    /// <summary>Removes the transition.</summary>
    [RelayCommand]
    private void Remove() => _table.RemoveRow(this);

    /// <summary>Tells the choice which node it holds.</summary>
    void Reassert()
    {
        _updating = true;
        try
        {
            var held = _from;
            // Going through null makes the combo see a real change even when the held item is the
            // same instance.
            _from = null;
            OnPropertyChanged(nameof(SelectedFrom));
            _from = held;
            OnPropertyChanged(nameof(SelectedFrom));
        }
        finally
        {
            _updating = false;
        }
    }

    static string PatternOf(WorkflowFormRow row) =>
        TextAt(row, WorkflowInspectorRowsFieldViewModel.PatternKey) ?? string.Empty;

    /// <summary>
    /// A row whose value is not a map, or whose entry is not text, reads as having no value.
    /// </summary>
    static string? TextAt(WorkflowFormRow row, string key) =>
        (row.Value as WorkflowFieldValue.Map)?.Get(key) is WorkflowFieldValue.Text text ? text.Value : null;
}
