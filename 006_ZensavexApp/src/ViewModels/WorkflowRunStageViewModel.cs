/*
 * Holds one stage of a run page as a mutable row that is built once and then refreshed in place by
 * Update with newer stage snapshots. Update takes the name and look from the workflow node when
 * one is attached, or falls back to the stage's own name with grey styling. It then copies status,
 * visits, waiting and agent from the stage state and rebuilds the entry rows only when the entry
 * list has changed. Toggle records the human's choice in UserExpanded, while SetExpanded changes
 * only IsExpanded. The agent and url callbacks are handed down to every entry row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>One stage's row on a run page — a node-linked panel, or the "other steps" bucket.</summary>
public sealed partial class WorkflowRunStageViewModel : ObservableObject
{
    readonly Action<WorkflowRunAgentRef> _openAgent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPlainIcon))]
    Lucide.Avalonia.LucideIconKind icon;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHarnessMark), nameof(HasPlainIcon))]
    string? harnessKind;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusIcon), nameof(StatusTone), nameof(IsActive))]
    WorkflowNodeRunStatus status;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWaiting))]
    string? waitingText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAgent), nameof(AgentLabel))]
    [NotifyCanExecuteChangedFor(nameof(OpenAgentCommand))]
    WorkflowRunAgentRef? agent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpandIcon))]
    bool isExpanded;

    [ObservableProperty]
    bool isCurrent;

    /// <summary>
    /// Last entry list applied to Entries, compared in Update to avoid rebuilding rows; it starts
    /// empty so the first non-empty stage builds its rows.
    /// </summary>
    IReadOnlyList<RunPageEntry> _entries = Array.Empty<RunPageEntry>();

    [ObservableProperty]
    string name = string.Empty;

    [ObservableProperty]
    string typeLine = string.Empty;

    [ObservableProperty]
    string accentKey = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVisits))]
    string visitsText = string.Empty;

    [ObservableProperty]
    NavTone waitingTone = NavTone.Blue;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSteps))]
    string stepsText = string.Empty;

    /// <summary>
    /// Cleared and refilled as a whole, never patched, when the stage's entries differ from the
    /// last ones applied.
    /// </summary>
    public ObservableCollection<WorkflowRunEntryViewModel> Entries { get; } = new();

    internal WorkflowRunStageViewModel(
        RunPageStage stage,
        Action<WorkflowRunAgentRef> openAgent,
        Action<string> openUrl)
    {
        NodeId = stage.NodeId;
        IsOther = stage.IsOther;
        _openAgent = openAgent;
        OpenUrl = openUrl;
        // Update fills every displayed property; NodeId and IsOther are set only here and later
        // updates do not change them.
        Update(stage);
    }

    public string NodeId { get; }

    public bool IsOther { get; }

    internal Action<string> OpenUrl { get; }

    /// <summary>Whether the human has expanded or collapsed this stage.</summary>
    public bool UserExpanded { get; private set; }

    /// <summary>
    /// Not an observable property, so Update raises its change notification by hand after
    /// rebuilding.
    /// </summary>
    public bool HasEntries => Entries.Count > 0;

    public bool HasSteps => StepsText.Length > 0;

    public bool HasVisits => VisitsText.Length > 0;

    public bool HasWaiting => !string.IsNullOrEmpty(WaitingText);

    public bool HasAgent => Agent is not null;

    public string AgentLabel => WorkflowRunPresentation.OpenAgentLabel(Agent?.HarnessKind);

    public bool HasHarnessMark => HarnessKind is not null;

    public bool HasPlainIcon => HarnessKind is null;

    /// <summary>
    /// Waiting counts as active alongside Active; every other status does not.
    /// </summary>
    public bool IsActive => Status is WorkflowNodeRunStatus.Active or WorkflowNodeRunStatus.Waiting;

    public string StatusText => WorkflowRunPresentation.StatusText(Status);

    public Lucide.Avalonia.LucideIconKind StatusIcon => WorkflowRunPresentation.StatusIcon(Status);

    public NavTone StatusTone => WorkflowRunPresentation.StatusTone(Status);

    public Lucide.Avalonia.LucideIconKind ExpandIcon =>
        IsExpanded ? Lucide.Avalonia.LucideIconKind.ChevronDown : Lucide.Avalonia.LucideIconKind.ChevronRight;

    [RelayCommand]
    void Toggle()
    {
        IsExpanded = !IsExpanded;
        // Stores the state after the toggle, so collapsing by hand sets UserExpanded back to
        // false.
        UserExpanded = IsExpanded;
    }

    /// <summary>
    /// Disabled while there is no agent; the agent field raises CanExecuteChanged whenever it
    /// changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasAgent))]
    void OpenAgent()
    {
        if (Agent is { } agent)
            _openAgent?.Invoke(agent);
    }

    internal void SetExpanded(bool expanded)
    {
        // Leaves UserExpanded untouched, so it only ever reflects the human's own toggles.
        IsExpanded = expanded;
    }

    internal void Update(RunPageStage stage)
    {
        var node = stage.Node;
        if (node is not null)
        {
            var look = WorkflowNodePresentation.For(node);
            Name = look.Name;
            TypeLine = look.TypeLine;
            AccentKey = look.AccentKey;
            Icon = look.Icon;
            HarnessKind = look.HarnessKind;
        }
        else
        {
            Name = stage.Name;
            // Of the stages without a node, only the other bucket gets a caption.
            TypeLine = stage.IsOther ? "NOT IN THE WORKFLOW" : string.Empty;
            AccentKey = "ToneGreyBrush";
            Icon = stage.IsOther
                ? Lucide.Avalonia.LucideIconKind.Info
                : Lucide.Avalonia.LucideIconKind.CircleDashed;
            HarnessKind = null;
        }

        var state = stage.State;
        // A stage without state reads as Pending.
        Status = state?.Status ?? WorkflowNodeRunStatus.Pending;
        // A single visit shows nothing; for example 3 visits gives "×3".
        VisitsText = state is not null && state.Visits > 1 ? $"×{state.Visits}" : string.Empty;
        WaitingText = WorkflowRunPresentation.WaitingText(state?.Waiting);
        WaitingTone = WorkflowRunPresentation.WaitingTone(state?.Waiting);
        Agent = state?.Agent;
        var count = stage.StepCount;
        // For example, 0 gives an empty string so HasSteps is false, 1 gives "1 step" and 5 gives
        // "5 steps".
        StepsText = count == 0 ? string.Empty : count == 1 ? "1 step" : $"{count} steps";

        // Compares the entries element by element with RunPageEntry's default equality. When they
        // match, the existing rows are kept, including the harness fallback they were built with,
        // even if the agent changed.
        if (!_entries.SequenceEqual(stage.Entries))
        {
            _entries = stage.Entries;
            Entries.Clear();
            foreach (var entry in stage.Entries)
                Entries.Add(new WorkflowRunEntryViewModel(entry, Agent?.HarnessKind ?? HarnessKind, _openAgent, OpenUrl));
            // HasEntries is computed from the collection, so bound views only learn of the new
            // count through this notification.
            OnPropertyChanged(nameof(HasEntries));
        }
    }
}
