using System;
using System.Globalization;
using System.Threading.Tasks;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One catalog workflow row in the sidebar panel. The badge, summary, tooltip, tone and trigger
/// are derived from the entry. The run settings and the active-run state are observable, so the
/// row's switches and runs chip can change in place.
/// </summary>
public sealed partial class WorkflowRowViewModel : ObservableObject
{
	/// <summary>
	/// True only while Apply runs its change.
	/// </summary>
	private bool _applying;

	[ObservableProperty]
	private bool hasDividerAbove;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsAutoStart), nameof(StartLabel), nameof(StartTooltip), nameof(StartAccessibleName))]
	private WorkflowStartPolicy startPolicy;

	[ObservableProperty]
	private bool background;

	[ObservableProperty]
	private bool isUnsaved;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanChangeRunSettings))]
	private bool isSavingRunSettings;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasActiveRuns), nameof(ActiveRunsLabel), nameof(ActiveRunsAccessibleName), nameof(ShowRunsChip))]
	private int activeRunCount;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ActiveRunsAccessibleName), nameof(ShowRunsChip), nameof(RunsChipTip))]
	private bool isShowingRuns;

	public WorkflowRowViewModel(
		WorkflowListEntry entry,
		WorkflowRunSettings runSettings)
	{
		Entry = entry;
		// Assigns the backing fields rather than the properties, so construction raises no change
		// notifications and does not call OnBackgroundChanged.
		startPolicy = runSettings.Start;
		background = runSettings.Background;
		Trigger = entry.State switch
		{
			WorkflowListState.Ok => WorkflowTriggerPresentation.ServiceFor(entry.TriggerEvent),
			WorkflowListState.Invalid => WorkflowTriggerPresentation.Invalid,
			_ => WorkflowTriggerPresentation.None,
		};
	}

	public WorkflowListEntry Entry { get; }

	/// <summary>
	/// Listed in the catalog but gone from disk.
	/// </summary>
	public bool IsMissing { get; init; }

	public string Id => Entry.Id;

	public WorkflowListState State => Entry.State;

	/// <summary>
	/// Invalid and mismatched rows show the id, because their entry name cannot be relied on.
	/// SortKey follows this, so such rows sort by id.
	/// </summary>
	public string Name => State is WorkflowListState.Invalid or WorkflowListState.BadName ? Entry.Id : Entry.Name;

	public string SortKey => Name;

	/// <summary>
	/// Stable per row because Id comes from the fixed entry.
	/// </summary>
	public string RowAutomationId => "WorkflowRow-" + Id;

	/// <summary>
	/// The trigger the row shows. A <see cref="WorkflowListState.Ok"/> row maps the entry's
	/// trigger event; an invalid row gets <see cref="WorkflowTriggerPresentation.Invalid"/>; every
	/// other state gets <see cref="WorkflowTriggerPresentation.None"/>.
	/// </summary>
	public WorkflowTriggerService Trigger { get; }

	// ---------------------------------------------------------------------
	// Presentation — derived from the entry.
	// ---------------------------------------------------------------------

	/// <summary>The small right-hand chip (null = no badge); <see cref="BadgeTone"/> paints it.
	/// </summary>
	public string? Badge => IsMissing
		? "Missing on disk"
		: State switch
		{
			WorkflowListState.Invalid =>
				Entry.ErrorLine is { } line ? $"Invalid · line {line}" : "Invalid",
			WorkflowListState.NewerSchema => "Newer format",
			WorkflowListState.BadName => "Bad file name",
			WorkflowListState.Link => "Link — not edited by Zensavex",
			_ => null,
		};

	public bool HasBadge => Badge is not null;

	/// <summary>
	/// Only meaningful while HasBadge is true. Every state not listed, including a missing file, is
	/// painted red.
	/// </summary>
	public NavTone BadgeTone => State switch
	{
		WorkflowListState.NewerSchema => NavTone.Amber,
		WorkflowListState.Link => NavTone.Blue,
		_ => NavTone.Red,
	};

	/// <summary>
	/// The dimmed annotation text — a valid row's description, else its trigger phrase; every
	/// other state shows a fixed line.
	/// </summary>
	public string Summary => IsMissing
		? "The file is gone from the library folder. Open it to save it again."
		: State switch
		{
			WorkflowListState.Ok =>
				WorkflowTriggerPresentation.Summary(Entry.TriggerEvent, Entry.TriggerCount),
			WorkflowListState.Invalid => InvalidSummary,
			WorkflowListState.NewerSchema => "A newer version of Zensavex wrote this workflow. It opens read-only.",
			WorkflowListState.BadName => "Zensavex can't use this file name. Rename the file in the folder.",
			WorkflowListState.Link => "A link to a file elsewhere. It opens read-only.",
			_ => string.Empty,
		};

	/// <summary>The row's tooltip — the schema error message of an invalid, present file; null
	/// for every other row.
	/// </summary>
	public string? RowTip => State == WorkflowListState.Invalid && !IsMissing && !string.IsNullOrWhiteSpace(Entry.ErrorMessage)
		? Entry.ErrorMessage
		: null;

	public bool HasRowTip => RowTip is not null;

	public const string InvalidSummary = "Zensavex can't read this file. Open it to see what's wrong.";

	/// <summary>The trailing "n errors" / "n warnings" text: errors first, then warnings for a
	/// valid row; errors for an invalid, present file. Null when there is nothing to flag.
	/// </summary>
	public string? Problems =>
		State switch
		{
			WorkflowListState.Ok when Entry.ErrorCount > 0 => Count(Entry.ErrorCount, "error"),
			WorkflowListState.Ok when Entry.WarningCount > 0 => Count(Entry.WarningCount, "warning"),
			WorkflowListState.Invalid when !IsMissing && Entry.ErrorCount > 0
				=> Count(Entry.ErrorCount, "error"),
			_ => null,
		};

	public bool HasProblems => Problems is not null;

	/// <summary>Tone of <see cref="Problems"/> — muted for an invalid file, otherwise red for
	/// errors and amber for warnings-only.
	/// </summary>
	public NavTone ProblemsTone => State == WorkflowListState.Invalid
		? NavTone.Muted
		: Entry.ErrorCount > 0 ? NavTone.Red : NavTone.Amber;

	/// <summary>One trailing span per flagging case. Invalid rows use
	/// <see cref="ShowMutedProblems"/>, every other row uses <see cref="ShowTonedProblems"/>.
	/// </summary>
	public bool ShowTonedProblems => HasProblems && State != WorkflowListState.Invalid;

	public bool ShowMutedProblems => HasProblems && State == WorkflowListState.Invalid;

	/// <summary>True when the Open context item is enabled — every state but a mismatched file
	/// name.
	/// </summary>
	public bool CanOpen => State is not WorkflowListState.BadName;

	/// <summary>True for the states that keep the run-settings switches beneath the main row.
	/// Only a mismatched-file-name row is name-only.
	/// </summary>
	public bool HasRunSettings => State is not WorkflowListState.BadName;

	// Context-menu gates — by state, not display string.
	public bool CanDuplicate => State == WorkflowListState.Ok && !IsMissing;

	/// <summary>
	/// Unlike CanOpen, these also exclude a missing file. Opening a missing file is allowed, so it
	/// can be saved again.
	/// </summary>
	public bool CanOpenInEditor => State != WorkflowListState.BadName && !IsMissing;

	public bool CanDelete => State != WorkflowListState.BadName && !IsMissing;

	// The start switch shows the current policy; its tooltip and accessible name offer the other one.
	public bool IsAutoStart => StartPolicy == WorkflowStartPolicy.Auto;

	public string StartLabel => IsAutoStart ? "Auto-start" : "Ask first";

	private string OtherStartLabel => IsAutoStart ? "Ask first" : "Auto-start";

	public string StartTooltip => IsAutoStart
		? "Triggered runs start by themselves. Click to switch to Ask first"
		: "Triggered runs wait for you to confirm. Click to switch to Auto-start";

	public string StartAccessibleName => $"{Name}: {StartLabel}. Switch to {OtherStartLabel}";

	// ---------------------------------------------------------------------
	// The row switches and the active-runs chip.
	// ---------------------------------------------------------------------

	/// <summary>False while a run-settings write is in flight, and for rows without switches.
	/// </summary>
	public bool CanChangeRunSettings => HasRunSettings && !IsSavingRunSettings;

	internal Func<WorkflowRowViewModel, bool, Task>? BackgroundChanged { get; set; }

	/// <summary>
	/// Runs a change with the report suppressed. The flag is cleared in finally, so a throwing
	/// change still leaves later user edits reported. Not reentrant: a nested Apply clears the flag
	/// when it returns, before the outer change finishes.
	/// </summary>
	internal void Apply(Action change)
	{
		_applying = true;
		try
		{
			change();
		}
		finally
		{
			_applying = false;
		}
	}

	/// <summary>
	/// Singular only for exactly one. 0 would read "0 errors", but the callers never pass 0.
	/// </summary>
	private static string Count(int n, string noun) => n == 1 ? "1 " + noun : $"{n} {noun}s";

	public string RunsChipTip => IsShowingRuns
		? "Show every workflow's runs"
		: "Show this workflow's runs";

	public bool HasActiveRuns => ActiveRunCount > 0;

	/// <summary>
	/// The chip stays visible while this row's runs are shown, even after the count drops to 0, so
	/// the user can switch back.
	/// </summary>
	public bool ShowRunsChip => HasActiveRuns || IsShowingRuns;

	public string ActiveRunsLabel => RunCountText + " active";

	/// <summary>
	/// For 3 runs while not showing: "3 active runs. Show this workflow's runs".
	/// </summary>
	public string ActiveRunsAccessibleName => $"{RunCountText} active {(ActiveRunCount == 1 ? "run" : "runs")}. {(IsShowingRuns ? "Showing" : "Show")} this workflow's runs";

	/// <summary>
	/// Invariant culture keeps the digits stable for labels and automation regardless of the user's
	/// locale.
	/// </summary>
	private string RunCountText => ActiveRunCount.ToString(CultureInfo.InvariantCulture);

	/// <summary>True for a valid, present workflow: the row can hand its file to the assistant
	/// for editing.
	/// </summary>
	public bool CanEditWithAssistant => State == WorkflowListState.Ok && !IsMissing;

	/// <summary>
	/// Raised for every change to Background, including the constructor-free path through Apply.
	/// Changes made inside Apply are not reported upward, so an authoritative value pushed in from
	/// outside does not echo back as a new write.
	/// </summary>
	partial void OnBackgroundChanged(bool value)
	{
		if (!_applying)
		{
			// Fire-and-forget: the returned task is discarded, so the setter never waits for the
			// write and any exception it raises is not observed here. Null handler means no
			// report.
			_ = BackgroundChanged?.Invoke(this, value);
		}
	}
}
