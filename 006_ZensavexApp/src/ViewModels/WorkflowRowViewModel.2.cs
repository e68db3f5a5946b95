using System.Globalization;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>One workflow in the library: the entry the listing returned, dressed for the row — its trigger as a service, its name and state, and its run
/// settings.</summary>
public sealed partial class WorkflowRowViewModel : ObservableObject
{
    private bool _applying;

    public WorkflowRowViewModel(WorkflowListEntry entry, WorkflowRunSettings runSettings)
    {
        Entry = entry;
        startPolicy = runSettings.Start;
        background = runSettings.Background;
        // The trigger event is only read for an ok entry; every other state shows no trigger,
        // whatever the listing reported.
        Trigger = entry.State == WorkflowListState.Ok ? WorkflowTriggerPresentation.ServiceFor(entry.TriggerEvent) : WorkflowTriggerPresentation.None;
    }

    /// <summary>What the backend reported, kept whole.</summary>
    public WorkflowListEntry Entry { get; }

    /// <summary>The file is gone from the library's folder.</summary>
    public bool IsMissing { get; init; }

    public string Id => Entry.Id;

    public WorkflowListState State => Entry.State;

    /// <summary>The listing's name; a file that failed to parse or has a bad file name shows its id instead.</summary>
    public string Name => State is WorkflowListState.ParseFailed or WorkflowListState.BadFileName ? Entry.Id : Entry.Name;

    public string SortKey => Name;

    public string RowAutomationId => "WorkflowRow-" + Id;

    /// <summary>What the row shows as its trigger. Only an ok workflow has a trigger to dress; every other state shows none.</summary>
    public WorkflowTriggerService Trigger { get; }

    /// <summary>The state's plain reason over the name, when there is one — an invalid workflow says why rather than hiding; an ok one says nothing, because its
    /// trigger is what its row shows.</summary>
    public string? Badge => IsMissing ? "Missing on disk" : State switch
    {
        WorkflowListState.ParseFailed => Entry.ErrorLine is { } line ? $"Invalid · line {line}" : "Invalid",
        WorkflowListState.NewerSchema => "Newer format",
        WorkflowListState.BadFileName => "Bad file name",
        WorkflowListState.SymlinkUnsupported => "Link — not edited by Zensavex",
        _ => null,
    };

    public bool HasBadge => Badge is not null;

    /// <summary>
    /// Any state not listed here, including Ok, is red; this only shows when &lt;see
    /// cref="Badge"/&gt; is not null.
    /// </summary>
    public NavTone BadgeTone => State switch
    {
        WorkflowListState.NewerSchema => NavTone.Amber,
        WorkflowListState.SymlinkUnsupported => NavTone.Blue,
        _ => NavTone.Red,
    };

    /// <summary>The row's second line: the trigger's summary for an ok workflow, otherwise what the state means for the user.</summary>
    public string Summary => IsMissing ? "The file is gone from the library folder. Open it to save it again." : State switch
    {
        WorkflowListState.Ok => WorkflowTriggerPresentation.Summary(Entry.TriggerEvent, Entry.TriggerCount),
        WorkflowListState.ParseFailed => string.IsNullOrWhiteSpace(Entry.ErrorMessage) ? "The file does not open as a workflow." : Entry.ErrorMessage,
        WorkflowListState.NewerSchema => "A newer version of Zensavex wrote this workflow. It opens read-only.",
        WorkflowListState.BadFileName => "Zensavex can't use this file name. Rename the file in the folder.",
        WorkflowListState.SymlinkUnsupported => "A link to a file elsewhere. It opens read-only.",
        _ => string.Empty,
    };

    /// <summary>The problems badge: the count of error diagnostics when there are any, the warning count on a workflow with no errors, null on an ok, valid one.</summary>
    public string? Problems =>
        State != WorkflowListState.Ok ? null
        : Entry.ErrorCount > 0 ? Count(Entry.ErrorCount, "error")
        : Entry.WarningCount > 0 ? Count(Entry.WarningCount, "warning")
        : null;

