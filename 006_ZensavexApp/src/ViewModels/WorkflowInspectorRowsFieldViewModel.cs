using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A transition table — <c>from · pattern</c> — with a node choice to add transitions.
/// </summary>
public sealed partial class WorkflowInspectorRowsFieldViewModel : WorkflowInspectorTableFieldViewModel
{
    internal const string FromKey = "from";
    internal const string PatternKey = "pattern";
    bool _updating;

    /// <summary>The nodes a transition can point from.</summary>
    [ObservableProperty]
    IReadOnlyList<WorkflowInspectorOptionViewModel> nodes = [];

    /// <summary>Creates the field.</summary>
    /// <param name="host">The inspector.</param>
    /// <param name="field">The field.</param>
    /// <param name="canEdit">Whether the rows can be edited.</param>
    internal WorkflowInspectorRowsFieldViewModel(
        WorkflowInspectorFieldHost host,
        WorkflowFormField field,
        bool canEdit)
        : base(host, field, canEdit) => ApplyRows();

    /// <summary>The automation id of the add button.</summary>
    public string AddAutomationId => AutomationId + "-add";

    /// <summary>The node to add a transition from.</summary>
    /// <remarks>A combo that adds the moment a choice is made, and then says nothing.</remarks>
    public WorkflowInspectorOptionViewModel? AddFrom
    {
        // The getter always returns null so the combo never keeps a selection and stays ready for
        // the next pick.
        get => null;
        set
        {
            // A null value is the combo clearing itself, and _updating marks the echo raised
            // below; neither must add a row.
            if (_updating || value is null)
            {
                return;
            }

            Add(value.Value);

            // The box selects the chosen item and announces it; the announcement is swallowed.
            _updating = true;
            // Announcing the property makes the combo read null again; the flag keeps that
            // re-entry from adding a second transition.
            OnPropertyChanged(nameof(AddFrom));
            _updating = false;
        }
    }

    /// <summary>Finds a row's key.</summary>
    protected override object? KeyOf(WorkflowFormRow row) => row.Key;

    /// <summary>Creates a row.</summary>
    protected override WorkflowInspectorRowViewModel CreateRow(WorkflowFormRow row, int index) =>
        new WorkflowInspectorRecordRowViewModel(this, row, index);

    /// <summary>Rebuilds the nodes list without disturbing the control that owns it.</summary>
    protected override void OnRowsApplied()
    {
        // Nodes is replaced only when the options actually differ, so an unchanged list leaves the
        // combo's items in place.
        if (Nodes.Select(n => n.Option).SequenceEqual(Field.Options))
        {
            return;
        }

        var appended = new List<WorkflowInspectorOptionViewModel>();
        appended.AddRange(Field.Options.Select(o =>
            new WorkflowInspectorOptionViewModel(o, AddAutomationId + "-" + o.Value, ChooseAdd)));
        Nodes = [.. appended];
    }

    /// <summary>Adds an empty transition from a node.</summary>
    /// <param name="nodeId">The node.</param>
    public void Add(string nodeId)
    {
        ArgumentNullException.ThrowIfNull(nodeId);
        // An empty node id would write a transition that comes from nothing, so it is ignored like
        // a disabled field.
        if (!IsEnabled || nodeId.Length == 0)
        {
            return;
        }

        // A new transition is a map holding only its from key; the pattern is left out until one
        // is typed.
        Write(new WorkflowFieldValue.List(Items.Add(WorkflowFieldValue.MapOf(
            [(FromKey, WorkflowFieldValue.Of(nodeId))]))));
    }

    /// <summary>Points a transition at a node.</summary>
    /// <param name="row">The transition.</param>
    /// <param name="nodeId">The node.</param>
    internal void SetFrom(WorkflowInspectorRecordRowViewModel row, string nodeId) =>
        SetAt(Below(row.Row, FromKey), WorkflowFieldValue.Of(nodeId));

    /// <summary>Sets a transition's pattern.</summary>
    /// <remarks>An empty pattern is stored as no pattern at all.</remarks>
    /// <param name="row">The transition.</param>
    /// <param name="pattern">The pattern.</param>
    internal void SetPattern(WorkflowInspectorRecordRowViewModel row, string pattern) =>
        SetAt(Below(row.Row, PatternKey), pattern.Length == 0 ? null : WorkflowFieldValue.Of(pattern));

    /// <summary>Removes a transition.</summary>
    /// <param name="row">The transition.</param>
    internal void RemoveRow(WorkflowInspectorRowViewModel row)
    {
        var items = Items;
        // An index past the end can come from a row view that outlived a shrinking list, so it is
        // ignored.
        if (row.Index < 0 || row.Index >= items.Length || !IsEnabled)
        {
            return;
        }

        var next = items.RemoveAt(row.Index);
        // Removing the last transition writes null rather than an empty list, so no empty value is
        // stored.
        Write(next.IsEmpty ? null : new WorkflowFieldValue.List(next));
    }

    /// <summary>
    /// Any value that is not a list reads as no transitions, so Add then starts a fresh list.
    /// </summary>
    ImmutableArray<WorkflowFieldValue> Items =>
        Field.Value is WorkflowFieldValue.List list ? list.Items : [];

    void ChooseAdd(WorkflowInspectorOptionViewModel option) => Add(option.Value);
}
