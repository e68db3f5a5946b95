/*
 * Wraps one run-page entry, either a logged step or a cycle marker, as a read-only row for
 * binding. The constructor picks the display text by entry kind. When the entry carries a step, it
 * also derives the step's icons, tone, origin tag, result and url. Marker rows keep the default
 * check icon, dashed status icon, muted tone and empty tag. The two commands pass the step's agent
 * or url to callbacks supplied by the owning stage row.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>One row of a stage's timeline — a logged step, or a cycle boundary marker.</summary>
public sealed partial class WorkflowRunEntryViewModel : ObservableObject
{
    readonly Action<WorkflowRunAgentRef> _openAgent;
    readonly Action<string> _openUrl;

    public RunPageEntry Entry { get; }

    /// <summary>
    /// Stays empty for marker rows, because it is only set when the entry carries a step.
    /// </summary>
    public string OriginTag { get; } = string.Empty;

    public bool IsStep => Entry.Kind == RunPageEntryKind.Step;

    public bool IsCycleStart => Entry.Kind == RunPageEntryKind.CycleStart;

    public bool IsCycleLabel => Entry.Kind == RunPageEntryKind.CycleLabel;

    public bool IsCycleOutcome => Entry.Kind == RunPageEntryKind.CycleOutcome;

    /// <summary>
    /// Any kind other than Step counts as a marker, including kinds beyond the three listed above.
    /// </summary>
    public bool IsMarker => !IsStep;

    public string Text { get; }

    public Lucide.Avalonia.LucideIconKind KindIcon { get; } = Lucide.Avalonia.LucideIconKind.Check;

    public bool IsAgentStep { get; }

    public string? Result { get; }

    public bool HasResult => Result is not null;

    public string? Url { get; }

    public bool HasUrl => Url is not null;

    /// <summary>
    /// Read through the entry on each access, so rows without a step have no agent.
    /// </summary>
    public Zensavex.Application.Dto.Automation.Runs.WorkflowRunAgentRef? Agent => Entry.Step?.Agent;

    public bool HasAgent => Agent is not null;

    public string AgentLabel => WorkflowRunPresentation.OpenAgentLabel(Agent?.HarnessKind);

    public Lucide.Avalonia.LucideIconKind StatusIcon { get; } = Lucide.Avalonia.LucideIconKind.CircleDashed;

    public NavTone StatusTone { get; } = NavTone.Muted;

    internal WorkflowRunEntryViewModel(
        RunPageEntry entry,
        string? stageHarness,
        Action<WorkflowRunAgentRef> openAgent,
        Action<string> openUrl)
    {
        Entry = entry;
        _openAgent = openAgent;
        _openUrl = openUrl;
        var step = entry.Step;
        // Marker kinds are formatted from the entry's cycle and text; every other kind, Step
        // included, shows the step title, or an empty string when there is no step.
        Text = entry.Kind switch
        {
            RunPageEntryKind.CycleStart => WorkflowRunPresentation.CycleStartText(entry.Cycle, entry.Text),
            RunPageEntryKind.CycleLabel => WorkflowRunPresentation.CycleLabelText(entry.Cycle),
            RunPageEntryKind.CycleOutcome => WorkflowRunPresentation.CycleOutcomeText(entry.Cycle, entry.Text),
            _ => step?.Title ?? string.Empty,
        };
        if (step is not null)
        {
            // The step's own agent harness wins; the stage harness passed in by the parent is used
            // only when the step has no agent.
            OriginTag = WorkflowRunPresentation.OriginTag(step.Origin, step.Agent?.HarnessKind ?? stageHarness);
            KindIcon = WorkflowRunPresentation.KindIcon(step.Kind);
            StatusIcon = WorkflowRunPresentation.StatusIcon(step.Status);
            StatusTone = WorkflowRunPresentation.StatusTone(step.Status);
            // Whitespace-only results become null so HasResult is false; for example "  done \n"
            // is shown as "done".
            Result = string.IsNullOrWhiteSpace(step.Result) ? null : step.Result.Trim();
            // Blank urls become null so HasUrl is false; unlike Result, a non-blank url is kept
            // untrimmed.
            Url = string.IsNullOrWhiteSpace(step.Url) ? null : step.Url;
            IsAgentStep = step.Origin == WorkflowRunStepOrigin.Agent;
        }
    }

    [RelayCommand]
    void OpenAgent()
    {
        // Does nothing for markers or steps without an agent.
        if (Agent is { } agent)
            _openAgent?.Invoke(agent);
    }

    [RelayCommand]
    void OpenLink()
    {
        if (Url is { } url)
            _openUrl?.Invoke(url);
    }
}