    public bool HasProblems => Problems is not null;

    /// <summary>
    /// Only consulted when &lt;see cref="Problems"/&gt; is shown; with no errors the count shown is
    /// warnings, so amber.
    /// </summary>
    public NavTone ProblemsTone => Entry.ErrorCount > 0 ? NavTone.Red : NavTone.Amber;

    /// <summary>Anything but a bad file name can be opened.</summary>
    public bool CanOpen => State != WorkflowListState.BadFileName;

    /// <summary>Every state but a bad file name has run settings.</summary>
    public bool HasRunSettings => State != WorkflowListState.BadFileName;

    public bool CanDuplicate => State == WorkflowListState.Ok && !IsMissing;

    public bool CanOpenInEditor => State != WorkflowListState.BadFileName && !IsMissing;

    /// <summary>A bad file name or a missing file cannot be deleted from here.</summary>
    public bool CanDelete => State != WorkflowListState.BadFileName && !IsMissing;

    /// <summary>Whether this workflow's triggered runs start on their own or wait for confirmation.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAutoStart), nameof(StartLabel), nameof(StartTooltip))]
    private WorkflowStartPolicy startPolicy;

    public bool IsAutoStart => StartPolicy == WorkflowStartPolicy.Auto;

    public string StartLabel => IsAutoStart ? "Auto-start" : "Ask first";

    public string StartTooltip => IsAutoStart ? "Triggered runs start by themselves" : "Triggered runs wait for you to confirm";

    /// <summary>Whether this workflow's runs go on in the background. A change is handed to <see cref="BackgroundChanged"/> unless it comes through
    /// <see cref="Apply"/>.</summary>
    [ObservableProperty]
    private bool background;

    /// <summary>Whether the workflow has unsaved changes.</summary>
    [ObservableProperty]
    private bool isUnsaved;

    /// <summary>True while a run-settings write is in flight, so the switches disable and a second change can never race the first.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeRunSettings))]
    private bool isSavingRunSettings;

    public bool CanChangeRunSettings => HasRunSettings && !IsSavingRunSettings;

    /// <summary>Called when <see cref="Background"/> changes other than through <see cref="Apply"/>.</summary>
    internal Func<WorkflowRowViewModel, bool, Task>? BackgroundChanged { get; set; }

    /// <summary>Runs <paramref name="change"/> without handing a <see cref="Background"/> change to <see cref="BackgroundChanged"/> — for values the backend
    /// already holds.</summary>
    internal void Apply(Action change)
    {
        // The flag is cleared in finally, so a change that throws still leaves later background
        // changes reported.
        _applying = true;
        try { change(); }
        finally { _applying = false; }
    }

    /// <summary>
    /// Only exactly 1 is singular: 0 reads "0 errors" and 5 reads "5 errors".
    /// </summary>
    private static string Count(int n, string noun) => n == 1 ? "1 " + noun : $"{n} {noun}s";

    /// <summary>How many live runs this workflow has.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveRuns), nameof(ActiveRunsLabel))]
    private int activeRunCount;

    public bool HasActiveRuns => ActiveRunCount > 0;

    /// <summary>
    /// The invariant culture keeps digits free of locale grouping: 1200 reads "1200 runs".
    /// </summary>
    public string ActiveRunsLabel => ActiveRunCount == 1 ? "1 run" : ActiveRunCount.ToString(CultureInfo.InvariantCulture) + " runs";

    public bool CanEditWithAssistant => State == WorkflowListState.Ok && !IsMissing;

    partial void OnBackgroundChanged(bool value)
    {
        // Neither the constructor nor <see cref="Apply"/> reports its change: the constructor sets
        // the field directly and Apply raises the flag. Changes made any other way are reported,
        // and nothing is reported while no handler is set.
        if (!_applying) BackgroundChanged?.Invoke(this, value);
    }
}
