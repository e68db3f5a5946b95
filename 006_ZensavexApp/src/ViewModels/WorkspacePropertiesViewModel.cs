using System.Collections.ObjectModel;
using System.Globalization;
using Zensavex.App.Services;
using Zensavex.App.Services.AgentSessions;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The right-side Workspace Properties panel: the detail view of the selected worktree
/// (task, branch, path, prompt, status, source issue). Reads through
/// <see cref="IWorkspacePropertiesService"/>; lives in the App layer so it can open services
/// directly — the View itself depends only on this ViewModel and owns no business logic.
/// </summary>
public partial class WorkspacePropertiesViewModel : ViewModelBase
{
    /// <summary>Longest prompt preview kept for hover content.</summary>
    internal const int PromptPreviewMaxLength = 400;

    /// <summary>Hook/statusline signals are trusted only while this fresh relative to now.</summary>
    internal static readonly TimeSpan StatuslineFreshness = AgentCardFacts.StatuslineFreshness;

    private readonly IServiceScopeFactory? _scopeFactory;
    private IAgentUsageStore? _usageStore;
    private IClaudeTelemetryStore? _telemetryStore;
    private IClaudeSessionInspector? _inspector;
    private IPrRefreshService? _prRefresh;
    private IPrChangedNotifier? _prChanged;
    private bool _servicesResolved;
    private int _tickCount;
    private bool _lastStatuslineFresh;
    private bool _defaultsLoaded;
    private Guid _checksPrId;
    private DateTime _lastChecksFetchUtc;
    private (Guid RepositoryId, string UpstreamBranch, WorkspacePrInfo? Pull)? _livePrMatch;
    private int _checksLoadSequence;
    private ScheduledEnterStore? _scheduledEnters;

    /// <summary>A request to resume the displayed session in the worktree's terminal.</summary>
    public sealed record ResumeSessionRequest(string Path, string SessionId);

    /// <summary>
    /// A schedule-Enter request, carrying the five-hour limit reset when one was reported.
    /// </summary>
    public sealed record ScheduleEnterRequest(string Path, DateTimeOffset? FiveHourResetsAt);

    /// <summary>Toolbar list-icon → the host resolves and sends the worktree's <c>/run-*</c> command.</summary>
    public sealed record RunAppRequest(string Path, string Command);

    /// <summary>One harness session read: its usage, whether its limits are live, and the hooked id.</summary>
    private readonly record struct HarnessRead(HarnessSessionUsage? Usage, bool LimitsLive, string? HookedSessionId);

    [ObservableProperty]
    private WorktreeNodeViewModel? node;

    [ObservableProperty]
    private StandaloneSessionNodeViewModel? standaloneSession;

    [ObservableProperty]
    private WorkspacePropertiesDto? details;

    [ObservableProperty]
    private StandaloneSessionPropertiesDto? sessionDetails;

    /// <summary>
    /// PR check runs for the shown pull request. <c>null</c> while they have
    /// not loaded or there is no pull request.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<PrCheck>? prChecks;

    [ObservableProperty]
    private ClaudeSessionUsage? usage;

    [ObservableProperty]
    private ClaudeDefaultsInfo? defaults;

    /// <summary>The worktree's latest statusline snapshot, or null when none is recorded.</summary>
    [ObservableProperty]
    private StatuslineSnapshot? statusline;

    /// <summary>The worktree's latest hook snapshot, or null when none is recorded.</summary>
    [ObservableProperty]
    private HookSnapshot? hook;

    /// <summary>Exact per-session token usage, or null when not recorded.</summary>
    [ObservableProperty]
    private ClaudeTelemetrySession? telemetry;

    [ObservableProperty]
    private ClaudeTelemetryLaunch? telemetryLaunch;

    /// <summary>Latest supporting token-usage fact for a non-Claude primary agent.</summary>
    [ObservableProperty]
    private HarnessSessionUsage? harnessUsage;

    /// <summary>The primary session's accumulated spawn-tool usage, sourced from Codex's state store.</summary>
    [ObservableProperty]
    private NestedHarnessUsage? nestedUsage;

    /// <summary>Whether the primary's spawn-tool usage is that session's current limits telling.</summary>
    private bool _primaryNestedLimitsLive;

    /// <summary>The launch parsed from the recorded harness command, or null.</summary>
    private ParsedHarnessCommand? _launch;

    private string? _promptPreview;

    /// <summary>
    /// The Claude session last accepted for the primary row, held as a tie-breaker: when
    /// two sessions cover the worktree with equal freshness, the one already shown should
    /// not flip the panel to a sibling.
    /// </summary>
    private string? _lastAcceptedSessionId;

    private string? _pinnedMarkerlessKey;
    private bool _primaryAbsent;
    private string? _primaryHarnessKind;
    private string? _primaryEffectiveKind;
    private string? _primaryReportedKind;
    private string? _primaryTabKey;
    private string? _lastAcceptedHarnessSessionId;
    private string? _primaryHookedSessionId;
    /// <summary>
    /// Whether the primary harness read bound its session during this launch, so its
    /// rate limits describe the running session.
    /// </summary>
    private bool _primaryLimitsLive;
    private string? _lastCodexLimitsSignature;
    private string? _primaryHeaderTitle;
    private bool _usageRefreshInFlight;
    private bool _usageRefreshPending;

    [ObservableProperty]
    private int aheadCount;

    [ObservableProperty]
    private int behindCount;

    [ObservableProperty]
    private bool hasUpstream;

    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// Resolves the harness command line of the worktree's live terminal, or <c>null</c>
    /// when none is known.
    /// </summary>
    public Func<string, string?>? HarnessCommandResolver { get; set; }

    /// <summary>Resolves the worktree's Claude config directory, or <c>null</c> for the default dir.</summary>
    public Func<string, string?>? ClaudeConfigDirResolver { get; set; }
    /// <summary>
    /// Raised when the user asks to resume the displayed session. The host resolves which
    /// terminal page belongs to the worktree's selected terminal tab.
    /// </summary>
    public event EventHandler<ResumeSessionRequest>? ResumeSessionRequested;
    public event EventHandler<ScheduleEnterRequest>? ScheduleEnterRequested;

    /// <summary>Whether the worktree has a live terminal page — gates per-tab liveness.</summary>
    public Func<string, bool>? TerminalLivenessResolver { get; set; }

    /// <summary>Harness recorded on the worktree's live selected terminal page. Never a hint when absent.</summary>
    public Func<string, string?>? ActiveTabHarnessResolver { get; set; }

    /// <summary>
    /// Resolves when the worktree's current terminal launch began. A hook discovered before
    /// the command entered the PTY belongs to the previous harness process.
    /// </summary>
    public Func<string, DateTime?>? LaunchStartedAtResolver { get; set; }

    /// <summary>The worktree's live terminal tabs, in creation order — one usage row each.
    /// Null when the host has no terminal pool (the Review Pane) or no worktree is selected.</summary>
    public Func<string, IReadOnlyList<WorkspaceTerminalTabViewModel>>? TerminalTabsResolver { get; set; }

    /// <summary>
    /// The pending "Enter" entries. Wired by the host to the same store the badge sweep
    /// and the confirmation panel read.
    /// </summary>
    internal ScheduledEnterStore? ScheduledEnters
    {
        get => _scheduledEnters;
        set
        {
            // Assigning the same store again is a no-op, which keeps the handler from being
            // attached twice.
            if (ReferenceEquals(_scheduledEnters, value))
            {
                return;
            }

            if (_scheduledEnters is not null)
            {
                // The old store is unsubscribed, so its changes no longer repaint this panel.
                _scheduledEnters.Changed -= OnScheduledEnterChanged;
            }

            _scheduledEnters = value;
            if (value is not null)
            {
                value.Changed += OnScheduledEnterChanged;
            }
        }
    }
    public event EventHandler? ReviewChangesRequested;
    public event EventHandler? CreatePrRequested;
    public event EventHandler? RepoSkillsRequested;
    public bool ShowRepoSkillsButton => Node is not null && !Node.IsCloudWorkspace;
    public event EventHandler<RunAppRequest>? RunAppRequested;
    public string RunAppCommandText => "/run-skill-generator";

    /// <summary>
    /// A worktree whose selected terminal tab has a saved, still-mapped harness — checked
    /// against THAT harness, never "one is installed somewhere".
    /// </summary>
    public bool CanRunApp
    {
        get
        {
            var node = Node;
            if (node is not { IsAgentWorkspace: true, IsAgentWaiting: false })
            {
                return false;
            }

            // The run button needs a live terminal as well as an agent workspace that is not
            // waiting.
            if (TerminalLivenessResolver?.Invoke(node.Path) != true)
            {
                return false;
            }

            return AiHarness.ComposeRunAppCommand(
                ActiveTabHarnessResolver?.Invoke(node.Path)) is not null;
        }
    }

    [RelayCommand]
    private void RequestRunApp()
    {
        var node = Node;
        // CanRunApp is checked again at the moment of execution, because liveness may have changed
        // since the button was enabled.
        if (node is null || !CanRunApp)
        {
            return;
        }

        var command = AiHarness.ComposeRunAppCommand(ActiveTabHarnessResolver?.Invoke(node.Path));
        if (command is null)
        {
            return;
        }

        RunAppRequested?.Invoke(this, new RunAppRequest(node.Path, command));
    }

    private void RaiseRunApp()
    {
        OnPropertyChanged(nameof(CanRunApp));
    }

    /// <summary>
    /// A tab was killed or a page materialized: re-evaluate the schedule and run controls
    /// and take the primary header title from the live primary terminal.
    /// </summary>
    internal void NotifyTerminalLivenessChanged()
    {
        RaiseScheduledEnter();
        RaiseRunApp();
        var node = Row;
        if (node is not null)
        {
            var tabs = TerminalTabsResolver?.Invoke(node.Path);
            _primaryHeaderTitle = tabs?.FirstOrDefault(t => t.IsPrimary)?.Title;
            OnPropertyChanged(nameof(PrimaryHeaderTitle));
            OnPropertyChanged(nameof(ShowPrimaryHeader));
        }
    }

    /// <summary>
    /// The worktree's pending "Enter", or <c>null</c>. Read at render time —
    /// no timer — so the label holds whatever the countdown says and a
    /// cancellation from another panel is reflected on the next repaint.
    /// </summary>
    public ScheduledEnter? CurrentScheduledEnter
    {
        get
        {
            var node = Row;
            return node is null ? null : ScheduledEnters?.TryGet(node.Path);
        }
    }

    /// <summary>Whether an "Enter" is pending for the worktree.</summary>
    public bool HasScheduledEnter => CurrentScheduledEnter is not null;

    /// <summary>
    /// Whether a new "Enter" can be scheduled: the worktree has a live terminal.
    /// </summary>
    public bool CanScheduleEnter
    {
        get
        {
            var node = Row;
            return node is not null && TerminalLivenessResolver?.Invoke(node.Path) == true;
        }
    }

    /// <summary>
    /// Whether to show this module at all. The state names a pending "Enter"
    /// while one is live, the control schedules one while a terminal is live;
    /// with neither there is nothing to say and the module takes no space.
    /// </summary>
    public bool ShowScheduledEnterSection => HasScheduledEnter || CanScheduleEnter;

    /// <summary>
    /// The state line while an entry is pending: "Enter at HH:MM" and the
    /// remaining time.
    /// </summary>
    public string? ScheduledEnterText
    {
        get
        {
            var entry = CurrentScheduledEnter;
            if (entry is null)
            {
                return null;
            }

            // The due time is marked as UTC before conversion, so an unspecified kind is not taken
            // as local time.
            var local = DateTime.SpecifyKind(entry.DueUtc, DateTimeKind.Utc).ToLocalTime();
            return $"Enter at {local:HH:mm} · {FormatEta(entry.DueUtc - UtcNow())}";
        }
    }

    [RelayCommand]
    private void RequestScheduleEnter()
    {
        var node = Row;
        if (node is null)
        {
            return;
        }

        // The reset rides with the request so the form can prefill the next one.
        ScheduleEnterRequested?.Invoke(
            this, new ScheduleEnterRequest(node.Path, FiveHourResetsAt));
    }

    [RelayCommand]
    private void CancelScheduledEnter()
    {
        var node = Row;
        if (node is not null)
        {
            ScheduledEnters?.Cancel(node.Path);
        }
    }

    private void OnScheduledEnterChanged(object? sender, string dir)
    {
        var node = Row;
        // Only changes for this row's path repaint. Other worktrees' entries are ignored by
        // ordinal comparison.
        if (node is not null && string.Equals(node.Path, dir, StringComparison.Ordinal))
        {
            RaiseScheduledEnter();
        }
    }

    private void RaiseScheduledEnter()
    {
        OnPropertyChanged(nameof(CurrentScheduledEnter));
        OnPropertyChanged(nameof(HasScheduledEnter));
        OnPropertyChanged(nameof(CanScheduleEnter));
        OnPropertyChanged(nameof(ShowScheduledEnterSection));
        OnPropertyChanged(nameof(ScheduledEnterText));
    }

    [RelayCommand]
    private void RequestReviewChanges() => ReviewChangesRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void RequestCreatePr() => CreatePrRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void RequestRepoSkills() => RepoSkillsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Wired by the host to the toast service.</summary>
    internal IToastService? Toasts { get; set; }

    /// <summary>The selected worktree row — feature or primary — or <c>null</c>.</summary>
    private WorkspaceRowViewModel? Row => (WorkspaceRowViewModel?)Node ?? StandaloneSession;

    /// <summary>
    /// Harness session usage readers, keyed by harness kind. Empty until services are resolved.
    /// </summary>
    private readonly Dictionary<string, IHarnessSessionUsageReader> _harnessReaders
        = new(StringComparer.Ordinal);

    /// <summary>Marshals to the UI thread.</summary>
    internal Action<Action> UiPost { get; set; } =
        action => Avalonia.Threading.Dispatcher.UIThread.Post(action);

    /// <summary>Clock used for freshness, ages and countdowns.</summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>Time zone the rate-limit reset times and the countdown display in.</summary>
    internal TimeZoneInfo LocalZone { get; set; } = TimeZoneInfo.Local;
    [ObservableProperty]
    private OnboardingViewModel onboarding = new();

    private readonly NestedHarnessUsageCollector _nestedCollector = new();

    /// <summary>One usage card per secondary terminal tab, in tab creation order.</summary>
    public ObservableCollection<AgentSessionCardViewModel> ExtraSessions { get; } = new();

