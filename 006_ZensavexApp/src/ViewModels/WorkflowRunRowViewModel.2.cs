using Zensavex.Application.Dto.Automation.Runs;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One run's row: its own view model, kept across polls — the same run
/// updated in place every few seconds rather than re-created — so the
/// board's lists are reconciled against the current set instead of
/// repopulated, and a run that did not move does not re-announce itself.
/// </summary>
public sealed class WorkflowRunRowViewModel : ObservableObject
{
    internal WorkflowRunRowViewModel(WorkflowRunSummary summary, DateTimeOffset now)
    {
        // Update sets Summary before anything reads RunId, so the null-forgiving initial value is
        // never seen from outside the constructor.
        Update(summary, now);
    }

    /// <summary>The run's id — the row keys on it.</summary>
    public string RunId => Summary.RunId;

    /// <summary>The run's summary as last read — the whole reading behind the display.</summary>
    public WorkflowRunSummary Summary { get; private set; } = null!;

    public string Title
    {
        get;
        set => SetProperty(ref field, value);
    } = string.Empty;

    public string WorkflowName
    {
        get;
        set => SetProperty(ref field, value);
    } = string.Empty;

    /// <summary>The current stage, or the waiting reading — what the detail line shows.</summary>
    public string Stage
    {
        get;
        set => SetProperty(ref field, value);
    } = string.Empty;

    public WorkflowRunPhase Phase
    {
        get;
        set
        {
            // PhaseText and PhaseTone are computed from Phase, so they are raised only when Phase
            // actually changes; an unchanged phase on a poll stays silent.
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(PhaseText));
                OnPropertyChanged(nameof(PhaseTone));
            }
        }
    }

    public string PhaseText => WorkflowRunPresentation.PhaseText(Phase);

    public NavTone PhaseTone => WorkflowRunPresentation.PhaseTone(Phase);

    /// <summary>What the run is waiting on in words — null when it is not waiting.</summary>
    public string? WaitingText
    {
        get;
        set
        {
            // HasWaiting follows WaitingText, so it is raised only when the text really changes.
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(HasWaiting));
            }
        }
    }

    public bool HasWaiting => !string.IsNullOrEmpty(WaitingText);

    public NavTone WaitingTone
    {
        get;
        set => SetProperty(ref field, value);
    } = NavTone.Blue;

    /// <summary>"Design review · implement" — workflow, then where it is.</summary>
    public string Subtitle => string.IsNullOrEmpty(Stage) ? WorkflowName : WorkflowName + " · " + Stage;

    public string Updated
    {
        get;
        set => SetProperty(ref field, value);
    } = string.Empty;

    /// <summary>
    /// Keyed on RunId, so the id stays stable for as long as the run keeps the same id across
    /// polls.
    /// </summary>
    public string AutomationId => "WorkflowRun-" + RunId;

    /// <summary>Re-read from a fresh poll — the same row, updated rather than rebuilt.</summary>
    internal void Update(WorkflowRunSummary summary, DateTimeOffset now)
    {
        Summary = summary;
        Title = summary.Title;
        WorkflowName = summary.WorkflowName;
        // The waiting label wins over the current node id, and an empty string stands in when both
        // are null, so Subtitle never shows a dangling separator.
        Stage = summary.Waiting?.Label ?? summary.CurrentNodeId ?? string.Empty;
        Phase = summary.Phase;
        // NeedsInput already says "Waiting for you" through its phase text, so the waiting line is
        // cleared there as well as on finished runs to avoid saying it twice.
        WaitingText = WorkflowRunPresentation.IsFinished(summary.Phase) || summary.Phase == WorkflowRunPhase.NeedsInput
            ? null
            : WorkflowRunPresentation.WaitingText(summary.Waiting);
        // The tone is set even when the waiting text is cleared; with no waiting text HasWaiting
        // is false, so the tone has nothing to colour.
        WaitingTone = WorkflowRunPresentation.WaitingTone(summary.Waiting);
        Updated = WorkflowRunPresentation.Ago(summary.UpdatedAt, now);
        // Subtitle is derived from WorkflowName and Stage but neither setter raises it, so it is
        // announced once here after both have been set.
        OnPropertyChanged(nameof(Subtitle));
    }
}
