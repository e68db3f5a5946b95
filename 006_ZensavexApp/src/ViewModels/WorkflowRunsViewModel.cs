using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The live list of this vault's workflow runs (spec:
/// automation_workflow_run_history).
/// </summary>
/// <remarks>
/// Two sections — **Active** (by phase, then newest first) and a
/// capped, collapsible **Recent** (newest first, <see cref="RecentCount"/>
/// shown) — with a filter single-seam the per-workflow ⋯ menu's
/// "Recent runs" writes later. Nothing persists: a cold load reads the
/// bounded projections. Every change funnels through
/// <see cref="RefreshAsync"/>.
/// </remarks>
public sealed partial class WorkflowRunsViewModel : ObservableObject
{
    private WorkflowRunPorts _ports;
    private Task _refresh = Task.CompletedTask;
    private bool _again;
    private IReadOnlyList<WorkflowRunSummary> _all = Array.Empty<WorkflowRunSummary>();

    /// <summary>How many recent runs show before the list caps.</summary>
    public const int RecentCount = 5;

    /// <summary>
    /// The clock; injected so waiting-gate staleness is testable. Defaults
    /// to now.
    /// </summary>
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.Now;

    /// <summary>The active rows, by phase, then newest first.</summary>
    public ObservableCollection<WorkflowRunRowViewModel> Active { get; } = new();

    /// <summary>The recent rows, newest first — already capped.</summary>
    public ObservableCollection<WorkflowRunRowViewModel> Recent { get; } = new();

    public WorkflowRunsViewModel(WorkflowRunPorts? ports = null)
    {
        _ports = ports ?? WorkflowRunPorts.None;
    }