    /// <summary>
    /// Minimum interval between PR-checks reads for the same pull request.
    /// </summary>
    internal static readonly TimeSpan MinChecksRefreshInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// A review captured by the panel this close to its five-minute expiry is read again
    /// in the background, before the badge actually drops.
    /// </summary>
    internal static readonly TimeSpan ReviewRereadAge =
        WorkspaceRowViewModel.ReviewMaxAge - TimeSpan.FromSeconds(3);

    /// <summary>Resolves once the in-flight PR-checks load finishes.</summary>
    internal Task PrChecksLoad { get; private set; } = Task.CompletedTask;

    /// <summary>No selection — no properties to show (Placeholder Rule).</summary>
    public WorkspacePropertiesViewModel()
    {
    }

    /// <summary>
    /// Reads workspace detail through a scope created per load, so the service and its PTY
    /// read-model query never outlive a single request.
    /// </summary>
    public WorkspacePropertiesViewModel(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    /// <summary>
    /// Attaches the panel to a selected worktree row and reloads it. Anything that is
    /// not one of those rows — an issue, a repository, a legacy session node — clears it.
    /// </summary>
    public void SetContext(WorkspaceRowViewModel? newRow)
    {
        // Any other row type clears the panel, so issue or repository rows never show stale
        // worktree facts.
        if (newRow is not (WorktreeNodeViewModel or StandaloneSessionNodeViewModel))
        {
            newRow = null;
        }

        // Reselecting the same row keeps its loaded facts and does not subscribe to the row a
        // second time.
        if (ReferenceEquals(Row, newRow))
        {
            return;
        }

        var oldRow = Row;
        if (oldRow is not null)
        {
            // The old row is unsubscribed before any reset, so its late property changes cannot
            // raise this panel's properties for the new row.
            oldRow.PropertyChanged -= OnNodePropertyChanged;
        }

        Node = newRow as WorktreeNodeViewModel;
        StandaloneSession = newRow as StandaloneSessionNodeViewModel;
        Details = null;
        SessionDetails = null;
        _livePrMatch = null;
        PrChecks = null;
        _checksPrId = Guid.Empty;
        _lastChecksFetchUtc = default;
        Usage = null;
        Statusline = null;
        Hook = null;
        Telemetry = null;
        TelemetryLaunch = null;
        HarnessUsage = null;
        NestedUsage = null;
        _primaryNestedLimitsLive = false;
        _nestedCollector.Clear();
        Defaults = null;
        _defaultsLoaded = false;
        _launch = null;
        _promptPreview = null;
        _lastAcceptedSessionId = null;
        _pinnedMarkerlessKey = null;
        _primaryAbsent = false;
        _primaryHarnessKind = null;
        _primaryEffectiveKind = null;
        _primaryReportedKind = null;
        _primaryTabKey = null;
        // All per-session bindings are reset, so no accepted or hooked id from the previous
        // worktree can bind a read for the new one.
        _lastAcceptedHarnessSessionId = null;
        _primaryHookedSessionId = null;
        _primaryLimitsLive = false;
        _lastCodexLimitsSignature = null;
        _primaryHeaderTitle = null;
        // Cards are detached and cleared, which stops the previous worktree's countdowns.
        ClearExtraSessions();
        AheadCount = 0;
        BehindCount = 0;
        HasUpstream = false;

        if (newRow is not null)
        {
            // The subscription and the refresh come after the reset, so the first load starts from
            // an empty state.
            newRow.PropertyChanged += OnNodePropertyChanged;
            _ = RefreshAsync();
        }
    }

    /// <summary>
    /// Re-derives when the selected row's status, branch or harness changes, and refreshes
    /// the changes count and status text when those change.
    /// </summary>
    private void OnNodePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(WorkspaceRowViewModel.AgentStatus)
            or nameof(WorktreeNodeViewModel.BranchName)
            or nameof(WorkspaceRowViewModel.HarnessKind))
        {
            RaiseDerived();
            return;
        }

        if (e.PropertyName == nameof(WorkspaceRowViewModel.ReviewChangeCount))
        {
            OnPropertyChanged(nameof(ChangesCountText));
            return;
        }

