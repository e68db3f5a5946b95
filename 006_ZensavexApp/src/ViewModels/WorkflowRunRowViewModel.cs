using Zensavex.Application.Dto.Automation.Runs;
using CommunityToolkit.Mvvm.ComponentModel;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>One run row in the Sidebar list content. Identity (<see cref="RunId"/>) is stable for the page's
/// lifetime; the remaining properties update in place.</summary>
public sealed partial class WorkflowRunRowViewModel : ObservableObject
{
  internal WorkflowRunRowViewModel(WorkflowRunSummary summary, DateTimeOffset now, bool finished)
  {
    // Update fills every field, so a new row starts in the same state as a refreshed one.
    Update(summary, now, finished);
  }

  /// <summary>The run's id: the row's identity, stable for the instance's lifetime.</summary>
  public string RunId => Summary.RunId;

  /// <summary>The latest snapshot this row was refreshed from.</summary>
  public WorkflowRunSummary Summary { get; private set; } = null!;

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(AccessibleName))]
  private string title = string.Empty;

  /// <summary>The workflow's name.</summary>
  [ObservableProperty]
  private string workflowName = string.Empty;

  /// <summary>The row's live location text: the waiting label, else the stage's name, else the current node's id.</summary>
  [ObservableProperty]
  private string stage = string.Empty;

  /// <summary>The failed run's failure text; null on every other run.</summary>
  [ObservableProperty]
  private string? failureText;

  /// <summary>
  /// Tone is derived from Phase, so a phase change also raises Tone.
  /// </summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(Tone))]
  private WorkflowRunPhase phase;

  /// <summary>The status badge's text.</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(AccessibleName))]
  private string badgeText = string.Empty;

  [ObservableProperty]
  private LucideIconKind statusIcon;

  /// <summary>
  /// Empty or null parts are skipped, so there is never a leading, trailing or doubled separator.
  /// </summary>
  public string Subtitle => string.Join(" · ",
      new[] { WorkflowName, Stage, FailureText }.Where(p => !string.IsNullOrEmpty(p)));

  /// <summary>Running rows: the elapsed text. Finished rows: the finish date.</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(AccessibleName))]
  private string updated = string.Empty;

  /// <summary>The spoken row: title, badge, elapsed/finished text.</summary>
  public string AccessibleName => $"{Title}, {BadgeText}, {Updated}";

  public NavTone Tone => WorkflowRunPresentation.PhaseTone(Phase);

  /// <summary>Whether the row opens a new section of the list.</summary>
  [ObservableProperty]
  private bool showsDivider;

  /// <summary>The run's automation id: `WorkflowRun-{runId}`.</summary>
  public string AutomationId => "WorkflowRun-" + RunId;

  /// <summary>Applies a fresh snapshot: raises the property-change notifications only for the values that
  /// actually changed.</summary>
  internal void Update(WorkflowRunSummary summary, DateTimeOffset now, bool finished)
  {
    // Summary is set first, so RunId and AutomationId read the new snapshot before any change
    // notification fires.
    Summary = summary;
    Title = summary.Title;
    WorkflowName = summary.WorkflowName;
    // The waiting label wins over the stage name, which wins over the node id; with none of them
    // the row shows an empty stage.
    Stage = summary.Waiting?.Label ?? summary.CurrentNodeId ?? string.Empty;
    // Only a failed run gets failure text; any other phase clears it to null, so a retried run
    // drops the old failure.
    FailureText = summary.Phase == WorkflowRunPhase.Failed
        ? WorkflowRunPresentation.FailureText(null) : null;
    Phase = summary.Phase;
    BadgeText = WorkflowRunPresentation.BadgeText(summary.Phase, summary.Waiting);
    StatusIcon = WorkflowRunPresentation.PhaseIcon(summary.Phase, summary.Waiting);
    // The caller decides finished: running rows show elapsed time since UpdatedAt, finished rows
    // show when they finished.
    Updated = finished
        ? WorkflowRunPresentation.FinishedAt(summary.UpdatedAt, now)
        : WorkflowRunPresentation.Since(summary.UpdatedAt, now);
    // Subtitle is computed from WorkflowName, Stage and FailureText and carries no notification
    // attribute, so it is raised by hand once all three are set.
    OnPropertyChanged(nameof(Subtitle));
  }
}
