using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Where a step goes next: a named word (trigger, stage, branch label) or another step.
/// Words and steps sit on one row; the row's last word is the reserved "Go to node"
/// option, where choosing turns into the node control beside it. Selecting a word or a
/// node writes its value directly.
/// </summary>
public sealed partial class WorkflowInspectorTargetFieldViewModel : WorkflowInspectorFieldViewModel
{
    /// <summary>Label of the node-target option.</summary>
    public const string GoToNodeLabel = "Go to node";

    /// <summary>
    /// Stripped from node labels so the node control lists bare step names; a label without this
    /// exact prefix is kept whole.
    /// </summary>
    private const string GoToPrefix = "Go to ";
    private const string GoToValue = "node";
    private bool _goToNode;
    private WorkflowInspectorOptionViewModel? _node;
    /// <summary>
    /// Raised while this view model pushes SelectedNode itself, so the control echoing that value
    /// back is not taken as a user choice.
    /// </summary>
    private bool _updating;

    [ObservableProperty] private bool isGoToNode;
    [ObservableProperty] private IReadOnlyList<WorkflowInspectorOptionViewModel> words = Array.Empty<WorkflowInspectorOptionViewModel>();
    [ObservableProperty] private IReadOnlyList<WorkflowInspectorOptionViewModel> nodes = Array.Empty<WorkflowInspectorOptionViewModel>();

    internal WorkflowInspectorTargetFieldViewModel(
        WorkflowInspectorFieldHost host,
        WorkflowFormField field,
        bool canEdit)
        : base(host, field, canEdit)
    {
        // Runs after the base constructor so Words, Nodes and the selection reflect the field from
        // the start.
        ApplyField();
    }

    /// <summary>The template keyed on this kind.</summary>
    public override string TemplateKey => "Target";

    /// <summary>Placeholder the node control carries.</summary>
    public string NodePlaceholder => Nodes.Count == 0 ? "No other node" : "Choose a node";

    /// <summary>Id the node control carries.</summary>
    public string TargetAutomationId => AutomationId + "-target";

    /// <summary>
    /// The node control's current choice. Setting it chooses that node.
    /// </summary>
    public WorkflowInspectorOptionViewModel? SelectedNode
    {
        get => _node;
        set
        {
            // Null is ignored because a control clears its selection when its items list is
            // replaced; re-picking the current node does nothing.
            if (_updating || value is null || ReferenceEquals(value, _node))
            {
                return;
            }

            ChooseNode(value);
        }
    }

    /// <summary>
    /// Chooses a destination word; the row's last word is the node-target option, which
    /// only opens the node control.
    /// </summary>
    public void Choose(WorkflowInspectorOptionViewModel option)
    {
        ArgumentNullException.ThrowIfNull(option);
        if (!IsEnabled)
        {
            return;
        }

        // The appended "Go to node" word is always last, so a reference match on Words[^1]
        // identifies it without comparing values.
        if (Words.Count > 0 && ReferenceEquals(option, Words[^1]))
        {
            // Only opens the node control; nothing is written until a node is picked.
            _goToNode = true;
            ApplyField();
            return;
        }

        _goToNode = false;
        // Skipping an unchanged value avoids a redundant write and revision.
        if (!string.Equals(option.Value, Field.Text, StringComparison.Ordinal))
        {
            Write(WorkflowFieldValue.Of(option.Value));
        }

        ApplyField();
    }

    /// <summary>Chooses a step to go to.</summary>
    public void ChooseNode(WorkflowInspectorOptionViewModel option)
    {
        ArgumentNullException.ThrowIfNull(option);
        if (IsEnabled && !string.Equals(option.Value, Field.Text, StringComparison.Ordinal))
        {
            Write(WorkflowFieldValue.Of(option.Value));
        }

        // After a write, ApplyField may not have moved _node to this option, for example when the
        // write is refused or the row is disabled; the control is then set back to what the
        // inspector holds.
        if (!ReferenceEquals(_node, option))
        {
            Reassert();
        }
    }

    protected override void OnFormFieldChanged(WorkflowFormField previous)
    {
        // A new value from outside cancels a pending "Go to node" choice; a refresh with the same
        // text keeps it open.
        if (!string.Equals(previous.Text, Field.Text, StringComparison.Ordinal))
        {
            _goToNode = false;
        }

        ApplyField();
    }

    private void ApplyField()
    {
        _updating = true;
        try
        {
            // Words are the leading options up to the first node option; empty values are dropped
            // on both sides.
            var wordOptions = Field.Options.TakeWhile(option => !option.IsNode).Where(option => option.Value.Length > 0).ToList();
            var nodeOptions = Field.Options.Skip(wordOptions.Count)
                .Where(option => option.Value.Length > 0)
                .Select(option => option with { Label = option.Label.StartsWith(GoToPrefix, StringComparison.Ordinal) ? option.Label[GoToPrefix.Length..] : option.Label })
                .ToList();
            // The node option carries IsNode false, so a plain Choose cannot route it to
            // ChooseNode.
            var words = wordOptions.Append(new WorkflowFormOption(GoToValue, GoToNodeLabel, false)).ToList();
            // Lists are rebuilt only when their options differ, so unchanged refreshes keep the
            // same option objects and the controls' selection.
            if (!Words.Select(w => w.Option).SequenceEqual(words))
            {
                Words = [.. words.Select(option => new WorkflowInspectorOptionViewModel(option, AutomationId + "-" + option.Value, Choose))];
            }

            if (!Nodes.Select(n => n.Option).SequenceEqual(nodeOptions))
            {
                Nodes = [.. nodeOptions.Select(option => new WorkflowInspectorOptionViewModel(option, TargetAutomationId + "-" + option.Value, ChooseNode))];
            }

            var value = Field.Text;
            var chooseNode = value is not null && wordOptions.Any(w => w.Value == value);
            // A set value that matches no word is taken as a node id, so the node control shows
            // even without an explicit "Go to node" pick.
            IsGoToNode = _goToNode || value is not null && !chooseNode;
            // With nothing set, the default is marked as implied rather than selected.
            var implied = value is null && !_goToNode ? Field.Default : null;
            foreach (var option in Words)
            {
                var isGoToNode = ReferenceEquals(option, Words[^1]);
                option.IsSelected = isGoToNode ? IsGoToNode : !IsGoToNode && string.Equals(option.Value, value, StringComparison.Ordinal);
                option.IsImplied = !isGoToNode && implied is not null && string.Equals(option.Value, implied, StringComparison.Ordinal);
            }

            // Stays null when the value names no listed node, leaving the control on its
            // placeholder.
            var node = IsGoToNode && !chooseNode
                ? Nodes.FirstOrDefault(option => string.Equals(option.Value, value, StringComparison.Ordinal))
                : null;
            if (!ReferenceEquals(node, _node))
            {
                _node = node;
                OnPropertyChanged(nameof(SelectedNode));
            }

            OnPropertyChanged(nameof(NodePlaceholder));
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Reasserts the node control's selection after it has been set away from what the
    /// inspector holds.
    /// </summary>
    private void Reassert()
    {
        _updating = true;
        try
        {
            // Toggling through null raises two changes, which makes the control drop the stray
            // pick and show _node again even when _node is unchanged.
            var node = _node;
            _node = null;
            OnPropertyChanged(nameof(SelectedNode));
            _node = node;
            OnPropertyChanged(nameof(SelectedNode));
        }
        finally
        {
            _updating = false;
        }
    }
}
