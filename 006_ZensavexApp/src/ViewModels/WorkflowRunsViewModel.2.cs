namespace Zensavex.App.ViewModels;

using System.Collections.ObjectModel;

using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;

/// <summary>
/// The runs pane in the left column (design D8): the runs that need attention
/// or are going now under <i>Active</i>, the last few that ended under
/// <i>Recent</i>, and — when a run's diagram is open — the runs of that
/// workflow only. Newest first within each section.
/// </summary>
public sealed partial class WorkflowRunsViewModel : ObservableObject
{
    /// <summary>The newest terminal runs the pane shows, straight off run history (D8).</summary>
    public const int RecentCount = 5;

    private WorkflowRunPorts _ports;

    private Task _refresh = Task.CompletedTask;
    private bool _again;
    private IReadOnlyList<WorkflowRunSummary> _all = [];

    /// <summary>The clock the relative times read by — injected so tests hold one still.</summary>
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.Now;

    public WorkflowRunsViewModel(WorkflowRunPorts? ports = null) =>
        _ports = ports ?? WorkflowRunPorts.None;

    /// <summary>The ports the runs surface reads, start and stop through.</summary>
    public WorkflowRunPorts Ports
    {
        get => _ports;
        set
        {
            _ports = value ?? WorkflowRunPorts.None;

            // `CanStart` reads through the ports, so re-announcing it — and the
            // command state that reads it — keeps the start row in step when the
            // ports arrive or leave.
            OnPropertyChanged(nameof(CanStart));
            OnPropertyChanged(nameof(StartUnavailableReason));
            StartCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>The active section's runs, newest first.</summary>
    public ObservableCollection<WorkflowRunRowViewModel> Active { get; } = [];

    /// <summary>The recent section's runs, newest first.</summary>
    public ObservableCollection<WorkflowRunRowViewModel> Recent { get; } = [];

    public bool HasActive => Active.Count > 0;
    public bool HasRecent => Recent.Count > 0;

    /// <summary>Nothing anywhere the user would look for — the pane says so plainly.</summary>
    public bool IsEmpty => Active.Count == 0 && Recent.Count == 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecentIcon))]
    private bool isRecentExpanded;

    /// <summary>The chevron the recent header turns with (the group rule's own).</summary>
    public LucideIconKind RecentIcon => IsRecentExpanded ? LucideIconKind.ChevronDown : LucideIconKind.ChevronRight;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFilter), nameof(FilterText))]
    private string? filterWorkflowId;

    public bool HasFilter => FilterWorkflowId is not null;

    /// <summary>The filter chip's line — the workflow's name, or its id until it resolves.</summary>
    public string FilterText => FilterWorkflowId is { } id
        ? "Only " + (_all.FirstOrDefault(r => r.WorkflowId == id)?.WorkflowName ?? id)
        : string.Empty;

    /// <summary>A run row asked the pane to open it; the window shows it (D4).</summary>
    public event EventHandler<string>? OpenRequested;

    /// <summary>How many active runs back onto this workflow — the designer's chip count (D8).</summary>
    public int ActiveCountOf(string workflowId) =>
        _all.Count(r => r.WorkflowId == workflowId && WorkflowRunPresentation.IsGoing(r.Phase));

    /// <summary>The pane content moved after a read of run history.</summary>
    public event EventHandler? Changed;

    partial void OnFilterWorkflowIdChanged(string? value) => Fill();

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

    /// <summary>Narrows the pane to one workflow's runs (the editor's chip).</summary>
    public void FilterTo(string? workflowId) => FilterWorkflowId = workflowId;

    /// <summary>
    /// Asks for a fresh read of run history.
    /// </summary>
    /// <remarks>
    /// Coalesces — an ask while one is in flight goes around once more when that
    /// one ends, never piling up — and every reader awaits the one true end.
    /// </remarks>
    public Task RefreshAsync()
    {
        // A refresh is still running: mark it to loop once more and hand back the same task, so
        // every caller awaits the read that includes its ask and no second read starts alongside.
        if (!_refresh.IsCompleted)
        {
            _again = true;
            return _refresh;
        }

        // Assigned before the first await returns, so a refresh asked from within the loop's own
        // Changed handler sees an unfinished task and only sets the flag.
        return _refresh = RefreshLoopAsync();
    }

    private async Task RefreshLoopAsync()
    {
        do
        {
            // Cleared before the read, not after, so an ask that lands while the read is awaited
            // still forces one more pass.
            _again = false;
            // With no query bound the loop ends at once and the lists keep whatever they last
            // showed.
            if (_ports.Query is not { } query)
            {
                return;
            }

            try
            {
                // Reads every run across all workflows, not just the filtered one; the filter is
                // applied locally in Fill, so changing it needs no new read.
                _all = await query.ListAsync(null, true, CancellationToken.None);
            }
            catch (Exception)
            {
                // One broken read must not end the loop the next refresh relies on.
                continue;
            }

            // Fill and Changed run only after a read that worked; a failed read leaves the
            // previous snapshot on screen.
            Fill();
            Changed?.Invoke(this, EventArgs.Empty);
        }
        while (_again);
    }

    private void Fill()
    {
        var now = Clock();
        var filter = FilterWorkflowId;
        // A snapshot copy, so the two queries below both see the same runs even if _all is
        // replaced meanwhile.
        var runs = filter is null ? _all.ToList() : _all.Where(r => r.WorkflowId == filter).ToList();

        // Active runs sort by phase rank first, then newest update, with the run id as an ordinal
        // tiebreak so equal times keep a stable order between refreshes.
        List<WorkflowRunSummary> active = runs
            .Where(r => WorkflowRunPresentation.IsListedActive(r, now))
            .OrderBy(r => WorkflowRunPresentation.PhaseRank(r.Phase))
            .ThenByDescending(r => r.UpdatedAt)
            .ThenBy(r => r.RunId, StringComparer.Ordinal)
            .ToList();
        // Everything not listed active counts as recent, capped at RecentCount; with 12 ended runs
        // only the newest 5 appear.
        List<WorkflowRunSummary> recent = runs
            .Where(r => !WorkflowRunPresentation.IsListedActive(r, now))
            .OrderByDescending(r => r.UpdatedAt)
            .ThenBy(r => r.RunId, StringComparer.Ordinal)
            .Take(RecentCount)
            .ToList();

        Reconcile(Active, active, now);
        Reconcile(Recent, recent, now);

        OnPropertyChanged(nameof(HasActive));
        OnPropertyChanged(nameof(HasRecent));
        OnPropertyChanged(nameof(IsEmpty));
        // The filter chip may show an id until a read brings in the workflow's name, so its text
        // is re-announced after every fill.
        OnPropertyChanged(nameof(FilterText));
    }

    private static void Reconcile(
        ObservableCollection<WorkflowRunRowViewModel> target,
        List<WorkflowRunSummary> rows,
        DateTimeOffset now)
    {
        // Rows are matched by run id, so an existing row keeps its instance and the view keeps its
        // state while its fields are updated.
        Dictionary<string, WorkflowRunRowViewModel> existing = target.ToDictionary(r => r.RunId, StringComparer.Ordinal);
        List<WorkflowRunRowViewModel> updated = new(rows.Count);
        foreach (WorkflowRunSummary row in rows)
        {
            if (existing.TryGetValue(row.RunId, out WorkflowRunRowViewModel? existingRow))
            {
                existingRow.Update(row, now);
            }
            else
            {
                existingRow = new WorkflowRunRowViewModel(row, now);
            }

            updated.Add(existingRow);
        }

        // Reorders and trims the collection to match the new list by key instead of clearing it,
        // so unchanged rows are not rebuilt.
        NodeReconciler.ReconcileByKey(target, updated, static r => r.RunId, StringComparer.Ordinal);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStartError))]
    private string? startError;

    public bool HasStartError => StartError is not null;

    public void ClearStartError() => StartError = null;

    /// <summary>
    /// Whether a workflow can start from the pane — the ingress is in the host.
    /// </summary>
    /// <remarks>
    /// In a surface that did not bind one the start row stays visible but
    /// disabled, with <see cref="StartUnavailableReason"/> the tooltip's line.
    /// </remarks>
    public bool CanStart => _ports.Ingress is not null;

    /// <summary>The start row's tooltip when it cannot start; null while it can.</summary>
    public string? StartUnavailableReason => CanStart
        ? null
        : "Runs need the run engine, which this build of Zensavex does not include yet.";

    /// <summary>
    /// The workflows the start menu offers, in the order they were given.
    /// </summary>
    public ObservableCollection<WorkflowStartChoice> StartChoices { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private WorkflowStartChoice? startWorkflow;

    /// <summary>
    /// The issue key the next start is for — empty when the workflow runs not
    /// against an issue (a changed-PR check, a schedule). The start takes the
    /// issue's existing run when there is one (design D7).
    /// </summary>
    [ObservableProperty]
    private string startIssueKey = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private bool isStarting;

    /// <summary>
    /// Replaces the pickable workflows, keeping the pick when the same
    /// workflows stay and falling back to the first when the pick left.
    /// </summary>
    public void SetStartChoices(IEnumerable<WorkflowStartChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(choices);

        List<WorkflowStartChoice> fresh = choices.ToList();
        // An identical list changes nothing, so the pick and the command state are left untouched.
        if (StartChoices.SequenceEqual(fresh))
        {
            return;
        }

        // Taken by id before clearing, because clearing the collection does not clear
        // StartWorkflow but the old instance may no longer be in the list.
        var picked = StartWorkflow?.Id;
        StartChoices.Clear();
        foreach (WorkflowStartChoice choice in fresh)
        {
            StartChoices.Add(choice);
        }

        // Keeps the same workflow when it is still offered, otherwise the first one; with no
        // choices the pick becomes null and Start disables.
        StartWorkflow = StartChoices.FirstOrDefault(c => c.Id == picked) ?? StartChoices.FirstOrDefault();
    }

    private bool CanStartNow() => CanStart && !IsStarting && StartWorkflow is not null;

    [RelayCommand(CanExecute = nameof(CanStartNow))]
    private async Task StartAsync()
    {
        // Checked again here because the command can run between a state change and the view
        // re-reading CanExecute.
        if (!CanStartNow() || StartWorkflow is not { } workflow)
        {
            return;
        }

        // The issue key is kept after a refusal or failure so the user can correct and retry; only
        // a successful start clears it.
        if (await StartWorkflowAsync(workflow.Id, StartIssueKey) is null)
        {
            // The start went off — read the next one as a different issue.
            StartIssueKey = string.Empty;
        }
    }

    /// <summary>
    /// Starts the workflow through the ingress the host bound (design D7) — a
    /// manual start from the pane. With an issue named, the start takes that
    /// issue's run when there is one instead of creating more. On success the
    /// run is opened; a refusal, a failure, or a host that bound no ingress
    /// shows its text on <see cref="StartError"/>. Returns the refusal, or null
    /// on a start.
    /// </summary>
    public async Task<string?> StartWorkflowAsync(string workflowId, string? issueKey)
    {
        if (_ports.Ingress is not { } ingress)
        {
            // The text matches StartUnavailableReason, so the tooltip and the error read the same.
            return StartError = "Runs need the run engine, which this build of Zensavex does not include yet.";
        }

        // Guards direct callers such as the toolbar Run, which do not pass through the command's
        // CanExecute; this refusal is returned without touching StartError.
        if (IsStarting)
        {
            return "A start is already under way.";
        }

        // Set before the first await, so a second start in the same turn sees it and is refused.
        IsStarting = true;
        StartError = null;
        try
        {
            // Blank or whitespace-only keys mean no issue; a key like "  AB-1 " is sent as "AB-1".
            var key = string.IsNullOrWhiteSpace(issueKey) ? null : issueKey.Trim();
            StartResult result = key is null
                ? await ingress.StartAsync(workflowId, null, CancellationToken.None)
                : await ingress.StartOrFindForIssueAsync(null, key, workflowId, CancellationToken.None);
            if (result.RunId is { } runId)
            {
                // Not awaited: the run opens at once while history catches up, and RefreshAsync
                // swallows read failures itself.
                _ = RefreshAsync();

                // The surface drives itself off history; this also opens the run
                // when the caller — the start row, or the toolbar Run — expects
                // the canvas to follow.
                OpenRequested?.Invoke(this, runId);
                return null;
            }

            // A result with neither a run id nor a refusal still shows a line rather than leaving
            // the error blank.
            var refusal = result.Refusal ?? "The run did not start.";
            return StartError = refusal;
        }
        catch (Exception)
        {
            return StartError = "Zensavex could not start the run.";
        }
        finally
        {
            // Cleared in finally so a thrown start never leaves the command disabled.
            IsStarting = false;
        }
    }
}
