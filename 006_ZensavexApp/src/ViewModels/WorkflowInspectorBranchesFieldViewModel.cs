using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The branches table a node shows: every connected edge, plus empty slots
/// that have no edge behind them.
/// </summary>
public sealed class WorkflowInspectorBranchesFieldViewModel : WorkflowInspectorTableFieldViewModel
{
    internal WorkflowInspectorBranchesFieldViewModel(
        WorkflowInspectorFieldHost host,
        WorkflowFormField field,
        bool canEdit) : base(host, field, canEdit)
    {
        ApplyRows();
    }

    /// <summary>What the table shows when the node has no edges at all.</summary>
    public string EmptyText => Field.Placeholder ?? string.Empty;

    /// <summary>
    /// Connected rows are keyed by their edge, and empty slots by their row key with a "slot:"
    /// prefix, so a slot can never share a key with an edge.
    /// </summary>
    protected override object KeyOf(WorkflowFormRow row) => row.Edge is { } edge ? edge : (object)("slot:" + row.Key);

    /// <summary>A node's branch list does not keep rows by their place.</summary>
    protected override bool KeepsRowsByPlace => false;

    protected override WorkflowInspectorRowViewModel CreateRow(WorkflowFormRow row, int index) =>
        new WorkflowInspectorBranchRowViewModel(this, row, index);

    protected override void OnRowsApplied() => OnPropertyChanged(nameof(EmptyText));

    internal WorkflowTransitionForm? TransitionOf(WorkflowEdgeRef edge) => Host.Transition(edge);

    /// <summary>
    /// Returns null and sends nothing once the table is detached or disabled.
    /// </summary>
    internal WorkflowEditResult? SetTransition(WorkflowEdgeRef edge, string key, string value) =>
        IsDetached || !IsEnabled ? null : Host.SetTransition(edge, key, value);

    internal void Open(WorkflowEdgeRef edge)
    {
        // A detached table no longer changes the designer's selection.
        if (!IsDetached)
            Host.SelectTransition(edge);
    }
}