    /// <summary>
    /// The run-engine ports, assigned once the tab's session is open (the
    /// panel constructs before a document binds, the panel precisely) and
    /// re-pulled whenever presentation recomputes — a wiring delivered late
    /// means the run list reads the real query and the start control
    /// enables without finding it missing. Notifies <see cref="CanStart"/>
    /// and <see cref="StartUnavailableReason"/>: the control binds those,
    /// not the ports, so the raise is the whole handshake.
    /// </summary>
    public WorkflowRunPorts Ports
    {
        get => _ports;
        set
        {
            _ports = value ?? WorkflowRunPorts.None;
            OnPropertyChanged(nameof(CanStart));
            OnPropertyChanged(nameof(StartUnavailableReason));
            StartCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Raised to ask the shell to open one run's surface.</summary>
    public event EventHandler<string>? OpenRequested;

    public bool HasActive => Active.Count > 0;

    public bool HasRecent => Recent.Count > 0;

    public bool IsEmpty => Active.Count == 0 && Recent.Count == 0;

    /// <summary>The empty-state line; differs while the single-seam filter is set.</summary>
    public string EmptyText =>
        HasFilter
            ? "No runs of this workflow."
            : "No runs yet. Start one with Start a run…, or from a workflow's ⋯ menu.";

    /// <summary>The live count of going runs in the Active section.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveCountText))]
    [NotifyPropertyChangedFor(nameof(CountsText))]
    private int activeCount;

    /// <summary>The failed runs in the Active section.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FailedCountText))]
    [NotifyPropertyChangedFor(nameof(HasFailedCount))]
    [NotifyPropertyChangedFor(nameof(CountsText))]
    private int failedCount;

    /// <summary>"{n} active" — the live count (the Active header chip).</summary>
    public string ActiveCountText => ActiveCount.ToString(CultureInfo.InvariantCulture) + " active";

    /// <summary>"{n} failed" — the header chip; blank at zero.</summary>
    public string FailedCountText =>
        FailedCount > 0 ? FailedCount.ToString(CultureInfo.InvariantCulture) + " failed" : string.Empty;

    public bool HasFailedCount => FailedCount > 0;

    /// <summary>
    /// The header under the title: live count, then — only when nonzero —
    /// the failure count ("1 active · 1 failed", the mockup's line).
    /// </summary>
    public string CountsText =>
        HasFailedCount ? $"{ActiveCountText} · {FailedCountText}" : ActiveCountText;

    /// <summary>Single toggle for the collapsible Recent section.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecentIcon))]
    private bool isRecentExpanded;

    /// <summary>The toggle's affordance: a down chevron when expanded, a right one when collapsed.</summary>
    public LucideIconKind RecentIcon =>
        IsRecentExpanded ? LucideIconKind.ChevronDown : LucideIconKind.ChevronRight;

    /// <summary>The toggle's spoken name.</summary>
    public string RecentAccessibleName =>
        Recent.Count == 1 ? "Recent, 1 run" : $"Recent, {Recent.Count.ToString(CultureInfo.InvariantCulture)} runs";

    /// <summary>
    /// The collapsed toggle's last-run clause ("{count} · last: {workflow},
    /// {outcome} {when}") — empty when Recent is. Recomputed on every
    /// <see cref="Fill"/>: a toggle collapsed with nothing new still
    /// shows a fresh clock.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecentAccessibleName))]
    private string recentSummary = string.Empty;

    /// <summary>
    /// The single-seam filter the per-workflow menu's "Recent runs" sets
    /// (spec edge case: switching shows only that workflow's runs and says
    /// so). Null is unfiltered; <see cref="ClearFilterCommand"/> clears it.
    /// Tab-local session state — never persisted, never changes the
    /// document; a change recomputes both sections immediately (pure over
    /// <c>_all</c>).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFilter))]
    [NotifyPropertyChangedFor(nameof(ShowsFilterMenu))]
    [NotifyPropertyChangedFor(nameof(FilterName))]
    [NotifyPropertyChangedFor(nameof(EmptyText))]
    private string? filterWorkflowId;

    /// <summary>
    /// Recomputes both sections straight from the cached _all, with no query, so a filter change
    /// shows at once.
    /// </summary>
    partial void OnFilterWorkflowIdChanged(string? value) => Fill();

    /// <summary>The choices behind the filter menu — the smallest
    /// affordance that lets the user see and leave the filter (the whole
    /// reason the app review blocked the single seam: the filter had no
    /// UI). Ordered by name, then id; recomputed on every <see cref="Fill"/>.</summary>
    public ObservableCollection<WorkflowRunsFilterChoice> FilterChoices { get; } = new();

    public bool HasFilterChoices => FilterChoices.Count > 0;

    /// <summary>A workflow filter is set.</summary>
    public bool HasFilter => FilterWorkflowId is not null;

    /// <summary>The menu shows while unfiltered and there is something to choose.</summary>
    public bool ShowsFilterMenu => !HasFilter && HasFilterChoices;

    /// <summary>The filtered workflow's display name — its runs' own while
    /// any run of it is retained, the picker's otherwise, the bare id
    /// as a last resort. A filter survives its runs aging out.</summary>
    public string FilterName
    {
        get
        {
            var id = FilterWorkflowId;
            // A filter survives its runs: when no retained run carries the id, the start choice's
            // name is used, and the bare id as a last resort.
            return id is null
                ? string.Empty
                : _all.FirstOrDefault(r => r.WorkflowId == id)?.WorkflowName
                    ?? StartChoices.FirstOrDefault(c => c.Id == id)?.Name
                    ?? id;
        }
    }

    /// <summary>True when <paramref name="workflowId"/> is the active filter.</summary>
    public bool IsFilteredTo(string workflowId) =>
        string.Equals(FilterWorkflowId, workflowId, StringComparison.Ordinal);

    /// <summary>A workflow's going-runs count, computed off the cached page (the
    /// ⋯ menu appends "n active" per policy_options_setting). Zero before
    /// the first load.</summary>
    public int ActiveCountOf(string workflowId) => _all.Count(
        r => r.WorkflowId == workflowId && WorkflowRunPresentation.IsGoing(r.Phase));

    [RelayCommand]
    private void Open(WorkflowRunRowViewModel? row)
    {
        if (row is not null)
        {
            OpenRequested?.Invoke(this, row.RunId);
        }
    }

    [RelayCommand]
    private void ToggleRecent() => IsRecentExpanded = !IsRecentExpanded;

    [RelayCommand]
    private void ClearFilter() => FilterWorkflowId = null;

    [RelayCommand]
    private void FilterToChoice(WorkflowRunsFilterChoice? choice)
    {
        if (choice is not null)
        {
            FilterTo(choice.Id);
        }
    }

    /// <summary>Set the single-seam filter (the per-workflow ⋯ menu's
    /// "Recent runs" writes here first). Null clears it.</summary>
    public void FilterTo(string? workflowId) => FilterWorkflowId = workflowId;

    public event EventHandler? Changed;

    /// <summary>
    /// The control strip's choices (policy_start_run_action): one per
    /// assigned, parseable workflow, stems live — "Start" reflects an edit
    /// the moment it lands. The view stamps optional issue-key strategy.
    /// </summary>
    public ObservableCollection<WorkflowStartChoice> StartChoices { get; } = new();

    /// <summary>
    /// Replaces the choices behind the control's dropdown (re-stamped on
    /// every presentation recompute, and by the panel's post-change
    /// refresh). Order is the controller's — assigned order — and kept. The
    /// picked workflow survives while its id remains a choice; otherwise
    /// the first is picked (the single-choice common case).
    /// </summary>
    /// <remarks>
    /// <paramref name="choices"/> is captured (<c>ToList</c>) before
    /// <see cref="StartChoices"/> is cleared: the pool binds the two to the
    /// same instance after a settings save, so clearing first would empty
    /// the pending list and the control would read "no workflow available"
    /// — the plan's AC-1 blocker.
    /// </remarks>
    public void SetStartChoices(IEnumerable<WorkflowStartChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        var pending = choices.ToList();
        // Compare before clearing: an unchanged list returns early, so the picked workflow and the
        // dropdown keep their state and a re-stamp raises no collection events.
        if (StartChoices.SequenceEqual(pending))
        {
            return;
        }

        // Captured before Clear, since clearing the bound list can drop the selection; the id is
        // matched after refilling so the same workflow stays picked across a new list of equal
        // choices.
        var picked = StartWorkflow?.Id;
        StartChoices.Clear();
        foreach (var choice in pending)
        {
            StartChoices.Add(choice);
        }

        // A picked id no longer offered falls back to the first choice; an empty list leaves
        // StartWorkflow null, which disables the Start command through CanStartNow.
        StartWorkflow = StartChoices.FirstOrDefault(c => c.Id == picked)
            ?? StartChoices.FirstOrDefault();
        // FilterName falls back to the start choices' names, so a new choice list can change the
        // shown filter label even with no runs retained.
        OnPropertyChanged(nameof(FilterName));
    }

    /// <summary>
    /// Every change funnels here. Coalesced: a request while one is in
    /// flight queues exactly one follow-up (the surface's refresh-coalesce
    /// pattern). Empty counts are real results, not errors — the
    /// degenerate inputs read <see cref="WorkflowRunPorts.None"/>.
    /// </summary>
    public Task RefreshAsync()
    {
        // Coalescing: while a loop is running, a new request only sets the flag and shares the
        // running task, so at most one follow-up pass runs however many requests arrive.
        if (!_refresh.IsCompleted)
        {
            _again = true;
            return _refresh;
        }

        // Only reached when no loop is running, so two loops never overwrite _all at the same
        // time.
        _refresh = RefreshLoopAsync();
        return _refresh;
    }

    private async Task RefreshLoopAsync()
    {
        do
        {
            // Cleared at the top of each pass: a request made during this pass's await sets it
            // again and buys exactly one more pass.
            _again = false;
            // Read on every pass, so ports assigned after the refresh began are used by the
            // follow-up pass.
            var query = _ports.Query;
            if (query is null)
            {
                // With no query port there is nothing to read; the existing rows stay, and any
                // queued follow-up is dropped with the return.
                return;
            }

            try
            {
                // Whole page, unfiltered; the workflow filter is applied in Fill, so a filter
                // change needs no new query.
                _all = await query.ListAsync(null, true, CancellationToken.None);
            }
            catch (Exception)
            {
                // Best-effort: keep the last-known rows.
                continue;
            }

            // Skipped when the query throws, so a failed pass neither touches the sections nor
            // raises Changed; the loop still honours a queued follow-up.
            Fill();
            Changed?.Invoke(this, EventArgs.Empty);
        }
        while (_again);
    }

    private void Fill()
    {
        // One clock reading for the whole pass, so the active/recent split, the row clocks and the
        // summary all agree on "now".
        var now = Clock();
        var only = FilterWorkflowId;
        // Scope is the filter applied to the cached page; the filter choices below are built from
        // the unfiltered page so other workflows stay pickable.
        var scope = only is null ? _all.ToList() : _all.Where(r => r.WorkflowId == only).ToList();
        // RunId breaks ties on equal phase rank and UpdatedAt, so the order is stable between
        // refreshes and reconciliation does not shuffle rows.
        var active = scope.Where(r => WorkflowRunPresentation.IsListedActive(r, now))
            .OrderBy(r => WorkflowRunPresentation.PhaseRank(r.Phase))
            .ThenByDescending(r => r.UpdatedAt)
            .ThenBy(r => r.RunId, StringComparer.Ordinal)
            .ToList();
        // The complement of the active test, so every run in scope lands in exactly one section;
        // only the newest RecentCount (5) are kept, e.g. 8 finished runs show 5.
        var recent = scope.Where(r => !WorkflowRunPresentation.IsListedActive(r, now))
            .OrderByDescending(r => r.UpdatedAt)
            .ThenBy(r => r.RunId, StringComparer.Ordinal)
            .Take(RecentCount)
            .ToList();

        // Reconciled rather than rebuilt, so rows that stay keep their identity and stamped
        // clocks.
        Reconcile(Active, active, now, finished: false);
        Reconcile(Recent, recent, now, finished: true);

        // Dividers: every active row past the first; every recent row.
        for (var i = 0; i < Active.Count; i++)
        {
            // Set after reconciliation because positions shift as runs come and go; the first
            // active row never shows a divider.
            Active[i].ShowsDivider = i > 0;
        }

        foreach (var row in Recent)
        {
            row.ShowsDivider = true;
        }

        // Counted from the listed active runs: a listed run that is not going (a failed one, say)
        // counts toward FailedCount but not ActiveCount.
        ActiveCount = active.Count(r => WorkflowRunPresentation.IsGoing(r.Phase));
        FailedCount = active.Count(r => r.Phase == WorkflowRunPhase.Failed);
        // Recent[0] is the newest finished run, so the summary names the last one; empty when
        // Recent is.
        RecentSummary = Recent.Count == 0 ? string.Empty : RecentSummaryOf(Recent[0], Recent.Count, now);
        FillFilterChoices();
        // These are computed from collection counts, so they must be raised by hand after each
        // fill.
        OnPropertyChanged(nameof(HasActive));
        OnPropertyChanged(nameof(HasRecent));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(FilterName));
        OnPropertyChanged(nameof(RecentAccessibleName));
    }

    /// <summary>"3 · last: weekly triage, failed 1h ago" — the leading run
    /// is the most recently finished one.</summary>
    private static string RecentSummaryOf(
        WorkflowRunRowViewModel last, int count, DateTimeOffset now) =>
        string.Create(CultureInfo.InvariantCulture, $"{count} · last: {last.Title}, "
            + $"{WorkflowRunPresentation.PhaseText(last.Phase).ToLowerInvariant()} "
            + $"{WorkflowRunPresentation.FinishedAt(last.Summary.UpdatedAt, now)}");

    /// <summary>
    /// Fills the filter menu's choices from the page's distinct
    /// workflows — by name, then ordinal by id (policy_runs_filter_affordance),
    /// the observable list notified only on a real change so a refresh
    /// raises nothing.
    /// </summary>
    private void FillFilterChoices()
    {
        // Runs with an empty or null workflow id are left out so the menu never offers a choice
        // that cannot be filtered to.
        var choices = _all.Where(r => !string.IsNullOrEmpty(r.WorkflowId))
            .GroupBy(r => r.WorkflowId, StringComparer.Ordinal)
            .Select(g => new WorkflowRunsFilterChoice(g.Key, g.First().WorkflowName))
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(c => c.Id, StringComparer.Ordinal)
            .ToList();
        // Equal lists leave the collection untouched, so a routine refresh raises no change events
        // on the menu.
        if (FilterChoices.SequenceEqual(choices))
        {
            return;
        }

        FilterChoices.Clear();
        foreach (var choice in choices)
        {
            FilterChoices.Add(choice);
        }

        OnPropertyChanged(nameof(HasFilterChoices));
        OnPropertyChanged(nameof(ShowsFilterMenu));
    }

    /// <summary>
    /// Node reconciliation: an unchanged row keeps its identity (its two
    /// stamped clocks), a new run appends, a gone run removes — the
    /// freeze-not-reset rule, collection-shaped.
    /// </summary>
    private static void Reconcile(
        ObservableCollection<WorkflowRunRowViewModel> target,
        List<WorkflowRunSummary> rows,
        DateTimeOffset now,
        bool finished)
    {
        // Assumes the RunIds already in target are unique; ToDictionary throws on a repeated key.
        var byId = target.ToDictionary(r => r.RunId, StringComparer.Ordinal);
        var ordered = new List<WorkflowRunRowViewModel>(rows.Count);
        foreach (var row in rows)
        {
            if (byId.TryGetValue(row.RunId, out var existing))
            {
                // Existing rows are updated in place, keeping their stamped clocks, instead of
                // being replaced.
                existing.Update(row, now, finished);
            }
            else
            {
                existing = new WorkflowRunRowViewModel(row, now, finished);
            }

            ordered.Add(existing);
        }

        // Applies the new order by RunId so the collection changes only where runs were added,
        // removed or moved.
        NodeReconciler.ReconcileByKey(target, ordered, r => r.RunId, StringComparer.Ordinal);
    }

    /// <summary>
    /// The last start-run failure — the control's inline line (the dialog's
    /// review lines, kept in line). Null when clear.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStartError))]
    private string? startError;

    public bool HasStartError => StartError is not null;

    public void ClearStartError() => StartError = null;

    /// <summary>Whether a start can be routed — the run engine's port is
    /// wired (real composition always wires it; the read-only fast-open
    /// slice leaves it unset). NotifyPropertyChanged rides
    /// <see cref="Ports"/>' setter, which is where wiring actually lands.</summary>
    public bool CanStart => _ports.Ingress is not null;

    /// <summary>The disabled line — null while the control is live
    /// ("Start a workflow run" enabled-by-default, unavailable-stated).</summary>
    public string? StartUnavailableReason => CanStart
        ? null
        : "Runs need the run engine, which this build of Zensavex does not include yet.";

    /// <summary>Which assigned workflow a start targets.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private WorkflowStartChoice? startWorkflow;

    /// <summary>Optional feature issue id/key for issue_key_strategy.</summary>
    [ObservableProperty]
    private string startIssueKey = string.Empty;

    /// <summary>
    /// True while a start request is in flight — the control's text paints
    /// "Starting…" and the command stands off (a second request would be a
    /// refusal at best; the spec's AC-2 ambiguity is refused upstream).
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private bool isStarting;

    /// <summary>
    /// The command's guard: the engine is wired, no start is in flight, and a workflow is picked.
    /// </summary>
    private bool CanStartNow() => CanStart && !IsStarting && StartWorkflow is not null;

    [RelayCommand(CanExecute = nameof(CanStartNow))]
    private async Task StartAsync()
    {
        // Checked again at run time because the state can change between CanExecute and execution;
        // the pattern also gives a non-null choice.
        if (!CanStartNow() || StartWorkflow is not { } choice)
        {
            return;
        }

        // A null result means accepted, so the issue key is cleared only on success; a refusal
        // keeps the typed text for another try.
        if (await StartWorkflowAsync(choice.Id, StartIssueKey) is null)
        {
            StartIssueKey = string.Empty;
        }
    }

    /// <summary>
    /// Ask the run engine's ingress to start <paramref name="workflowId"/>
    /// and, on accept, hand the new run's id to the open handler — the
    /// control's Start command and the details session's start affordances
    /// (policy_details_explanations_from_runs) both route here. The service
    /// never throws for a refusal; the row lands with the next refresh.
    /// Returns null on accept, the refusal (also shown inline) otherwise;
    /// the control's command additionally clears its issue-key field on
    /// accept.
    /// </summary>
    public async Task<string?> StartWorkflowAsync(string workflowId, string? issueKey)
    {
        var ingress = _ports.Ingress;
        if (ingress is null)
        {
            // A missing ingress is reported inline too, so both the command and outside callers
            // see the same line.
            return StartError = "Runs need the run engine, which this build of Zensavex does not include yet.";
        }

        // Guards callers outside the command, such as the details session, which do not pass
        // through CanStartNow.
        if (IsStarting)
        {
            return "A start is already under way.";
        }

        // Raising IsStarting disables the Start command until finally resets it, on accept,
        // refusal or exception alike.
        IsStarting = true;
        StartError = null;
        try
        {
            // The child control's typed text — whitespace is an absent id
            // (the typed-id contract's edge).
            var typed = string.IsNullOrWhiteSpace(issueKey) ? null : issueKey.Trim();
            // A typed key takes the find-or-start route, which can return an existing run for that
            // issue; no key always starts a new one.
            var result = typed is null
                ? await ingress.StartAsync(workflowId, null, CancellationToken.None)
                : await ingress.StartOrFindForIssueAsync(null, typed, workflowId, CancellationToken.None);
            if (result.RunId is { } runId)
            {
                // The row lands with the next refresh.
                RefreshAsync();
                // Opened before the refresh completes: the caller gets the run at once while its
                // row arrives with the refresh.
                OpenRequested?.Invoke(this, runId);
                return null;
            }

            // A result with no run id and no refusal text still gets a line, so StartError is
            // never left null after a failed start.
            return StartError = result.Refusal ?? "The run did not start.";
        }
        catch (Exception)
        {
            // Any exception from the ingress becomes a fixed inline message and a non-null return;
            // this method never throws it on.
            return StartError = "Zensavex could not start the run.";
        }
        finally
        {
            IsStarting = false;
        }
    }
}