        // Reconnect settles a stale status to Idle; this makes the panel say "Idle".
        if (e.PropertyName == nameof(WorkspaceRowViewModel.AgentStatusText))
        {
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>
    /// Loads worktree detail, branch ahead/behind and the hook/statusline/PTY usage facts
    /// for the selected row and raises the derived properties.
    /// </summary>
    public async Task RefreshAsync(bool throwOnError = false)
    {
        if (_scopeFactory is null)
        {
            return;
        }

        if (StandaloneSession is { } session)
        {
            await RefreshStandaloneSessionAsync(session, throwOnError);
            return;
        }

        if (Node is not { } node)
        {
            return;
        }

        IsLoading = true;
        try
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();

                var properties = scope.ServiceProvider.GetRequiredService<IWorkspacePropertiesService>();
                var gitService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();

                var details = await properties.GetAsync(node.Id);
                // Each await is followed by a selection check, so a slow read for an earlier row
                // never writes into the panel now showing another row.
                if (!ReferenceEquals(Node, node))
                {
                    return;
                }

                // A live PR match stored for this node and the same recorded branch is reapplied
                // at once. The first assignment therefore already shows the pull request resolved
                // last time, not the one for the recorded branch.
                Details = details is null
                    ? null
                    : _livePrMatch is { } match
                       && match.RepositoryId == node.Id
                       && string.Equals(match.UpstreamBranch, details.BranchName, StringComparison.Ordinal)
                        ? details with { PullRequest = match.Pull }
                        : details;

                // The PR match is re-resolved against the worktree's current git branch,
                // which can differ from the recorded one.
                if (details is not null)
                {
                    var resolved = Details;
                    string? currentBranch = null;
                    // A failing current-branch read leaves currentBranch null. The recorded
                    // branch's pull request then applies, and any stored live match is cleared
                    // below.
                    try
                    {
                        currentBranch = await gitService.GetCurrentBranchAsync(node.Id);
                    }
                    catch
                    {
                        // A worktree can be mid-merge or on a detached HEAD; the properties
                        // read still succeeded above.
                    }

                    if (!ReferenceEquals(Node, node))
                    {
                        return;
                    }

                    // A failed lookup keeps a previously resolved match; only a completed
                    // lookup replaces it.
                    WorkspacePrInfo? livePull = details.PullRequest;
                    bool matchReached = true;
                    // A branch lookup happens only when git reports a non-blank branch that
                    // differs from the recorded one. Matching or unknown branches use the recorded
                    // pull request.
                    if (!string.IsNullOrWhiteSpace(currentBranch) && !string.Equals(currentBranch, details.BranchName, StringComparison.Ordinal))
                    {
                        try
                        {
                            livePull = await properties.FindPrForBranchAsync(node.RepositoryId, currentBranch);
                            // The match is stored under the recorded branch. The next refresh can
                            // then reapply it before the lookup finishes again.
                            _livePrMatch = (node.Id, details.BranchName, livePull);
                        }
                        catch
                        {
                            // When a lookup fails, the Details assigned above stand. This may be a
                            // previously reapplied match.
                            matchReached = false;
                        }

                        if (!ReferenceEquals(Node, node))
                        {
                            return;
                        }
                    }
                    else
                    {
                        _livePrMatch = null;
                    }

                    // Details are replaced only when this pass's object is still current and the
                    // pull request really differs. Record equality avoids raising every derived
                    // property for an unchanged pull request.
                    if (matchReached && ReferenceEquals(Details, resolved) && !Equals(resolved!.PullRequest, livePull))
                    {
                        Details = resolved with { PullRequest = livePull };
                    }
                }

                if (Details?.PullRequest is { } pullRequest)
                {
                    // A new pull request id resets both the checks and the throttle. Checks from
                    // the previous pull request are never shown under the new one.
                    if (pullRequest.Id != _checksPrId)
                    {
                        // A different (or re-resolved) pull request: drop the previous
                        // pull's checks and let the next read repopulate them.
                        _checksPrId = pullRequest.Id;
                        PrChecks = null;
                        _lastChecksFetchUtc = default;
                    }

                    // The throttle allows one checks read per pull request every
                    // MinChecksRefreshInterval. The default timestamp makes the first read always
                    // run. For example, after a read at 12:00:00, a refresh at 12:00:30 skips the
                    // read and one at 12:01:00 reads again.
                    if (UtcNow() - _lastChecksFetchUtc >= MinChecksRefreshInterval)
                    {
                        // The fetch time is stamped before the load starts, so refreshes arriving
                        // during a slow load do not start duplicate reads.
                        _lastChecksFetchUtc = UtcNow();
                        // Every load takes a fresh ticket number. A load that finishes after a
                        // newer one has started is discarded even when the pull request id is the
                        // same.
                        PrChecksLoad = LoadPrChecksAsync(node, pullRequest.Id, ++_checksLoadSequence);
                    }
                }
                else
                {
                    // Without a pull request, the checks and their id are cleared. A pull request
                    // that reappears later therefore counts as new and bypasses the throttle.
                    _checksPrId = Guid.Empty;
                    PrChecks = null;
                }

                try
                {
                    var counts = await gitService.GetAheadBehindAsync(node.Id);
                    // The selection is checked before the counts are applied, and again in the
                    // failure branch, so neither outcome touches a newly selected row.
                    if (!ReferenceEquals(Node, node))
                    {
                        return;
                    }

                    AheadCount = counts.Ahead;
                    BehindCount = counts.Behind;
                    HasUpstream = counts.HasUpstream;
                }
                catch
                {
                    // No upstream — nothing to count against.
                    if (!ReferenceEquals(Node, node))
                    {
                        return;
                    }

                    AheadCount = 0;
                    BehindCount = 0;
                    HasUpstream = false;
                }

                // A primary has no review cache; unknown or nearly expired observations
                // are read again.
                if (!node.IsPrimary
                    && (!node.ReviewChangeCount.HasValue
                        || (node.ReviewObservedAtUtc is { } observedAt
                            && UtcNow() - observedAt >= ReviewRereadAge)))
                {
                    // The token from BeginReviewRead travels back with the result to ApplyReview.
                    // The row can then match this result to the read that produced it.
                    var read = node.BeginReviewRead();
                    try
                    {
                        node.ApplyReview(await gitService.GetWorkspaceReviewAsync(node.Id), read, UtcNow());
                    }
                    catch
                    {
                        // An unreadable worktree (mid-merge, detached HEAD) leaves the
                        // count unknown: the badge renders no changes number.
                    }
                }

                // Defaults are re-read with the usage facts on a full refresh.
                _defaultsLoaded = false;
                await RefreshUsageAsync();
            }
            catch
            {
                // A failure anywhere in the load is swallowed unless the caller asked for it to be
                // rethrown. Facts already assigned before the failure stay on screen.
                if (throwOnError)
                {
                    throw;
                }
                // Facts may be partial.
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Refreshes a standalone harness session row: its persisted details, then its usage facts.
    /// </summary>
    private async Task RefreshStandaloneSessionAsync(StandaloneSessionNodeViewModel session, bool throwOnError)
    {
        IsLoading = true;
        try
        {
            using (var scope = _scopeFactory?.CreateScope())
            {
                if (scope is null)
                {
                    return;
                }

                var properties = scope.ServiceProvider.GetRequiredService<IWorkspacePropertiesService>();
                var details = await properties.GetStandaloneSessionAsync(session.Id);
                // The standalone path checks Row rather than Node, because a standalone session
                // leaves Node null.
                if (!ReferenceEquals(Row, session))
                {
                    return;
                }

                SessionDetails = details;
            }

            // Defaults are re-read with the usage facts.
            _defaultsLoaded = false;
            await RefreshUsageAsync();
        }
        catch
        {
            if (throwOnError)
            {
                throw;
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Loads the pull request's CI checks and applies them only while the owning row
    /// still shows that pull request.
    /// </summary>
    private async Task LoadPrChecksAsync(WorktreeNodeViewModel node, Guid prId, int ticket)
    {
        if (_scopeFactory is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var prService = scope.ServiceProvider.GetRequiredService<IPrService>();
            var checks = await prService.GetPrChecksAsync(prId);
            // A result is applied only when three things still hold: the same row is selected, the
            // same pull request is shown, and no newer load has begun.
            if (!ReferenceEquals(Node, node) || _checksPrId != prId || ticket != _checksLoadSequence)
            {
                return;
            }

            PrChecks = checks;
        }
        catch
        {
            // Checks remain absent; the PR row still renders.
        }
    }

    /// <summary>
    /// Called every ~3 s by the view's timer while the Properties surface is visible.
    /// Re-reads the usage facts every tick and runs the full refresh every tenth tick,
    /// plus a cheap schedule-state repaint every tick.
    /// </summary>
    public async Task RefreshTickAsync()
    {
        if (Row is null)
        {
            return;
        }

        // Full refresh every tenth tick (~30 s).
        if (++_tickCount % 10 == 0)
        {
            await RefreshAsync();
        }
        else
        {
            await RefreshUsageAsync();
        }

        // Repaint the schedule state so the countdown stays current.
        RaiseScheduledEnter();

        // The waiting flag can clear without a terminal liveness event; re-evaluate
        // the run button on every tick.
        RaiseRunApp();
    }

    /// <inheritdoc cref="RefreshUsageAsync(string?)"/>
    public Task RefreshUsageAsync() => RefreshUsageAsync(onlyTabKey: null);

    /// <summary>
    /// Re-reads every agent session fact <b>without</b> the git and forge work
    /// <see cref="RefreshAsync(bool)"/> does: the ~3 s tick calls this instead, using the
    /// per-tab state those watchers maintain.
    /// </summary>
    /// <param name="onlyTabKey">
    /// The one terminal tab whose fact changed, or <see langword="null"/> for all of
    /// them. A pass for an extra tab leaves the primary row untouched.
    /// </param>
    private async Task RefreshUsageAsync(string? onlyTabKey)
    {
        // Captured once: a selection change while awaiting must not apply this node's facts
        // to the next one.
        if (Row is not { } node)
        {
            return;
        }

        // One pass at a time. A pass that lands while one is running records that facts
        // changed and is re-read once when the running pass finishes.
        if (_usageRefreshInFlight)
        {
            _usageRefreshPending = true;
            return;
        }

        _usageRefreshInFlight = true;
        try
        {
            do
            {
                _usageRefreshPending = false;
                await RefreshUsageCoreAsync(node, onlyTabKey);

                // A re-read covers every tab.
                onlyTabKey = null;
            }
            while (_usageRefreshPending && ReferenceEquals(Row, node));
        }
        catch
        {
            // Usage refresh is best-effort; the next tick tries again.
        }
        finally
        {
            // The in-flight flag is cleared even when a pass throws. Without this, every later
            // tick would only set the pending flag and usage would never refresh again.
            _usageRefreshInFlight = false;
        }
    }

    private async Task RefreshUsageCoreAsync(WorkspaceRowViewModel node, string? onlyTabKey)
    {
        ResolveServices();

        // The worktree's live terminal tabs, in creation order — one usage row
        // each. A host without a terminal pool (the Review Pane) reports none.
        var tabs = TerminalTabsResolver?.Invoke(node.Path)
                   ?? (IReadOnlyList<WorkspaceTerminalTabViewModel>)[];
        var primaryTab = tabs.FirstOrDefault(t => t.IsPrimary);
        var tabKeys = tabs.Select(t => t.Key).ToArray();
        var sessions = _usageStore?.GetSessions(node.Path, tabKeys)
                       ?? (IReadOnlyList<AgentSessionUsage>)[];

        // Only a key naming a non-primary tab skips the primary pass. A key for the primary tab,
        // or a key for a tab that is no longer open, refreshes the primary as usual.
        var targetsExtra = onlyTabKey is not null
                           && tabs.Any(t => !t.IsPrimary
                                            && string.Equals(t.Key, onlyTabKey, StringComparison.Ordinal));

        // The primary counts as absent only when tabs exist and none of them is primary. With no
        // tabs at all, as in a host without a terminal pool, the primary is still read from
        // unkeyed sessions.
        _primaryAbsent = tabs.Count > 0 && primaryTab is null;
        // Kind precedence is the tab's harness, then the row's harness, then the kind parsed from
        // the recorded command.
        _primaryHarnessKind = primaryTab?.HarnessKind ?? node.HarnessKind ?? _launch?.Kind;
        _primaryHeaderTitle = primaryTab?.Title;

        // A tab is matched to its session by key first; otherwise an unkeyed session
        // stands in for the primary tab.
        var primarySession = _primaryAbsent ? null : PickPrimarySession(primaryTab, sessions);

        // A different primary tab key means a different terminal. The reported kind, the hooked id
        // and the accepted harness id learned from the previous tab are dropped, so none of them
        // binds the new tab's read.
        if (primaryTab is not null && !string.Equals(primaryTab.Key, _primaryTabKey, StringComparison.Ordinal))
        {
            _primaryTabKey = primaryTab.Key;
            _primaryReportedKind = null;
            _primaryHookedSessionId = null;
            _lastAcceptedHarnessSessionId = null;
        }
        // The kind the session itself reported beats the tab's recorded kind, because a tab can
        // run another harness than the one it was opened with.
        var reportedKind = _primaryReportedKind ?? _primaryHarnessKind;
        // A session exposed under no tab belongs to whichever kind it reports: pinning it to
        // this tab would show it under a tab of another harness.
        if (primarySession is { TabId: null } orphan)
        {
            // An unkeyed session whose reported kind differs from the primary's is dropped rather
            // than shown under the wrong harness.
            if (!AgentCardFacts.SameHarness(AgentCardFacts.ReportedKind(orphan.Hook, orphan.Statusline), reportedKind))
            {
                primarySession = null;
            }
        }
        else if (AgentCardFacts.ReportedKind(primarySession?.Hook, primarySession?.Statusline) is { } revealed)
        {
            _primaryReportedKind = revealed;
            reportedKind = revealed;
        }
        _primaryEffectiveKind = _primaryAbsent
            ? null
            : AgentCardFacts.EffectiveKind(primarySession?.Hook, primarySession?.Statusline, reportedKind);

        var usesClaudeTiers = AgentCardFacts.UsesClaudeTiers(_primaryEffectiveKind ?? _primaryHarnessKind);
        var configDir = ClaudeReadConfigDir;
        // Defaults are worktree-wide and read once per selection unless a config
        // directory applies — readable even with no hook, statusline, or terminal session.
        if (_inspector is not null && usesClaudeTiers && !_primaryAbsent)
        {
            // Defaults are cached per selection only while no config directory applies. With a
            // config directory, they are re-read on every pass so that a profile switch shows up.
            var defaults = _defaultsLoaded && configDir is null
                ? Defaults
                : await _inspector.GetDefaultsAsync(configDir);
            // The selection may have changed during the await. Facts for the old row are discarded
            // rather than applied to the new one.
            if (!ReferenceEquals(Row, node))
            {
                return;
            }

            Defaults = defaults;
            _defaultsLoaded = true;
        }
        else if (!usesClaudeTiers)
        {
            // No stale Claude profile line survives a non-Claude primary.
            Defaults = null;
            _defaultsLoaded = false;
        }

        if (!targetsExtra)
        {
            await RefreshPrimaryAsync(node, primaryTab, primarySession, tabs, sessions, usesClaudeTiers, configDir);
        }

        if (!ReferenceEquals(Row, node))
        {
            return;
        }

        await RefreshExtraSessionsAsync(node, tabs, sessions, primarySession, onlyTabKey, configDir);

        if (!ReferenceEquals(Row, node))
        {
            return;
        }

        // Observation flips freshness without a property change on the snapshot.
        var lastFreshStatusline = FreshStatusline is not null;
        // Freshness can lapse as time passes while the snapshot itself stays unchanged. Only a
        // flip triggers the full re-raise; otherwise just the card-level flags are raised.
        if (lastFreshStatusline != _lastStatuslineFresh)
        {
            _lastStatuslineFresh = lastFreshStatusline;
            RaiseDerived();
        }
        else
        {
            OnPropertyChanged(nameof(ShowPrimaryHeader));
            OnPropertyChanged(nameof(PrimaryHeaderTitle));
            OnPropertyChanged(nameof(ShowAgentSection));
            // The card set may have changed without any primary fact changing.
            OnPropertyChanged(nameof(HasRows));
            OnPropertyChanged(nameof(AgentHeadingText));
            OnPropertyChanged(nameof(AgentHeadingTooltip));
            OnPropertyChanged(nameof(AgentHeadingHarnessKind));
            OnPropertyChanged(nameof(ShowUsageGroup));
            OnPropertyChanged(nameof(HasSessionFactsAboveLimits));
            OnPropertyChanged(nameof(ShowAgentCard));
        }

        // The Codex limit rows depend on every card; raise them only when their rendered
        // content changed.
        var signature = CodexLimitsSignature();
        if (!string.Equals(signature, _lastCodexLimitsSignature, StringComparison.Ordinal))
        {
            _lastCodexLimitsSignature = signature;
            RaiseLimitRows();
        }
    }

    /// <summary>
    /// The session owning the primary tab: the session keyed to that tab; otherwise the
    /// markerless session chosen on earlier refreshes while it is still fresh; otherwise
    /// the first markerless session.
    /// </summary>
    private AgentSessionUsage? PickPrimarySession(
        WorkspaceTerminalTabViewModel? primaryTab,
        IReadOnlyList<AgentSessionUsage> sessions)
    {
        AgentSessionUsage? keyed = null;
        if (primaryTab is not null)
        {
            keyed = sessions.FirstOrDefault(s => string.Equals(s.TabId, primaryTab.Key, StringComparison.Ordinal));
        }

        if (keyed is not null)
        {
            // A keyed match clears the markerless pin. If the key later disappears, an old
            // markerless choice is then not revived on the strength of the stale pin.
            _pinnedMarkerlessKey = null;
            return keyed;
        }

        // Sessions with a null TabId are the only candidates here. A session keyed to any tab,
        // even a closed one, never stands in for the primary.
        var markerless = sessions.Where(s => s.TabId is null).ToList();
        var pinned = markerless.FirstOrDefault(
            s => string.Equals(s.SessionKey, _pinnedMarkerlessKey, StringComparison.Ordinal));
        // The pinned markerless session stays chosen while its LastSeenUtc is within
        // StatuslineFreshness of now. Once it goes stale, the first markerless session wins, and
        // the pin moves to that session. The pin becomes null when there are no markerless
        // sessions at all.
        AgentSessionUsage? chosen = pinned is not null && UtcNow() - pinned.LastSeenUtc <= StatuslineFreshness
            ? pinned
            : markerless.FirstOrDefault();
        _pinnedMarkerlessKey = chosen?.SessionKey;
        return chosen;
    }

    /// <summary>Refreshes the primary tab's session-derived fields from its session.</summary>
    private async Task RefreshPrimaryAsync(
        WorkspaceRowViewModel node,
        WorkspaceTerminalTabViewModel? primaryTab,
        AgentSessionUsage? session,
        IReadOnlyList<WorkspaceTerminalTabViewModel> tabs,
        IReadOnlyList<AgentSessionUsage> sessions,
        bool usesClaudeTiers,
        string? configDir)
    {
        // No live primary tab: no session-derived fact survives.
        if (_primaryAbsent)
        {
            Hook = null;
            Statusline = null;
            // With no live primary tab, every session-derived fact is cleared, along with the
            // markerless pin.
            Usage = null;
            Telemetry = null;
            TelemetryLaunch = null;
            HarnessUsage = null;
            _primaryLimitsLive = false;
            NestedUsage = null;
            _primaryNestedLimitsLive = false;
            _pinnedMarkerlessKey = null;
            return;
        }

        // The hook is kept for any kind. Only the statusline is restricted to Claude-tier
        // harnesses.
        Hook = session?.Hook;
        // Frames from another harness are discarded here, so no downstream reader
        // needs to re-check kind.
        Statusline = usesClaudeTiers ? session?.Statusline : null;

        if (!usesClaudeTiers)
        {
            Usage = null;
            Telemetry = null;
            TelemetryLaunch = null;
            NestedUsage = null;
            _primaryNestedLimitsLive = false;
            await RefreshPrimaryHarnessAsync(node, primaryTab, session, tabs, sessions);
            return;
        }

        HarnessUsage = null;
        _primaryLimitsLive = false;
        // When the worktree's current terminal launch began, or null when unknown.
        var primaryLaunchStartedAt = LaunchStartedAtResolver?.Invoke(node.Path);
        // Without an inspector, no transcript can be checked against the claimed session. The
        // transcript-derived facts are cleared and only the spawned-session usage is read.
        if (_inspector is null)
        {
            // Without an inspector no transcript can be validated; only the nested usage is read.
            Usage = null;
            Telemetry = null;
            TelemetryLaunch = null;
            await RefreshPrimaryNestedAsync(
                node, primaryTab, FreshStatusline?.SessionId ?? Hook?.SessionId ?? LiveResumeSessionId, primaryLaunchStartedAt);
            return;
        }

        var pinnedTranscript = Hook?.TranscriptPath ?? Statusline?.TranscriptPath;
        var usage = await _inspector.GetLatestSessionAsync(node.Path, pinnedTranscript, configDir);
        if (!ReferenceEquals(Row, node))
        {
            return;
        }

        // The claimed id comes from a fresh statusline, then the hook, then the resume id of the
        // live launch.
        var claimedSessionId = FreshStatusline?.SessionId ?? Hook?.SessionId ?? LiveResumeSessionId;
        // A transcript that does not belong to the claimed session is dropped rather than shown.
        // The last accepted id decides between equally fresh sessions.
        if (AgentCardFacts.TranscriptBelongsToSession(
                usage, pinnedTranscript, claimedSessionId, primaryLaunchStartedAt, _lastAcceptedSessionId))
        {
            Usage = usage;
            // The accepted id is kept across passes, so the panel stays on the same session when
            // two sessions cover the worktree equally.
            _lastAcceptedSessionId = usage.SessionId;
        }
        else
        {
            Usage = null;
        }

        // Telemetry is looked up by the claimed id before the accepted transcript's id. A rejected
        // transcript therefore never names the telemetry session.
        var telemetry = ResolveTelemetry(primaryTab?.Key, claimedSessionId, Usage);
        Telemetry = telemetry.Session;
        TelemetryLaunch = telemetry.Launch;
        await RefreshPrimaryNestedAsync(
            node, primaryTab, claimedSessionId ?? Usage?.SessionId, primaryLaunchStartedAt);
    }

    /// <summary>
    /// The spawn-tool usage of the primary harness's session, and whether its limits telling
    /// is current.
    /// </summary>
    private async Task RefreshPrimaryNestedAsync(
        WorkspaceRowViewModel node,
        WorkspaceTerminalTabViewModel? primaryTab,
        string? sessionId,
        DateTime? launchStartedAt)
    {
        var nested = await ReadNestedAsync(node.Path, sessionId);
        if (!ReferenceEquals(Row, node))
        {
            return;
        }

        // Spawned-session limits are live only while a primary tab exists. The Review Pane host
        // never reports them as current.
        _primaryNestedLimitsLive = primaryTab is not null && NestedLimitsLive(nested, launchStartedAt);
        NestedUsage = nested;
    }

    /// <summary>
    /// The usage of the sessions spawned below <paramref name="parentSessionId"/>, or
    /// <see langword="null"/> when it spawned none or no Codex reader is available.
    /// </summary>
    private async Task<NestedHarnessUsage?> ReadNestedAsync(string worktreePath, string? parentSessionId)
    {
        if (string.IsNullOrWhiteSpace(parentSessionId)
            || _usageStore is null
            || !_harnessReaders.TryGetValue("codex", out var reader))
        {
            return null;
        }

        var spawned = _usageStore.GetNestedSessions(parentSessionId);
        return spawned.Count == 0
            ? null
            : await _nestedCollector.CollectAsync(reader, worktreePath, spawned, UtcNow());
    }

    /// <summary>
    /// Whether a spawn-tool sum's limits observation happened during this launch. A sum
    /// with no reading is not live; once the active tab's launch time is known, readings
    /// from earlier processes are ended sessions.
    /// </summary>
    private static bool NestedLimitsLive(NestedHarnessUsage? nested, DateTime? launchStartedAtUtc) =>
        nested?.RateLimitsAtUtc is { } at && (launchStartedAtUtc is not { } started || at >= started);

    /// <summary>
    /// Refreshes the primary harness row from its effective harness's transcript reader,
    /// through the hook-id → transcript-path → resume-id cascade.
    /// </summary>
    private async Task RefreshPrimaryHarnessAsync(
        WorkspaceRowViewModel node,
        WorkspaceTerminalTabViewModel? primaryTab,
        AgentSessionUsage? session,
        IReadOnlyList<WorkspaceTerminalTabViewModel> tabs,
        IReadOnlyList<AgentSessionUsage> sessions)
    {
        // The effective kind — not the tab's — picks the reader: a tab can host a session
        // of another harness than the one it was opened for.
        var kind = _primaryEffectiveKind;
        // The reader is chosen by the effective kind. When that kind has no reader, the harness
        // usage is cleared rather than left from an earlier kind.
        if (kind is null || !_harnessReaders.TryGetValue(kind, out var reader))
        {
            HarnessUsage = null;
            _primaryLimitsLive = false;
            return;
        }

        var launchStartedAt = LaunchStartedAtResolver?.Invoke(node.Path);
        var read = await ReadHarnessSessionAsync(
            reader, node.Path, session?.Hook, LiveResumeSessionId,
            live: primaryTab is not null, launchStartedAt,
            _lastAcceptedHarnessSessionId, _primaryHookedSessionId,
            mayLocate: primaryTab is null || IsSoleUnpinnedTab(primaryTab, kind, tabs, sessions, session),
            keepAccepted: true,
            claimed: ClaimedSessionIds(primaryTab?.Key, tabs, sessions, session));
        if (!ReferenceEquals(Row, node))
        {
            return;
        }

        _primaryHookedSessionId = read.HookedSessionId;
        var found = read.Usage;
        if (found is not null)
        {
            // Only a found session replaces the accepted id. A miss keeps the last accepted id so
            // it can be reused by the next read.
            _lastAcceptedHarnessSessionId = found.SessionId;
        }
        _primaryLimitsLive = read.LimitsLive;
        HarnessUsage = read.Usage;
    }

    /// <summary>
    /// Reads one harness session by the same precedence on every card: its hook id,
    /// its hook transcript path, then its resumed id, then locating the one session
    /// running in the worktree. OpenCode's boot id is never a query.
    /// </summary>
    private static async Task<HarnessRead> ReadHarnessSessionAsync(
        IHarnessSessionUsageReader reader,
        string worktreePath,
        HookSnapshot? hook,
        string? resumeSessionId,
        bool live,
        DateTime? launchStartedAtUtc,
        string? lastAcceptedSessionId,
        string? hookedSessionId,
        bool mayLocate,
        bool keepAccepted,
        IReadOnlyCollection<string> claimed)
    {
        // A hook of another harness is ignored by this reader entirely. Its id and path never
        // become a query for this reader's transcript store.
        var hookIsThisHarness = hook is not null
            && string.Equals(hook.AgentKind, reader.HarnessKind, StringComparison.Ordinal);
        var hookId = hookIsThisHarness ? UsableSessionId(hook!.SessionId) : null;
        // An empty transcript path is treated the same as no path. It never reaches the reader as
        // a query.
        var hookPath = hookIsThisHarness ? hook!.TranscriptPath is { Length: > 0 } p ? p : null : null;

        // A hook of this harness binds the read by its id or transcript path.
        HarnessSessionUsage? usage;
        bool bySessionId;
        if (hookId is not null || hookPath is not null)
        {
            usage = await reader.ReadAsync(new HarnessUsageQuery(worktreePath, hookId, hookPath));

            // A hook without an id of its own must not erase the binding that found it.
            hookedSessionId = hookId ?? usage?.SessionId ?? hookedSessionId;
            bySessionId = true;
        }
        else
        {
            var resumed = UsableSessionId(resumeSessionId);
            if (resumed is not null)
            {
                usage = await reader.ReadAsync(new HarnessUsageQuery(worktreePath, resumed));
                // A resumed id counts as a fresh binding only for a live tab, and only when it
                // differs from the id a hook already bound. A resume id equal to the hooked id
                // adds nothing new, so its rate limits are not claimed for this launch on that
                // basis.
                bySessionId = live && !string.Equals(resumed, hookedSessionId, StringComparison.Ordinal);
            }
            else if (hookIsThisHarness && AiHarness.IsOpenCodeBootSessionId(hook!.SessionId))
            {
                // A boot session locates and binds nothing.
                usage = null;
                bySessionId = false;
            }
            else if (!mayLocate)
            {
                // Another tab may own the worktree's session; only a previously accepted
                // binding is read again.
                if (keepAccepted && lastAcceptedSessionId is { } accepted)
                {
                    usage = await reader.ReadAsync(new HarnessUsageQuery(worktreePath, accepted));
                }
                else
                {
                    usage = null;
                }
                bySessionId = false;
            }
            else
            {
                // No id is known: locate the one unclaimed session running in the worktree.
                var located = await reader.ReadAsync(new HarnessUsageQuery(worktreePath, ExcludedIds: claimed));
                // A located session must still date from this launch. The previously accepted id
                // is offered as a fallback only when the caller keeps accepted bindings.
                var belongs = located is not null
                              && AgentCardFacts.SessionBelongsToLaunch(
                                  located.SessionId, located.SourcePath, located.LastEventUtc, null, null,
                                  launchStartedAtUtc, lastAcceptedSessionId: keepAccepted ? lastAcceptedSessionId : null);
                usage = belongs ? located : null;
                bySessionId = belongs && live
                              && !string.Equals(located!.SessionId, hookedSessionId, StringComparison.Ordinal);
            }
        }

        // Limits are live only when three things hold: the session was bound by id, the read
        // reported a limits time, and that time is at or after the launch start. When the launch
        // start is unknown, any reported time is accepted. With a launch at 10:00, limits stamped
        // 09:58 are not live and limits stamped 10:01 are.
        bool limitsLive =
            bySessionId
            && usage?.RateLimitsAtUtc is { } limitsAt
            && (launchStartedAtUtc is not { } started || limitsAt >= started);
        return new HarnessRead(usage, limitsLive, hookedSessionId);
    }

    /// <summary>
    /// A session id, or <see langword="null"/> when it is blank or OpenCode's
    /// boot id — which no reader can use and which must not occupy any slot.
    /// </summary>
    private static string? UsableSessionId(string? id) =>
        string.IsNullOrWhiteSpace(id) || AiHarness.IsOpenCodeBootSessionId(id) ? null : id;

    /// <summary>
    /// The session id the tab's own harness command resumes, or <see langword="null"/>
    /// when the tab starts a fresh session. For the primary tab the live PTY resume id is
    /// its authority.
    /// </summary>
    private string? ResumeSessionIdOf(WorkspaceTerminalTabViewModel tab) => tab.IsPrimary
        ? LiveResumeSessionId
        : HarnessCommandParser.Parse(tab.ExplicitStartup?.Command)?.ResumeSessionId;

    /// <summary>
    /// The harness a tab shows — the session's facts over the card's recorded kind over
    /// the tab's own harness.
    /// </summary>
    private string? EffectiveKindOf(
        WorkspaceTerminalTabViewModel tab, AgentSessionUsage? session) =>
        AgentCardFacts.EffectiveKind(
            session?.Hook,
            session?.Statusline,
            (tab.IsPrimary
                 ? _primaryReportedKind
                 : ExtraSessions.FirstOrDefault(c =>
                       string.Equals(c.TabKey, tab.Key, StringComparison.Ordinal))?.Snapshot.ReportedKind)
            ?? tab.HarnessKind);

    /// <summary>
    /// Whether <paramref name="tab"/> is the only tab of <paramref name="kind"/> without
    /// a hook id, transcript path or resume id of its own — only then may it locate the
    /// worktree's session.
    /// </summary>
    private bool IsSoleUnpinnedTab(
        WorkspaceTerminalTabViewModel tab, string kind,
        IReadOnlyList<WorkspaceTerminalTabViewModel> tabs,
        IReadOnlyList<AgentSessionUsage> sessions,
        AgentSessionUsage? primarySession)
    {
        foreach (var other in tabs)
        {
            // The tab is compared both by instance and by key, so a rebuilt view model for the
            // same tab is not mistaken for a competitor.
            if (ReferenceEquals(other, tab) || string.Equals(other.Key, tab.Key, StringComparison.Ordinal))
            {
                continue;
            }

            var otherSession = other.IsPrimary
                ? primarySession
                : sessions.FirstOrDefault(s => string.Equals(s.TabId, other.Key, StringComparison.Ordinal));
            if (!string.Equals(EffectiveKindOf(other, otherSession), kind, StringComparison.Ordinal))
            {
                continue;
            }

            // Another tab that has its own hook id, transcript path or resume id owns its session.
            // It therefore does not block this tab from locating.
            if (UsableSessionId(otherSession?.Hook?.SessionId) is not null
                || otherSession?.Hook?.TranscriptPath is { Length: > 0 }
                || UsableSessionId(ResumeSessionIdOf(other)) is not null)
            {
                continue;
            }

            // Any other unpinned tab of the same kind could own the worktree's one session.
            // Locating is then refused, so that the two tabs do not show the same session.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every session id the worktree's other tabs and cards already own — a harness session is
    /// single-reader, so no tab may attach to one another holds.
    /// </summary>
    private HashSet<string> ClaimedSessionIds(
        string? ownTabKey,
        IReadOnlyList<WorkspaceTerminalTabViewModel> tabs,
        IReadOnlyList<AgentSessionUsage> sessions,
        AgentSessionUsage? ownSession)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var session in sessions)
        {
            // The tab's own session is skipped, so the tab never blocks its own hooked id.
            if (ReferenceEquals(session, ownSession))
            {
                continue;
            }

            if (UsableSessionId(session.Hook?.SessionId) is { } hooked)
            {
                ids.Add(hooked);
            }
        }

        foreach (var tab in tabs)
        {
            if (string.Equals(tab.Key, ownTabKey, StringComparison.Ordinal))
            {
                continue;
            }
            if (UsableSessionId(ResumeSessionIdOf(tab)) is { } resumed)
            {
                ids.Add(resumed);
            }
        }

        // A non-primary tab also treats the session the primary row shows as claimed. The primary
        // itself does not add its own shown session.
        if (ownTabKey is not null && !tabs.Any(t => t.IsPrimary && string.Equals(t.Key, ownTabKey, StringComparison.Ordinal)))
        {
            if (HarnessUsage?.SessionId is { } primaryShown)
            {
                ids.Add(primaryShown);
            }
        }

        foreach (var card in ExtraSessions)
        {
            if (string.Equals(card.TabKey, ownTabKey, StringComparison.Ordinal))
            {
                continue;
            }

            // Cards show ids from the previous pass. A card not yet refreshed in this pass still
            // holds its claim.
            if (card.Snapshot.HarnessUsage?.SessionId is { } otherShown)
            {
                ids.Add(otherShown);
            }
        }

        return ids;
    }
    /// <summary>
    /// The exact telemetry for one tab: its launch record, and the session named by the
    /// known id, else by the transcript's id.
    /// </summary>
    private (ClaudeTelemetrySession? Session, ClaudeTelemetryLaunch? Launch) ResolveTelemetry(
        string? tabKey, string? knownSessionId, ClaudeSessionUsage? usage)
    {
        if (_telemetryStore is not { } store)
        {
            return (null, null);
        }

        var launch = tabKey is null ? null : store.GetLaunchForTab(tabKey);
        // A blank known id falls back to the transcript's id. When neither is usable, no session
        // telemetry is looked up, but the launch record still is.
        var sessionId = !string.IsNullOrEmpty(knownSessionId)
            ? knownSessionId
            : (usage?.SessionId is { Length: > 0 } id ? id : null);
        return (sessionId is null ? null : store.GetSession(sessionId), launch);
    }

    /// <summary>
    /// Builds and merges every secondary terminal tab's usage row.
    /// </summary>
    private async Task RefreshExtraSessionsAsync(
        WorkspaceRowViewModel node,
        IReadOnlyList<WorkspaceTerminalTabViewModel> tabs,
        IReadOnlyList<AgentSessionUsage> sessions,
        AgentSessionUsage? primarySession,
        string? onlyTabKey,
        string? configDir)
    {
        var desired = new List<AgentSessionCardViewModel>();
        foreach (var tab in tabs)
        {
            // A secondary tab gets a card only when its harness is a preset harness or a session
            // is keyed to it. Plain shell tabs with no session show nothing.
            if (tab.IsPrimary
                                     || !(AgentCardFacts.IsPresetHarness(tab.HarnessKind)
                                          || sessions.FirstOrDefault(
                                              s => string.Equals(s.TabId, tab.Key, StringComparison.Ordinal)) is not null))
            {
                continue;
            }

            var session = sessions.FirstOrDefault(
                s => string.Equals(s.TabId, tab.Key, StringComparison.Ordinal));

            // Reuse the tab's existing card so its countdown and wiring survive the pass.
            var card = ExtraSessions.FirstOrDefault(
                c => string.Equals(c.TabKey, tab.Key, StringComparison.Ordinal));
            var created = card is null;
            // The card's clock delegates to this panel's UtcNow at call time, so a clock swapped
            // later also reaches existing cards.
            card ??= new AgentSessionCardViewModel(tab) { UtcNow = () => UtcNow(), LocalZone = LocalZone };
            desired.Add(card);

            // A pass about one tab never re-reads another's files.
            if (!created && onlyTabKey is not null
                          && !string.Equals(onlyTabKey, tab.Key, StringComparison.Ordinal))
            {
                continue;
            }

            var explicitStartup = tab.ExplicitStartup;
            var launch = HarnessCommandParser.Parse(explicitStartup?.Command);
            var hook = session?.Hook;
            // A kind the session once reported is remembered on the card. The card keeps its
            // harness between reports.
            var reportedKind = AgentCardFacts.ReportedKind(hook, session?.Statusline)
                               ?? card.Snapshot.ReportedKind;
            var kind = AgentCardFacts.EffectiveKind(
                hook, session?.Statusline, reportedKind ?? tab.HarnessKind);
            var usesClaudeTiers = AgentCardFacts.UsesClaudeTiers(kind);
            // Frames from another harness are discarded, so no downstream reader
            // re-checks the kind.
            var statusline = usesClaudeTiers ? session?.Statusline : null;

            // Keyed by tab: the session knows which tab's shell started it.
            ClaudeSessionUsage? tabSession = null;
            var pinnedTranscript = hook?.TranscriptPath ?? statusline?.TranscriptPath;
            var known = AgentCardFacts.Fresh(statusline, UtcNow())?.SessionId ?? hook?.SessionId;
            // A Claude transcript is read only when the hook or statusline pins a transcript path.
            // There is no worktree-wide guessing for extra tabs.
            if (_inspector is not null && usesClaudeTiers && pinnedTranscript is not null)
            {
                tabSession = await _inspector.GetLatestSessionAsync(node.Path, pinnedTranscript, configDir);
                if (!ReferenceEquals(Row, node))
                {
                    return;
                }

                // The tab list is read again after the await. A tab closed during the read is
                // dropped from the desired set instead of being merged back in.
                if (TerminalTabsResolver is { } liveTabs && !liveTabs(node.Path).Contains(tab))
                {
                    // The read straddled the tab's close: merging now would reinsert the
                    // card the close just removed.
                    desired.Remove(card);
                    continue;
                }

                // Dated against the tab's launch, with the card's accepted session as
                // fallback binding.
                if (!AgentCardFacts.TranscriptBelongsToSession(
                        tabSession, pinnedTranscript, known, tab.StartedAtUtc, card.Snapshot.AcceptedSessionId))
                {
                    tabSession = null;
                }
            }

            HarnessSessionUsage? harness = null;
            bool limitsLive = false;
            var hookedSessionId = card.Snapshot.HookedSessionId;
            if (!usesClaudeTiers && kind is not null && _harnessReaders.TryGetValue(kind, out var cardReader))
            {
                var cardRead = await ReadHarnessSessionAsync(
                    cardReader, node.Path, hook, launch?.ResumeSessionId,
                    live: true, tab.StartedAtUtc,
                    card.Snapshot.AcceptedSessionId, hookedSessionId,
                    mayLocate: IsSoleUnpinnedTab(tab, kind, tabs, sessions, primarySession),
                    keepAccepted: false,
                    claimed: ClaimedSessionIds(tab.Key, tabs, sessions, session));
                if (!ReferenceEquals(Row, node))
                {
                    return;
                }

                // Same straddle guard as the Claude path.
                if (TerminalTabsResolver is { } liveHarnessTabs && !liveHarnessTabs(node.Path).Contains(tab))
                {
                    desired.Remove(card);
                    continue;
                }

                harness = cardRead.Usage;
                limitsLive = cardRead.LimitsLive;
                hookedSessionId = cardRead.HookedSessionId;
            }

            ClaudeTelemetrySession? telemetrySession;
            ClaudeTelemetryLaunch? telemetryLaunch;
            if (usesClaudeTiers)
            {
                var telemetry = ResolveTelemetry(
                    tab.Key,
                    known ?? _telemetryStore?.GetLaunchForTab(tab.Key)?.ResumeSessionId,
                    tabSession);
                telemetrySession = telemetry.Session;
                telemetryLaunch = telemetry.Launch;
            }
            else
            {
                telemetrySession = null;
                telemetryLaunch = null;
            }

            // Spawned sessions are read for Claude-tier tabs only.
            NestedHarnessUsage? nested = null;
            if (usesClaudeTiers)
            {
                nested = await ReadNestedAsync(node.Path, known ?? tabSession?.SessionId);
                if (!ReferenceEquals(Row, node))
                {
                    return;
                }
            }

            card.Snapshot = new AgentSessionSnapshot(
                statusline,
                hook,
                tabSession,
                Defaults,
                launch,
                kind,
                harness?.SessionId ?? tabSession?.SessionId ?? card.Snapshot.AcceptedSessionId,
                telemetrySession,
                telemetryLaunch,
                harness,
                reportedKind,
                limitsLive,
                hookedSessionId,
                nested,
                NestedLimitsLive(nested, tab.StartedAtUtc));
            card.RaiseIfFreshnessFlipped();
        }

        MergeExtraSessions(desired);
    }

    /// <summary>Reconciles the rendered cards against the desired set, preserving
    /// each surviving card's instance — its countdown and wiring — across every pass.</summary>
    private void MergeExtraSessions(List<AgentSessionCardViewModel> desired)
    {
        var changed = false;
        // Removal runs from the end, so indices not yet visited stay valid. Each removed card is
        // detached before it leaves the collection.
        for (var i = ExtraSessions.Count - 1; i >= 0; i--)
        {
            if (!desired.Contains(ExtraSessions[i]))
            {
                DetachExtra(ExtraSessions[i]);
                ExtraSessions.RemoveAt(i);
                changed = true;
            }
        }

        // Surviving cards are moved rather than recreated, so their instances keep their
        // countdowns. Only newly inserted cards are subscribed, so no card is subscribed twice.
        for (var i = 0; i < desired.Count; i++)
        {
            var at = ExtraSessions.IndexOf(desired[i]);
            if (at != i)
            {
                if (at >= 0)
                {
                    ExtraSessions.Move(at, i);
                }
                else
                {
                    desired[i].PropertyChanged += OnExtraSessionChanged;
                    ExtraSessions.Insert(i, desired[i]);
                }

                changed = true;
            }
        }

        // Limit rows are raised only when the set of cards or their order changed.
        if (changed)
        {
            OnPropertyChanged(nameof(ShowPrimaryHeader));
            RaiseLimitRows();
        }
    }

    /// <summary>
    /// Empties the cards when the selection or its per-worktree data is cleared, so no
    /// departed worktree's session keeps its countdown and sweep wiring alive.
    /// </summary>
    private void ClearExtraSessions()
    {
        foreach (var card in ExtraSessions)
        {
            DetachExtra(card);
        }

        ExtraSessions.Clear();
    }

    private void DetachExtra(AgentSessionCardViewModel card)
    {
        card.PropertyChanged -= OnExtraSessionChanged;
        card.Detach();
    }

    /// <summary>Re-derives when a card's row or meter content changes — but not for its
    /// once-a-second countdown text.</summary>
    private void OnExtraSessionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AgentSessionCardViewModel.HasRows)
            or "HasContextBar")
        {
            RaiseLimitRows();
        }
    }

    private void ResolveServices()
    {
        if (_servicesResolved || _scopeFactory is null)
        {
            return;
        }

        // The flag is set before resolution, so a failing resolution is not retried on every
        // three-second tick.
        _servicesResolved = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            _usageStore = scope.ServiceProvider.GetService<IAgentUsageStore>();
            _telemetryStore = scope.ServiceProvider.GetService<IClaudeTelemetryStore>();
            _inspector = scope.ServiceProvider.GetService<IClaudeSessionInspector>();
            _prRefresh = scope.ServiceProvider.GetService<IPrRefreshService>();
            _prChanged = scope.ServiceProvider.GetService<IPrChangedNotifier>();

            if (_usageStore is not null)
            {
                _usageStore.Changed += OnUsageStoreChanged;
            }

            if (_telemetryStore is not null)
            {
                _telemetryStore.Changed += OnTelemetryStoreChanged;
            }

            if (_prRefresh is not null)
            {
                _prRefresh.PrRefreshed += OnPrRefreshed;
            }

            if (_prChanged is not null)
            {
                _prChanged.PullRequestsChanged += OnPullRequestsChanged;
            }
        }
        catch
        {
            // Usage refresh is best-effort; a resolution failure must not break the panel.
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            foreach (var reader in scope.ServiceProvider.GetServices<IHarnessSessionUsageReader>())
            {
                // A later reader registered for the same kind replaces an earlier one.
                _harnessReaders[reader.HarnessKind] = reader;
            }
        }
        catch
        {
            // A failure while enumerating clears every reader, so no partial set of readers is
            // used.
            _harnessReaders.Clear();
        }
    }

    private void OnPrRefreshed(object? sender, PrRefreshedEventArgs e) => RefreshIfRepository(e.RepositoryId);

    private void OnPullRequestsChanged(object? sender, Guid repositoryId) => RefreshIfRepository(repositoryId);

    private void RefreshIfRepository(Guid repositoryId)
    {
        var node = Node;
        // Standalone sessions have no repository id here, so PR events are ignored for them.
        if (node is null || node.RepositoryId != repositoryId)
        {
            return;
        }

        // Events may arrive off the UI thread.
        UiPost(() => _ = RefreshAsync());
    }

    /// <summary>An agent session's usage landed — refresh the panel on the UI thread if it
    /// covers the same directory or one of this worktree's open tabs.</summary>
    private void OnUsageStoreChanged(object? sender, AgentUsageChange change)
    {
        var node = Row;
        if (node is null)
        {
            return;
        }

        // Exact normalized match: a sibling worktree sharing a path prefix never matches.
        var sameDir = string.Equals(
            WorkspacePathMatcher.Normalize(node.Path),
            change.NormalizedCwd,
            StringComparison.Ordinal);

        UiPost(() =>
        {
            // The selection is re-checked on the UI thread, because it may have changed between
            // the event and the posted callback.
            if (!ReferenceEquals(Row, node))
            {
                return;
            }

            // A per-tab change for a tab this worktree does not have belongs to another
            // worktree's terminal: nothing here shows it.
            if (!sameDir
                && (change.TabId is null
                    || TerminalTabsResolver?.Invoke(node.Path) is not { } openTabs
                    || !openTabs.Any(t => string.Equals(t.Key, change.TabId, StringComparison.Ordinal))))
            {
                return;
            }

            // The changed tab's key narrows the pass. A change without a tab id refreshes every
            // tab.
            _ = RefreshUsageAsync(change.TabId);
        });
    }

    private void OnTelemetryStoreChanged(object? sender, ClaudeTelemetryChange change)
    {
        var node = Row;
        if (node is null)
        {
            return;
        }

        // Match the same directory, or a change naming one of this worktree's open tabs.
        var candidate = change.WorktreePath;
        // A change with no worktree path can only match through one of the open tabs' keys.
        var sameDir = candidate is not null
                      && string.Equals(
                          WorkspacePathMatcher.Normalize(node.Path),
                          WorkspacePathMatcher.Normalize(candidate),
                          StringComparison.Ordinal);

        UiPost(() =>
        {
            if (!ReferenceEquals(Row, node))
            {
                return;
            }

            if (!sameDir
                && (change.TabKey is null
                    || TerminalTabsResolver?.Invoke(node.Path) is not { } openTabs
                    || !openTabs.Any(t => string.Equals(t.Key, change.TabKey, StringComparison.Ordinal))))
            {
                return;
            }

            _ = RefreshUsageAsync(change.TabKey);
        });
    }

    /// <summary>
    /// Re-reads the panel when its pull request may have changed.
    /// </summary>
    public void NotifyPrMaybeChanged() => _ = RefreshAsync();

    /// <summary>Whether an agent worktree or a standalone session is the panel's subject.</summary>
    private bool HasWorkspaceContext =>
        Node is { IsAgentWorkspace: true } || StandaloneSession is not null;

    /// <summary>Overview output has no Git section; root workspace metadata remains visible.</summary>
    public bool ShowGitSection => Node is not null;

    /// <summary>
    /// Whether the Workspace Properties panel is shown. Defaults to
    /// <see langword="true"/> so a brand-new install (no persisted setting)
    /// shows the panel immediately.
    /// </summary>
    [ObservableProperty]
    private bool isPanelVisible = true;

    /// <summary>Backing store for <see cref="UsagePresentation"/>.</summary>
    private AgentUsagePresentation _usagePresentation = AgentUsagePresentation.Empty;

    /// <summary>
    /// <see langword="true"/> when the panel itself is showing.
    /// </summary>
    public bool ShowPanel => HasWorkspaceContext && IsPanelVisible;

    /// <summary>
    /// <see langword="true"/> only while the panel is collapsed — the slim
    /// edge affordance that opens it again.
    /// </summary>
    public bool ShowRail => HasWorkspaceContext && !IsPanelVisible;

    [RelayCommand]
    private void TogglePanel()
    {
        IsPanelVisible = !IsPanelVisible;
        // Persisting runs without being awaited. A failed write does not affect the toggle.
        _ = PersistVisibilityAsync(IsPanelVisible);

        // Reopening must never show a stale snapshot from before the toggle:
        // refresh on the spot.
        if (IsPanelVisible && Row is not null)
        {
            _ = RefreshAsync();
        }
    }

    /// <summary>
    /// Persists the flag to the application-global settings store on its own
    /// service scope; a failure is ignored.
    /// </summary>
    private async Task PersistVisibilityAsync(bool visible)
    {
        if (_scopeFactory is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is not null)
            {
                await settings.SetAsync(
                    "ui.workspacePropsVisible",
                    visible.ToString());
            }
        }
        catch
        {
            // Visibility is convenience state only.
        }
    }

    /// <summary>
    /// Reads the persisted visibility and applies it; a missing row or failed
    /// read leaves the panel visible.
    /// </summary>
    public async Task RestoreVisibilityAsync()
    {
        if (_scopeFactory is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            var raw = settings is null
                ? null
                : await settings.GetAsync("ui.workspacePropsVisible");
            // Non-boolean or missing keeps the panel visible.
            IsPanelVisible = !(bool.TryParse(raw, out var parsed) && !parsed);
        }
        catch
        {
            IsPanelVisible = true;
        }
    }

    /// <summary>Whether an issue is linked to the worktree.</summary>
    public bool ShowTaskSection => Details?.SourceIssue is not null;

    /// <summary>
    /// The linked issue's label, as the service composed it.
    /// </summary>
    public string TaskText
    {
        get
        {
            var issue = Details?.SourceIssue;
            return issue is null ? string.Empty : issue.Label;
        }
    }

    /// <summary>The issue number, for the numeric "opens the issue" button.</summary>
    public string TaskNumberText
    {
        get
        {
            var issue = Details?.SourceIssue;
            return issue is null ? string.Empty : $"#{issue.Number}";
        }
    }

    /// <summary>The issue's title, composed as its own region.</summary>
    public string TaskTitleText => Details?.SourceIssue?.Title ?? string.Empty;

    /// <summary>Whether the linked issue has a web destination to open. A null link must not be one.</summary>
    public bool HasTaskUrl => !string.IsNullOrWhiteSpace(Details?.SourceIssue?.Url);

    /// <summary>
    /// The recorded initial prompt, or <c>null</c> when none is recorded or it is blank.
    /// </summary>
    public string? PromptText
    {
        get
        {
            var prompt = RecordedPrompt;
            // A whitespace-only prompt is treated as absent, so the prompt module hides.
            return prompt is null || string.IsNullOrWhiteSpace(prompt) ? null : prompt;
        }
    }

    /// <summary>
    /// The initial prompt recorded for the worktree, else for the standalone session.
    /// </summary>
    private string? RecordedPrompt => Details?.InitialPrompt ?? SessionDetails?.InitialPrompt;

    /// <summary>
    /// Whether this module appears at all: only when a usable prompt is recorded.
    /// </summary>
    public bool ShowPromptSection => PromptText is not null;

    /// <summary>
    /// The prompt shortened for preview, at most <see cref="PromptPreviewMaxLength"/> characters.
    /// </summary>
    public string PromptPreviewText => _promptPreview ?? string.Empty;

    /// <summary>"<n> files changed" for the header, composed in C# — never in the AXAML.</summary>
    public string ChangesCountText
    {
        get
        {
            var node = Node;
            if (node is null)
            {
                return string.Empty;
            }

            return $"{node.ReviewChangeCount} {(node.ReviewChangeCount == 1 ? "file" : "files")} changed";
        }
    }

    /// <summary>
    /// "vs {base}" qualifier for the changes count: the selected worktree's
    /// base branch, or plain "vs base" when no base branch resolves (never
    /// substitutes "main" or any other guess).
    /// </summary>
    public string ChangesVsBaseText => "vs " + (BaseBranchText ?? "base");

    /// <summary>Whether the selected worktree has a Claude web handoff URL to open.</summary>
    public bool ShowCloudSection => !string.IsNullOrWhiteSpace(Details?.CloudSessionUrl);

    /// <summary>Whether a persisted (cached) pull request applies to this worktree.</summary>
    public bool ShowPrSection => Details?.PullRequest is not null;

    /// <summary>The pull request's number and title, for the panel's own PR section.</summary>
    public string PrText => Details?.PullRequest is { } pr
        ? "#" + pr.ExternalId + " " + pr.Title
        : string.Empty;

    /// <summary>The pull request's state alone, for the header's right-aligned badge.</summary>
    public string PrStateText => Details?.PullRequest?.State.ToString() ?? string.Empty;

    /// <summary>
    /// The pull request's own visual button chip label: PR number, title, state.
    /// The state alone stays available through <see cref="PrStateText"/> (existing callers).
    /// </summary>
    public string PrChipText => Details?.PullRequest is { } chip
        ? $"#{chip.ExternalId} {chip.Title} · {chip.State}"
        : string.Empty;

    /// <summary>The cached pull request's target branch, or <c>null</c> without a pull request.</summary>
    public string? PrTargetBranch => Details?.PullRequest?.TargetBranch;

    /// <summary>
    /// Worst-case verdict across the shown pull request's checks; drives both the
    /// row-level chip and the per-group summary.
    /// </summary>
    private PrChecksAggregate ChecksAggregate =>
        PrChecks is { } checks ? PrListItemViewModel.Aggregate(checks) : PrChecksAggregate.None;

    /// <summary>Whether the pull request has any checks to show.</summary>
    public bool ShowPrChecks => ShowPrSection && ChecksAggregate != PrChecksAggregate.None;

    /// <summary>Aggregate glyph for the checks badge; the view pairs it with the state.</summary>
    public string PrChecksGlyph => PrChecksPresentation.GlyphFor(ChecksAggregate);

    /// <summary>Named brush key behind the checks badge (resolved by the View's converter).</summary>
    public string PrChecksColorKey =>
        ChecksAggregate == PrChecksAggregate.Failure ? "DangerTextBrush" : "TextDimBrush";

    /// <summary>Accessible badge text for the checks.</summary>
    public string PrChecksText =>
        PrChecks is { Count: > 0 } checks ? PrChecksPresentation.BadgeTextFor(checks) : string.Empty;

    /// <summary>Hover tooltip listing the checks; empty when no checks are shown.</summary>
    public string? PrChecksTooltip =>
        PrChecks is { Count: > 0 } checks ? PrChecksPresentation.BuildTooltip(checks) : null;

    /// <summary>
    /// A live (open/draft) pull request — the panel's own "Open Pull Request" action targets it.
    /// </summary>
    public bool HasLivePr
    {
        get
        {
            var state = Details?.PullRequest?.State;
            return state is PullRequestState.Open or PullRequestState.Draft;
        }
    }

    /// <summary>Title/state line for the panel's own live-PR action button.</summary>
    public string LivePrButtonText => Details?.PullRequest is { } pr
        ? "PR #" + pr.ExternalId + " · " + pr.State.ToString().ToLowerInvariant()
        : string.Empty;

    /// <summary>
    /// The statusline snapshot while it is still fresh, else <c>null</c>.
    /// </summary>
    public StatuslineSnapshot? FreshStatusline => AgentCardFacts.Fresh(Statusline, UtcNow());

    /// <summary>The primary harness's launch — nothing when no tab owns it (Review Panel
    /// host or no worktree selected).</summary>
    private ParsedHarnessCommand? PrimaryLaunch => _primaryAbsent ? null : _launch;

    private AgentCardFacts.Fact ModelFact =>
        AgentCardFacts.Model(FreshStatusline, Usage, PrimaryLaunch, HarnessUsage);

    private AgentCardFacts.Fact EffortFact =>
        AgentCardFacts.Effort(
            FreshStatusline, Hook, Usage, PrimaryLaunch,
            _primaryEffectiveKind ?? _primaryHarnessKind ?? Row?.HarnessKind ?? _launch?.Kind,
            Defaults, modelKnown: ModelText is not null, HarnessUsage);

    private AgentCardFacts.Fact ContextFact =>
        AgentCardFacts.Context(FreshStatusline, Usage, HarnessUsage);

    /// <summary>Whether a model is known for the primary session.</summary>
    public bool ShowUsageSection => ModelText is not null;

    /// <summary>The panel's whole agent card is present only when a prompt, profile,
    /// account, usage row, extra card row or limit row has content.
    /// </summary>
    public bool ShowAgentSection =>
        ShowPromptSection
        || ShowProfileRow
        || ShowAccountRow
        || HasRows
        || ExtraSessions.Any(c => c.HasRows)
        || ShowFiveHourRow
        || ShowSevenDayRow
        || ShowCodexFiveHourRow
        || ShowCodexSevenDayRow;

    /// <summary>
    /// The harness the primary card's heading names: the effective kind when it is a
    /// preset harness, else the harness usage's kind, Claude when a transcript was read,
    /// or the launched command's kind.
    /// </summary>
    private string? AgentHeadingKind
    {
        get
        {
            var tabKind = _primaryEffectiveKind
                          ?? AgentCardFacts.EffectiveKind(Hook, Statusline, _primaryHarnessKind ?? Row?.HarnessKind);
            // A non-preset kind defers to the harness read, then to "claude" when a transcript was
            // read, then to the launched command's kind.
            if (!AgentCardFacts.IsPresetHarness(tabKind))
            {
                return HarnessUsage?.HarnessKind
                       ?? (Usage is not null ? "claude" : PrimaryLaunch?.Kind ?? tabKind);
            }

            return tabKind;
        }
    }

    public string? AgentHeadingText => AgentCardFacts.Heading(AgentHeadingKind, ModelFact, EffortFact);

    public string? AgentHeadingTooltip => AgentCardFacts.HeadingTooltip(AgentHeadingKind, ModelFact, EffortFact);

    /// <summary>Harness authority of the current primary heading.</summary>
    public string? AgentHeadingHarnessKind => AgentHeadingKind;
    public bool ShowUsageGroup =>
        ShowPrimaryHeader || ContextText is not null || TokensText is not null
        || CostText is not null || NestedText is not null;
    public bool HasExtraSessionRows => ExtraSessions.Any(c => c.HasRows);

    /// <summary>
    /// Rate-limit presentation does not depend on the Usage slot being populated: the
    /// group renders on limits alone.
    /// </summary>
    public bool ShowLimitsGroup
        => ShowFiveHourRow || ShowSevenDayRow || ShowCodexFiveHourRow || ShowCodexSevenDayRow;

    public bool HasSessionFactsAboveLimits
        => ShowPromptSection || ShowProfileRow || ShowUsageGroup || HasExtraSessionRows;

    public bool ShowAgentCard
        => ShowPromptSection || ShowProfileRow || ShowUsageGroup
           || HasExtraSessionRows || ShowLimitsGroup;

    /// <summary>Whether any primary usage row has content — the panel's empty-state signal.</summary>
    public bool HasRows => ShowUsageSection || ShowEffortRow || ContextText is not null
                           || TokensText is not null || CacheText is not null || CostText is not null
                           || NestedText is not null;

    /// <summary>
    /// Every extra tab's card carries its harness title in its own header — the
    /// primary's shows once a second card joins, so the tabs' identity is never
    /// ambiguous.
    /// </summary>
    public bool ShowPrimaryHeader => ExtraSessions.Count > 0 && HasRows;
    public string PrimaryHeaderTitle => _primaryHeaderTitle
        ?? AiHarness.TabTitleForKind(_primaryHarnessKind);

    // Model / effort / context / tokens / cost share one derivation with every extra
    // tab's card (AgentCardFacts).
    public string? ModelText => ModelFact.Text;
    public string? ModelTooltip => ModelFact.Tooltip;
    public string? EffortText => EffortFact.Text;
    public string? EffortTooltip => EffortFact.Tooltip;
    public bool ShowEffortRow => EffortText is not null;
    public string? ContextText => ContextFact.Text;
    public string? ContextTooltip => ContextFact.Tooltip;

    /// <summary>Context used fraction 0..1, or <c>null</c> when unknown / no window.</summary>
    public double? ContextUsedFraction => AgentCardFacts.ContextFraction(FreshStatusline, HarnessUsage);

    /// <summary>Tone of the context bar from its used fraction (shared thresholds with limits).</summary>
    public NavTone ContextBarTone => AgentCardFacts.ContextTone(ContextUsedFraction);

    private AgentCardFacts.ExactUsage Exact => AgentCardFacts.ResolveExact(Usage, Telemetry);

    public string? TokensText => AgentCardFacts.TokensText(Usage, Exact, HarnessUsage);

    public string? CacheText => AgentCardFacts.CacheText(Usage, Exact, HarnessUsage);

    public string? TokensTooltip
        => AgentCardFacts.TokensTooltip(Usage, Exact, TelemetryLaunch, HarnessUsage);

    public string? TokensRowTooltip => AgentCardFacts.TokensRowTooltip(CacheText, TokensTooltip);

    public string? CostText => AgentCardFacts.CostText(FreshStatusline, Exact, HarnessUsage);

    public string? CostTooltip => AgentCardFacts.CostTooltip(FreshStatusline, Exact, HarnessUsage);

    /// <summary>The spawned subagents' spend — present exactly when there are subagents,
    /// so absence stays absence.</summary>
    public string? NestedText => AgentCardFacts.NestedTokensText(NestedUsage);

    public string? NestedTooltip => AgentCardFacts.NestedTooltip(NestedUsage, LocalZone);

    /// <summary>
    /// Display-model projection of the context and usage facts above, rebuilt on every
    /// derived refresh.
    /// </summary>
    public AgentUsagePresentation UsagePresentation
    {
        get => _usagePresentation;
        private set => SetProperty(ref _usagePresentation, value);
    }

    private AgentUsagePresentation BuildUsagePresentation() => new(
        ContextText,
        ContextTooltip,
        ContextUsedFraction,
        ContextBarTone,
        TokensText,
        TokensRowTooltip,
        CostText,
        CostTooltip,
        AgentCardFacts.NestedLabel(NestedUsage),
        NestedText,
        NestedTooltip);

    /// <summary>Fresh statusline frames of the primary and of every extra card.</summary>
    private IEnumerable<StatuslineSnapshot> AttachedFreshStatuslines
    {
        get
        {
            if (FreshStatusline is { } primary)
            {
                yield return primary;
            }

            foreach (var card in ExtraSessions)
            {
                if (card.Fresh is { } extra)
                {
                    yield return extra;
                }
            }
        }
    }

    // The newest fresh frame carrying each Claude limit window.
    private StatuslineSnapshot? FiveHourWindow
        => AttachedFreshStatuslines
            .Where(s => s.FiveHourUsedPct is not null)
            .OrderByDescending(s => s.ReceivedAtUtc)
            .FirstOrDefault();

    private StatuslineSnapshot? SevenDayWindow
        => AttachedFreshStatuslines
            .Where(s => s.SevenDayUsedPct is not null)
            .OrderByDescending(s => s.ReceivedAtUtc)
            .FirstOrDefault();

    /// <summary>
    /// Reset instant of the five-hour window, read from the newest fresh
    /// statusline — the default the schedule's time field opens with. Absent
    /// when the window has not reported a reset.
    /// </summary>
    internal DateTimeOffset? FiveHourResetsAt => FiveHourWindow?.FiveHourResetsAt;

    public bool ShowFiveHourRow => FiveHourWindow is not null;
    public bool ShowSevenDayRow => SevenDayWindow is not null;

    /// <summary>Muted guidance when a usage card has no rate-limit windows yet
    /// (statusline has not reported, or Claude Code is not logged in).</summary>
    public bool ShowRateLimitHint => ShowUsageSection && !ShowFiveHourRow && !ShowSevenDayRow
                                     && !ShowCodexFiveHourRow && !ShowCodexSevenDayRow;
    public string? FiveHourText => FormatWindow(
        FiveHourWindow?.FiveHourUsedPct, FiveHourWindow?.FiveHourResetsAt, UtcNow(), LocalZone);

    public string? SevenDayText => FormatWindow(
        SevenDayWindow?.SevenDayUsedPct, SevenDayWindow?.SevenDayResetsAt, UtcNow(), LocalZone);

    public string? FiveHourTooltip => AgentCardFacts.FormatWindowTooltip(
        FiveHourWindow?.FiveHourResetsAt, LocalZone);

    public string? SevenDayTooltip => AgentCardFacts.FormatWindowTooltip(
        SevenDayWindow?.SevenDayResetsAt, LocalZone);

    /// <summary>Used fraction 0..1 of the five-hour window, or <c>null</c>.</summary>
    public double? FiveHourFraction => AgentCardFacts.LimitFraction(FiveHourWindow?.FiveHourUsedPct);

    /// <summary>Used fraction 0..1 of the seven-day window, or <c>null</c>.</summary>
    public double? SevenDayFraction => AgentCardFacts.LimitFraction(SevenDayWindow?.SevenDayUsedPct);

    /// <summary>Urgency tone at shared thresholds.</summary>
    public NavTone FiveHourTone => AgentCardFacts.MeterTone(FiveHourFraction);

    /// <summary>Urgency tone at shared thresholds.</summary>
    public NavTone SevenDayTone => AgentCardFacts.MeterTone(SevenDayFraction);

    public string? FiveHourPctText => PctText(FiveHourWindow?.FiveHourUsedPct);

    public string? SevenDayPctText => PctText(SevenDayWindow?.SevenDayUsedPct);

    public string? FiveHourResetText => AgentCardFacts.ResetText(
        FiveHourWindow?.FiveHourResetsAt, UtcNow(), LocalZone);

    public string? SevenDayResetText => AgentCardFacts.ResetText(
        SevenDayWindow?.SevenDayResetsAt, UtcNow(), LocalZone);

    private static string? PctText(double? usedPct) => usedPct is { } p ? FormatPct(p) : null;

    /// <summary>Codex five-hour window — shown on the usage card.</summary>
    public bool ShowCodexFiveHourRow => CodexFiveHourWindow is not null;

    /// <summary>Codex seven-day window.</summary>
    public bool ShowCodexSevenDayRow => CodexSevenDayWindow is not null;

    private IEnumerable<(IReadOnlyList<HarnessRateWindow> Windows, DateTime At)> AttachedCodexLimits
    {
        get
        {
            // The primary harness's limits count only when they were bound live during this launch
            // and the harness reports as codex.
            if (_primaryLimitsLive
                && HarnessUsage is { HarnessKind: "codex", RateLimitsAtUtc: { } primaryAt })
            {
                yield return (HarnessUsage.RateLimits, primaryAt);
            }

            // Limits reported through the primary session's spawned Codex sessions.
            if (_primaryNestedLimitsLive
                && NestedUsage is { HarnessKind: "codex", RateLimitsAtUtc: { } nestedAt })
            {
                yield return (NestedUsage.RateLimits, nestedAt);
            }

            foreach (var card in ExtraSessions)
            {
                if (card.CodexLimits is { } cardLimits)
                {
                    yield return cardLimits;
                }

                if (card.NestedCodexLimits is { } cardNested)
                {
                    yield return cardNested;
                }
            }
        }
    }

    /// <summary>The newest codex window of the given length by its own observation time —
    /// a freshest-first scan rather than a sum.
    ///
    /// A window already past its reset no longer says anything about now, so expired
    /// candidates are skipped before the freshness comparison rather than winning it.</summary>
    private (HarnessRateWindow Window, DateTime At)? CodexWindow(int minutes)
    {
        var now = UtcNow();
        (HarnessRateWindow Window, DateTime At)? best = null;
        foreach (var (windows, at) in AttachedCodexLimits)
        {
            foreach (var window in windows)
            {
                if (window.WindowMinutes != minutes)
                {
                    continue;
                }

                // A window past its reset is skipped before freshness is compared, so a newer but
                // expired reading never hides an older one that is still valid.
                if (window.ResetsAt is { } resetsAt && resetsAt.UtcDateTime <= now)
                {
                    continue;
                }

                // The strict comparison means equal times keep the first candidate yielded. The
                // order is primary harness, then primary nested, then each card in tab order.
                if (best is null || at > best.Value.At)
                {
                    best = (window, at);
                }
            }
        }

        return best;
    }

    /// <summary>
    /// The window lengths are in minutes. 300 is five hours, and 10080 is seven days (7 × 24 × 60).
    /// </summary>
    private (HarnessRateWindow Window, DateTime At)? CodexFiveHourWindow => CodexWindow(300);
    private (HarnessRateWindow Window, DateTime At)? CodexSevenDayWindow => CodexWindow(10080);

    public string? CodexFiveHourText => CodexWindowText(CodexFiveHourWindow);
    public string? CodexSevenDayText => CodexWindowText(CodexSevenDayWindow);
    public string? CodexFiveHourTooltip => CodexWindowTooltip(CodexFiveHourWindow);
    public string? CodexSevenDayTooltip => CodexWindowTooltip(CodexSevenDayWindow);
    /// <summary>Used fraction 0..1 of the codex five-hour window, or <c>null</c>.</summary>
    public double? CodexFiveHourFraction => AgentCardFacts.LimitFraction(CodexFiveHourWindow?.Window.UsedPct);
    /// <summary>Used fraction 0..1 of the codex seven-day window, or <c>null</c>.</summary>
    public double? CodexSevenDayFraction => AgentCardFacts.LimitFraction(CodexSevenDayWindow?.Window.UsedPct);
    /// <summary>Urgency tone at shared thresholds.</summary>
    public NavTone CodexFiveHourTone => AgentCardFacts.MeterTone(CodexFiveHourFraction);
    /// <summary>Urgency tone at shared thresholds.</summary>
    public NavTone CodexSevenDayTone => AgentCardFacts.MeterTone(CodexSevenDayFraction);
    public string? CodexFiveHourPctText => PctText(CodexFiveHourWindow?.Window.UsedPct);
    public string? CodexSevenDayPctText => PctText(CodexSevenDayWindow?.Window.UsedPct);
    public string? CodexFiveHourResetText => AgentCardFacts.ResetText(
        CodexFiveHourWindow?.Window.ResetsAt, UtcNow(), LocalZone);
    public string? CodexSevenDayResetText => AgentCardFacts.ResetText(
        CodexSevenDayWindow?.Window.ResetsAt, UtcNow(), LocalZone);

    /// <summary>Whether any Claude limit rows are visible.</summary>
    private bool ShowClaudeLimits => ShowFiveHourRow || ShowSevenDayRow;

    /// <summary>Whether any codex limit rows are visible.</summary>
    private bool ShowCodexLimits => ShowCodexFiveHourRow || ShowCodexSevenDayRow;

    /// <summary>Whether the Claude limit rows carry the "Claude" source label —
    /// when codex rows share the group or the heading names a non-Claude harness.</summary>
    public bool ShowClaudeLimitsCaption => ShowClaudeLimits
        && (ShowCodexLimits || !AgentCardFacts.UsesClaudeTiers(AgentHeadingKind));

    /// <summary>Whether the Codex limit rows carry the "Codex" source label —
    /// when Claude rows share the group or the heading names another harness.</summary>
    public bool ShowCodexLimitsCaption => ShowCodexLimits
        && (ShowClaudeLimits || AgentHeadingKind != "codex");

    /// <summary>
    /// A codex window's text, or <c>null</c> when that window has no reading backing it.
    /// </summary>
    private string? CodexWindowText(
        (HarnessRateWindow Window, DateTime At)? window) => window is null
            ? null
            : FormatWindow(
                window.Value.Window.UsedPct, window.Value.Window.ResetsAt, UtcNow(), LocalZone);

    private string? CodexWindowTooltip(
        (HarnessRateWindow Window, DateTime At)? window)
    {
        if (window is null)
        {
            return null;
        }

        // The measurement time in the panel's LocalZone, at minute precision, so the
        // limits signature stays stable between reads.
        var at = TimeZoneInfo.ConvertTime(
            new DateTimeOffset(DateTime.SpecifyKind(window.Value.At, DateTimeKind.Utc)), LocalZone);
        var line = "Reported " + at.ToString("HH:mm", CultureInfo.InvariantCulture) + " by Codex";
        return AgentCardFacts.FormatWindowTooltip(window.Value.Window.ResetsAt, LocalZone) is { } reset
            ? reset + "\n" + line
            : line;
    }

    /// <summary>
    /// The rendered codex limit texts, tooltips, fractions and captions joined into one
    /// string, so the limit rows are raised only when their content changes.
    /// </summary>
    private string CodexLimitsSignature() => string.Create(
        CultureInfo.InvariantCulture,
        $"{CodexFiveHourText}|{CodexFiveHourTooltip}|{CodexFiveHourFraction:R}|{CodexSevenDayText}|{CodexSevenDayTooltip}|{CodexSevenDayFraction:R}|"
        + $"{ShowClaudeLimitsCaption}|{ShowCodexLimitsCaption}");

    private void RaiseLimitRows()
    {
        OnPropertyChanged(nameof(ShowAgentSection));
        OnPropertyChanged(nameof(ShowUsageGroup));
        OnPropertyChanged(nameof(HasExtraSessionRows));
        OnPropertyChanged(nameof(ShowLimitsGroup));
        OnPropertyChanged(nameof(HasSessionFactsAboveLimits));
        OnPropertyChanged(nameof(ShowAgentCard));
        OnPropertyChanged(nameof(ShowFiveHourRow));
        OnPropertyChanged(nameof(ShowSevenDayRow));
        OnPropertyChanged(nameof(ShowRateLimitHint));
        OnPropertyChanged(nameof(FiveHourText));
        OnPropertyChanged(nameof(SevenDayText));
        OnPropertyChanged(nameof(FiveHourTooltip));
        OnPropertyChanged(nameof(SevenDayTooltip));
        OnPropertyChanged(nameof(ShowCodexFiveHourRow));
        OnPropertyChanged(nameof(ShowCodexSevenDayRow));
        OnPropertyChanged(nameof(CodexFiveHourText));
        OnPropertyChanged(nameof(CodexSevenDayText));
        OnPropertyChanged(nameof(CodexFiveHourTooltip));
        OnPropertyChanged(nameof(CodexSevenDayTooltip));
        OnPropertyChanged(nameof(ShowClaudeLimitsCaption));
        OnPropertyChanged(nameof(ShowCodexLimitsCaption));
        OnPropertyChanged(nameof(FiveHourFraction));
        OnPropertyChanged(nameof(SevenDayFraction));
        OnPropertyChanged(nameof(FiveHourTone));
        OnPropertyChanged(nameof(SevenDayTone));
        OnPropertyChanged(nameof(FiveHourPctText));
        OnPropertyChanged(nameof(SevenDayPctText));
        OnPropertyChanged(nameof(FiveHourResetText));
        OnPropertyChanged(nameof(SevenDayResetText));
        OnPropertyChanged(nameof(CodexFiveHourFraction));
        OnPropertyChanged(nameof(CodexSevenDayFraction));
        OnPropertyChanged(nameof(CodexFiveHourTone));
        OnPropertyChanged(nameof(CodexSevenDayTone));
        OnPropertyChanged(nameof(CodexFiveHourPctText));
        OnPropertyChanged(nameof(CodexSevenDayPctText));
        OnPropertyChanged(nameof(CodexFiveHourResetText));
        OnPropertyChanged(nameof(CodexSevenDayResetText));
    }

    /// <summary>
    /// The session id the worktree's LIVE harness launch would resume, or
    /// <see langword="null"/> when no terminal is live there or the running launch
    /// resumes nothing.
    /// </summary>
    private string? LiveResumeSessionId
    {
        get
        {
            if (Row is not { } node
                || TerminalLivenessResolver?.Invoke(node.Path) != true)
            {
                return null;
            }

            return HarnessCommandParser.Parse(HarnessCommandResolver?.Invoke(node.Path))?.ResumeSessionId;
        }
    }

    /// <summary>Current branch only, composed in C# — no Git section in Overview output.</summary>
    public string? BranchText => Details?.BranchName ?? Node?.BranchName;

    /// <summary>
    /// The base branch from the same details read <see cref="ChangesVsBaseText"/>
    /// resolves its own qualifier from — never composed in the AXAML.
    /// </summary>
    public string? BaseBranchText => Details?.BaseBranch;

    /// <summary>
    /// The whole branch-label tooltip, branch first and base branch second,
    /// falling back to the name alone when no base branch is known — never a guessed base.
    /// </summary>
    public string? BranchTooltip
    {
        get
        {
            var baseBranch = BaseBranchText;
            var branch = BranchText;
            // The base line appears only when both names are known. Otherwise only the branch
            // shows, or null when no branch is known.
            return baseBranch is null || branch is null ? branch : $"{branch}\nfrom {baseBranch}";
        }
    }

    /// <summary>"↑ N ahead · ↓ M behind", composed in C# — never in the AXAML.</summary>
    public string AheadBehindText => $"↑{AheadCount} ahead · ↓{BehindCount} behind";

    /// <summary>Absolute filesystem path, composed in C#.</summary>
    public string? PathText => Details?.Path ?? Node?.Path;

    /// <summary>Hover tooltip for the open-folder icon — the full path — composed whole in C#, never in the AXAML.</summary>
    public string OpenFolderTooltip => PathText is { Length: > 0 } path
        ? "Open folder\n" + path
        : "Open folder";

    /// <summary>Creation timestamp, formatted for the local culture.</summary>
    public string CreatedText => Details is { } d ? FormatTimestamp(d.CreatedAt) : string.Empty;

    /// <summary>Last-activity timestamp, formatted for the local culture.</summary>
    public string LastActivityText => Details is { } d ? FormatTimestamp(d.LastActivityAt) : string.Empty;

    /// <summary>The worktree's declared purpose, as display text.</summary>
    public string PurposeText => Details?.Purpose is { } purpose
        ? purpose switch
        {
            WorktreePurpose.Feature => "Feature",
            WorktreePurpose.Agent => "Agent workspace",
            _ => purpose.ToString()
        }
        : string.Empty;

    /// <summary>
    /// Recorded work-item reference rendered as plain text, never an automatic link.
    /// </summary>
    public string? TicketRefText => Details?.TicketRef;

    /// <summary>Whether a work-item reference is recorded (collapsed rows stay absent).</summary>
    public bool HasTicketRef => !string.IsNullOrEmpty(Details?.TicketRef);

    /// <summary>Name of the harness launched in the worktree's terminal, or
    /// "Shell" when it starts a non-harness process.</summary>
    public string HarnessNameText => ResolveHarness().Display;

    /// <summary>Harness usage header: launched harness plus the Claude profile name
    /// when one is recorded.</summary>
    public string HarnessDisplayName
    {
        get
        {
            var resolved = ResolveHarness();
            var harness = resolved.Display;
            if (resolved.IsShell)
            {
                return harness;
            }

            var profile = ClaudeProfileText;
            return profile is { Length: > 0 } ? harness + " · " + profile : harness;
        }
    }

    /// <summary>
    /// Which harness the worktree's live terminal is running, from
    /// <see cref="HarnessCommandResolver"/> — never an install probe.
    /// </summary>
    private (bool IsShell, string Display) ResolveHarness()
    {
        var node = Row;
        if (node is null)
        {
            return (true, string.Empty);
        }

        var trimmed = HarnessCommandResolver?.Invoke(node.Path)?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return (true, "Shell");
        }

        var inferred = AiHarness.InferKindFromCommandLine(trimmed);
        // An unrecognised or custom command is shown as the raw trimmed command line.
        var display = inferred is null or "custom"
            ? trimmed
            : AiHarness.ForKind(inferred).DisplayName;
        return (false, display);
    }

    /// <summary>
    /// Persisted per-worktree Claude profile truth — never inferred from env
    /// or navigation.
    /// </summary>
    private WorkspaceClaudeAccount? ClaudeAccount
        => Details?.ClaudeAccount ?? SessionDetails?.ClaudeAccount;

    private WorkspaceClaudeAccount? VisibleClaudeAccount
        => ClaudeAccount is { } account
            && !string.Equals(Row?.HarnessKind, "codex", StringComparison.Ordinal)
                ? account
                : null;

    public bool ShowProfileRow => VisibleClaudeAccount is not null;

    public bool ShowAccountRow => ShowProfileRow && HasClaudeAccountText;

    public string? ClaudeProfileText => VisibleClaudeAccount?.ProfileName;

    public string? ClaudeAccountText => VisibleClaudeAccount?.AccountText;

    public bool HasClaudeAccountText => ClaudeAccountText is not null;

    public string? AccountRowText
        => ClaudeAccountText
           ?? (ClaudeProfileText is { } profile
               ? "Profile · " + profile
               : null);

    public string? AccountRowTooltip => VisibleClaudeAccount is not null
        ? ClaudeAccountText is { } account
            ? "Profile: " + ClaudeProfileText + "\nAccount: " + account
            : "Profile: " + ClaudeProfileText
        : null;

    /// <summary>Chrome opens exactly the worktree-derived profile directory — available when
    /// a profile directory is recorded and Chrome is installed.</summary>
    public bool CanOpenChrome =>
        VisibleClaudeAccount?.ChromeProfileDirectory is { Length: > 0 } && IsChromeInstalled();

    /// <summary>Null when the button should be hidden (no profile directory); otherwise
    /// names the profile Chrome opens.</summary>
    public string? OpenChromeTooltip
        => VisibleClaudeAccount is { ChromeProfileDirectory: { Length: > 0 } } account
            ? "Open Chrome for " + account.ProfileName + "\nThe Chrome profile its Claude in Chrome uses"
            : null;

    private bool IsChromeInstalled()
    {
        if (_scopeFactory is null)
        {
            return false;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            // Any failure to resolve or probe Chrome counts as not installed, which hides the
            // button.
            return scope.ServiceProvider.GetService<IChromeBrowser>()?.IsInstalled == true;
        }
        catch
        {
            return false;
        }
    }

    [RelayCommand]
    private async Task OpenChromeAsync()
    {
        if (_scopeFactory is null || VisibleClaudeAccount?.ChromeProfileDirectory is not
            { Length: > 0 } directory)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var chrome = scope.ServiceProvider.GetService<IChromeBrowser>();
            if (chrome is not null)
            {
                await chrome.OpenAsync(directory, []);
            }
        }
        catch (Exception ex)
        {
            // A failure to open Chrome is reported as a toast. Failures to open folders and URLs
            // stay silent.
            Toasts?.Show(ex.Message);
        }
    }

    /// <summary>
    /// Claude's config directory for the worktree, resolved from its persisted
    /// account when the resolver has no answer of its own.
    /// </summary>
    private string? ClaudeReadConfigDir =>
        (Row is { } node ? ClaudeConfigDirResolver?.Invoke(node.Path) : null) ?? ClaudeAccount?.ConfigDirectory;

    /// <summary>
    /// The worktree's agent status copy, passed through as-is; with no status yet,
    /// the neutral row copy.
    /// </summary>
    public string StatusText => Row?.AgentStatusText ?? "No active session";

    /// <summary>
    /// The agent session identifier, preferring the freshest available fact (statusline →
    /// hook <c>session_id</c> → usage session id → harness-read session id), or
    /// <see langword="null"/> when none is recorded; blank values are treated as absent
    /// rather than rendered.
    /// </summary>
    public string? SessionId
    {
        get
        {
            var value = FreshStatusline?.SessionId
                        ?? Hook?.SessionId
                        ?? Usage?.SessionId
                        ?? HarnessUsage?.SessionId;
            // A blank id from any source counts as absent. The panel never renders an empty
            // session id.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }

    /// <summary>Whether a session identifier is displayable.</summary>
    public bool HasSessionId => SessionId is not null;

    /// <summary>
    /// The Claude Code version (live statusline or transcript snapshot).
    /// </summary>
    public string? ClaudeVersionText => FreshStatusline?.Version ?? Usage?.ClaudeVersion;

    /// <summary>Whether a Claude Code version is displayable (blank treated as absent).</summary>
    public bool HasClaudeVersion => !string.IsNullOrWhiteSpace(ClaudeVersionText);

    /// <summary>
    /// Whether Resume has a real harness session to target: the worktree is a
    /// non-primary worktree and a resumable <see cref="SessionId"/> exists.
    /// </summary>
    public bool CanResume =>
        AiHarness.IsResumableSessionId(SessionId) && Node is { IsPrimary: false };

    [RelayCommand]
    private async Task OpenPathAsync()
    {
        if (_scopeFactory is null || PathText is not { Length: > 0 } path)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var opener = scope.ServiceProvider.GetService<IFilesystemOpener>();
            if (opener is not null)
            {
                await opener.OpenFolderAsync(path);
            }
        }
        catch
        {
            // No file manager available — a best-effort action stays silent (Placeholder Rule).
        }
    }

    [RelayCommand]
    private Task OpenTaskUrlAsync() => OpenUrlAsync(Details?.SourceIssue?.Url);

    [RelayCommand]
    private Task OpenPrUrlAsync() => OpenUrlAsync(Details?.PullRequest?.ExternalUrl);

    [RelayCommand]
    private Task OpenCloudSessionAsync() => OpenUrlAsync(Details?.CloudSessionUrl);

    /// <summary>
    /// Opens a web URL already persisted by the host/Git layers; absent destinations
    /// are ignored.
    /// </summary>
    private async Task OpenUrlAsync(string? url)
    {
        if (_scopeFactory is null || string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var opener = scope.ServiceProvider.GetService<IFilesystemOpener>();
            if (opener is not null)
            {
                await opener.OpenUrlAsync(url);
            }
        }
        catch
        {
            // No browser handler available — a best-effort action stays silent (Placeholder Rule).
        }
    }

    [RelayCommand]
    private void ResumeSession()
    {
        if (Node is { } node && CanResume)
        {
            ResumeSessionRequested?.Invoke(
                this, new ResumeSessionRequest(node.Path, SessionId!));
        }
    }

    partial void OnNodeChanged(WorktreeNodeViewModel? value) => RaiseDerived();

    partial void OnStandaloneSessionChanged(StandaloneSessionNodeViewModel? value) => RaiseDerived();

    partial void OnDetailsChanged(WorkspacePropertiesDto? value)
    {
        // The parsed launch and the prompt preview are recomputed whenever the details object
        // changes, including when it is cleared to null.
        _launch = HarnessCommandParser.Parse(value?.HarnessCommand);
        _promptPreview = AgentSessionTitle.Clean(value?.InitialPrompt, PromptPreviewMaxLength);
        RaiseDerived();
    }

    partial void OnSessionDetailsChanged(StandaloneSessionPropertiesDto? value)
    {
        _launch = HarnessCommandParser.Parse(value?.HarnessCommand);
        _promptPreview = AgentSessionTitle.Clean(value?.InitialPrompt, PromptPreviewMaxLength);
        RaiseDerived();
    }

    partial void OnPrChecksChanged(IReadOnlyList<PrCheck>? value) => RaiseDerived();

    partial void OnUsageChanged(ClaudeSessionUsage? value) => RaiseDerived();

    partial void OnDefaultsChanged(ClaudeDefaultsInfo? value) => RaiseDerived();

    partial void OnStatuslineChanged(StatuslineSnapshot? value) => RaiseDerived();

    partial void OnHookChanged(HookSnapshot? value) => RaiseDerived();

    partial void OnTelemetryChanged(ClaudeTelemetrySession? value) => RaiseDerived();

    partial void OnTelemetryLaunchChanged(ClaudeTelemetryLaunch? value) => RaiseDerived();

    partial void OnHarnessUsageChanged(HarnessSessionUsage? value) => RaiseDerived();

    partial void OnNestedUsageChanged(NestedHarnessUsage? value) => RaiseDerived();

    partial void OnAheadCountChanged(int value) => RaiseDerived();

    partial void OnBehindCountChanged(int value) => RaiseDerived();

    partial void OnHasUpstreamChanged(bool value) => RaiseDerived();

    partial void OnIsPanelVisibleChanged(bool value) => RaiseDerived();

    private void RaiseDerived()
    {
        OnPropertyChanged(nameof(ShowPanel));
        OnPropertyChanged(nameof(ShowRail));
        OnPropertyChanged(nameof(ShowGitSection));
        OnPropertyChanged(nameof(ShowRepoSkillsButton));
        OnPropertyChanged(nameof(ShowCloudSection));
        OnPropertyChanged(nameof(ShowTaskSection));
        OnPropertyChanged(nameof(TaskText));
        OnPropertyChanged(nameof(TaskNumberText));
        OnPropertyChanged(nameof(TaskTitleText));
        OnPropertyChanged(nameof(HasTaskUrl));
        OnPropertyChanged(nameof(PromptText));
        OnPropertyChanged(nameof(ShowPromptSection));
        OnPropertyChanged(nameof(PromptPreviewText));
        OnPropertyChanged(nameof(ChangesCountText));
        OnPropertyChanged(nameof(ChangesVsBaseText));
        OnPropertyChanged(nameof(ShowPrSection));
        OnPropertyChanged(nameof(PrText));
        OnPropertyChanged(nameof(PrStateText));
        OnPropertyChanged(nameof(PrChipText));
        OnPropertyChanged(nameof(PrTargetBranch));
        OnPropertyChanged(nameof(ShowPrChecks));
        OnPropertyChanged(nameof(PrChecksGlyph));
        OnPropertyChanged(nameof(PrChecksColorKey));
        OnPropertyChanged(nameof(PrChecksText));
        OnPropertyChanged(nameof(PrChecksTooltip));
        OnPropertyChanged(nameof(HasLivePr));
        OnPropertyChanged(nameof(LivePrButtonText));
        OnPropertyChanged(nameof(FreshStatusline));
        OnPropertyChanged(nameof(ShowUsageSection));
        OnPropertyChanged(nameof(ShowAgentSection));
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(AgentHeadingText));
        OnPropertyChanged(nameof(AgentHeadingTooltip));
        OnPropertyChanged(nameof(AgentHeadingHarnessKind));
        OnPropertyChanged(nameof(ShowPrimaryHeader));
        OnPropertyChanged(nameof(PrimaryHeaderTitle));
        OnPropertyChanged(nameof(ModelText));
        OnPropertyChanged(nameof(ModelTooltip));
        OnPropertyChanged(nameof(EffortText));
        OnPropertyChanged(nameof(EffortTooltip));
        OnPropertyChanged(nameof(ShowEffortRow));
        OnPropertyChanged(nameof(ContextText));
        OnPropertyChanged(nameof(ContextTooltip));
        OnPropertyChanged(nameof(ContextUsedFraction));
        OnPropertyChanged("HasContextBar");
        OnPropertyChanged(nameof(ContextBarTone));
        OnPropertyChanged(nameof(TokensText));
        OnPropertyChanged(nameof(CacheText));
        OnPropertyChanged(nameof(TokensTooltip));
        OnPropertyChanged(nameof(TokensRowTooltip));
        OnPropertyChanged(nameof(CostText));
        OnPropertyChanged(nameof(CostTooltip));
        OnPropertyChanged(nameof(NestedText));
        OnPropertyChanged(nameof(NestedTooltip));
        UsagePresentation = BuildUsagePresentation();

        RaiseLimitRows();
        OnPropertyChanged(nameof(BranchText));
        OnPropertyChanged(nameof(BaseBranchText));
        OnPropertyChanged(nameof(BranchTooltip));
        OnPropertyChanged(nameof(AheadBehindText));
        OnPropertyChanged(nameof(PathText));
        OnPropertyChanged(nameof(OpenFolderTooltip));
        OnPropertyChanged(nameof(CreatedText));
        OnPropertyChanged(nameof(LastActivityText));
        OnPropertyChanged(nameof(PurposeText));
        OnPropertyChanged(nameof(TicketRefText));
        OnPropertyChanged(nameof(HasTicketRef));
        OnPropertyChanged(nameof(HarnessDisplayName));
        OnPropertyChanged(nameof(HarnessNameText));
        OnPropertyChanged(nameof(ShowProfileRow));
        OnPropertyChanged(nameof(ShowAccountRow));
        OnPropertyChanged(nameof(ClaudeProfileText));
        OnPropertyChanged(nameof(ClaudeAccountText));
        OnPropertyChanged(nameof(HasClaudeAccountText));
        OnPropertyChanged(nameof(AccountRowText));
        OnPropertyChanged(nameof(AccountRowTooltip));
        OnPropertyChanged(nameof(CanOpenChrome));
        OnPropertyChanged(nameof(OpenChromeTooltip));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(SessionId));
        OnPropertyChanged(nameof(HasSessionId));
        OnPropertyChanged(nameof(ClaudeVersionText));
        OnPropertyChanged(nameof(HasClaudeVersion));
        OnPropertyChanged(nameof(CanResume));
        RaiseScheduledEnter();
        RaiseRunApp();
    }

    // Formatting of the usage facts lives in AgentCardFacts (shared with the extra
    // tabs' cards); kept here as pass-throughs for the tests that pin them.
    internal static string FormatTokens(long tokens) => AgentCardFacts.FormatTokens(tokens);

    internal static string FormatPct(double pct) => AgentCardFacts.FormatPct(pct);

    /// <summary>
    /// A due time less than a minute away, or one already past, reads "in &lt;1m". For example, 45
    /// minutes reads "in 45m", 2 h 5 min reads "in 2h 5m", and 26 hours reads "in 26h 0m".
    /// </summary>
    internal static string FormatEta(TimeSpan eta)
    {
        if (eta < TimeSpan.FromMinutes(1))
        {
            return "in <1m";
        }

        return eta.TotalHours < 1
            ? string.Create(CultureInfo.InvariantCulture, $"in {eta.Minutes}m")
            : string.Create(CultureInfo.InvariantCulture, $"in {(int)eta.TotalHours}h {eta.Minutes}m");
    }

    internal static string? FormatWindow(
        double? usedPct, DateTimeOffset? resetsAt, DateTime nowUtc, TimeZoneInfo zone)
        => AgentCardFacts.FormatWindow(usedPct, resetsAt, nowUtc, zone);

    private static string FormatTimestamp(DateTime utc)
    {
        // The stored time is marked as UTC and shown in short date and time form for the current
        // culture.
        var value = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        return value.ToString("g", CultureInfo.CurrentCulture);
    }
}
