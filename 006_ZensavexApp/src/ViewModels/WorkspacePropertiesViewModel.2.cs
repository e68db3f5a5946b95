/*
 * Backs the workspace properties panel for one selected worktree node. It loads stored details,
 * the pull request and its checks, ahead/behind counts and review counts. It also picks the agent
 * sessions running in that worktree's terminal tabs and shows their model, effort, context,
 * tokens, cost and rate-limit windows. SetContext swaps the node, clears all per-node state and
 * starts RefreshAsync. RefreshTickAsync runs a full refresh on every tenth call and a usage-only
 * refresh otherwise, and store change events queue targeted usage refreshes through UiPost. Most
 * awaited steps recheck ReferenceEquals(Node, captured) afterwards and drop their result if the
 * selection moved. The primary tab's session fills the observable fields, while other tabs become
 * cards in ExtraSessions.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class WorkspacePropertiesViewModel : ViewModelBase
{
    /// <summary>
    /// Passed to AgentSessionTitle.Clean in OnDetailsChanged as the length limit for the initial
    /// prompt preview.
    /// </summary>
    internal const int PromptPreviewMaxLength = 400;

    /// <summary>
    /// Shared with AgentCardFacts. PickPrimarySession keeps a pinned markerless session only while
    /// its LastSeenUtc is within this span of UtcNow().
    /// </summary>
    internal static readonly TimeSpan StatuslineFreshness = AgentCardFacts.StatuslineFreshness;
    /// <summary>
    /// Minimum gap between two checks fetches for the same PR. Example: a fetch at t=0 blocks
    /// refreshes at t=30s, and the next fetch happens on the first refresh at or after t=60s. A new
    /// PR id resets the timestamp, so its first fetch is immediate.
    /// </summary>
    internal static readonly TimeSpan MinChecksRefreshInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// RefreshAsync rereads the review of a non-primary node once its last observation is at least
    /// this old, which is three seconds less than WorkspaceRowViewModel.ReviewMaxAge.
    /// </summary>
    internal static readonly TimeSpan ReviewRereadAge = WorkspaceRowViewModel.ReviewMaxAge - TimeSpan.FromSeconds(3);

    /// <summary>
    /// Null when the parameterless constructor is used. In that case RefreshAsync,
    /// LoadPrChecksAsync, ResolveServices, visibility persistence and the open commands all return
    /// early.
    /// </summary>
    private readonly IServiceScopeFactory? _scopeFactory;
    /// <summary>
    /// The stores, inspector and PR notifiers below are resolved once by ResolveServices from a
    /// scope that is then disposed. Each field stays null if its service is not registered or
    /// resolution throws.
    /// </summary>
    private IAgentUsageStore? _usageStore;
    private IClaudeTelemetryStore? _telemetryStore;
    private IClaudeSessionInspector? _inspector;
    private IPrRefreshService? _prRefresh;
    private IPrChangedNotifier? _prChanged;
    /// <summary>
    /// Set before resolution is attempted, so a resolution that throws is not retried on later
    /// refreshes.
    /// </summary>
    private bool _servicesResolved;
    /// <summary>
    /// Counts RefreshTickAsync calls to choose between a full refresh and a usage-only refresh.
    /// </summary>
    private int _tickCount;
    /// <summary>
    /// Last observed freshness of the primary statusline. When it flips, RefreshUsageCoreAsync
    /// raises every derived property instead of only the agent-card subset.
    /// </summary>
    private bool _lastStatuslineFresh;
    /// <summary>
    /// True once Defaults holds the inspector's defaults for the current node. It lets
    /// RefreshUsageCoreAsync reuse Defaults when no config directory resolves. SetContext,
    /// RefreshAsync and a switch away from claude tiers clear it.
    /// </summary>
    private bool _defaultsLoaded;
    /// <summary>
    /// PR id whose checks PrChecks holds, or Guid.Empty when there is no PR. LoadPrChecksAsync
    /// drops results for any other id.
    /// </summary>
    private Guid _checksPrId;
    /// <summary>
    /// Start time of the last checks fetch. The default value makes the first interval comparison
    /// pass.
    /// </summary>
    private DateTime _lastChecksFetchUtc;
    /// <summary>
    /// PR found for a worktree whose checked-out branch differs from the stored BranchName. It is
    /// keyed by worktree id and stored branch, so the next RefreshAsync can apply it to a freshly
    /// loaded DTO before the slower lookup runs again.
    /// </summary>
    private (Guid WorktreeId, string Branch, WorkspacePrInfo? Pr)? _livePrMatch;
    /// <summary>
    /// Incremented for each checks fetch. A result is applied only if its ticket still equals this
    /// value, so an older, slower fetch cannot overwrite a newer one.
    /// </summary>
    private int _checksLoadSequence;
    private ScheduledEnterStore? _scheduledEnters;

    /// <summary>
    /// Selected worktree. It is set only through SetContext, which also manages the PropertyChanged
    /// subscription on the node.
    /// </summary>
    [ObservableProperty]
    private WorktreeNodeViewModel? node;

    /// <summary>
    /// Stored workspace properties. PullRequest may be replaced by the live PR found for the
    /// checked-out branch.
    /// </summary>
    [ObservableProperty]
    private WorkspacePropertiesDto? details;

    /// <summary>
    /// Checks for Details.PullRequest. Null until the first fetch for that PR succeeds, and null
    /// when there is no PR.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<PrCheck>? prChecks;

    /// <summary>
    /// Primary claude-tier transcript usage. Set only when TranscriptBelongsToSession accepts the
    /// inspector's latest session, otherwise null.
    /// </summary>
    [ObservableProperty]
    private ClaudeSessionUsage? usage;

    [ObservableProperty]
    private ClaudeDefaultsInfo? defaults;

    /// <summary>
    /// Raw primary statusline, which may be stale. Display properties read it through
    /// FreshStatusline.
    /// </summary>
    [ObservableProperty]
    private StatuslineSnapshot? statusline;

    [ObservableProperty]
    private HookSnapshot? hook;

    [ObservableProperty]
    private ClaudeTelemetrySession? telemetry;

    [ObservableProperty]
    private ClaudeTelemetryLaunch? telemetryLaunch;

    /// <summary>
    /// Primary usage read by a harness reader for kinds that do not use claude tiers.
    /// </summary>
    [ObservableProperty]
    private HarnessSessionUsage? harnessUsage;

    /// <summary>
    /// Parsed from Details.HarnessCommand in OnDetailsChanged. While the primary tab is absent,
    /// PrimaryLaunch hides it.
    /// </summary>
    private ParsedHarnessCommand? _launch;
    private string? _promptPreview;
    /// <summary>
    /// Session id last accepted for the primary transcript. Passed back into
    /// TranscriptBelongsToSession so an accepted session keeps being accepted.
    /// </summary>
    private string? _lastAcceptedSessionId;
    /// <summary>
    /// SessionKey of the markerless session chosen last time. PickPrimarySession prefers it while
    /// fresh, so the choice does not jump between several markerless sessions.
    /// </summary>
    private string? _pinnedMarkerlessKey;
    /// <summary>
    /// True when the worktree has tabs but none is primary. In that case every primary fact is
    /// cleared.
    /// </summary>
    private bool _primaryAbsent;
    /// <summary>
    /// Kind of the primary harness: from the primary tab, then the node, then the launch command.
    /// </summary>
    private string? _primaryHarnessKind;
    /// <summary>
    /// Kind after combining hook and statusline reports with the known kind. Null while the primary
    /// tab is absent.
    /// </summary>
    private string? _primaryEffectiveKind;
    /// <summary>
    /// Kind last reported by the primary tab's session. It is reset along with the hooked and
    /// accepted ids when the primary tab key changes.
    /// </summary>
    private string? _primaryReportedKind;
    /// <summary>
    /// Key of the primary tab that the reported-kind, hooked-id and accepted-id fields belong to.
    /// </summary>
    private string? _primaryTabKey;
    private string? _lastAcceptedHarnessSessionId;
    /// <summary>
    /// Session id last learned from a matching hook. A resumed or located session with this same id
    /// is not treated as having live limits.
    /// </summary>
    private string? _primaryHookedSessionId;
    /// <summary>
    /// Whether the primary HarnessUsage rate limits count as live. AttachedCodexLimits includes the
    /// primary only when this is true.
    /// </summary>
    private bool _primaryLimitsLive;
    /// <summary>
    /// Last combined text of the limit rows. RaiseLimitRows runs only when the text changes, not on
    /// every usage refresh.
    /// </summary>
    private string? _lastCodexLimitsSignature;
    private string? _primaryHeaderTitle;
    /// <summary>
    /// Together with _usageRefreshPending, this coalesces overlapping RefreshUsageAsync calls into
    /// one running loop. Both are plain flags touched on the calling thread.
    /// </summary>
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

    [ObservableProperty]
    private OnboardingViewModel onboarding = new OnboardingViewModel();

    /// <summary>
    /// Starts visible. RestoreVisibilityAsync may override it from settings.
    /// </summary>
    [ObservableProperty]
    private bool isPanelVisible = true;

    /// <summary>
    /// Readers keyed by HarnessKind with ordinal comparison. A later registration with the same
    /// kind replaces an earlier one.
    /// </summary>
    private readonly Dictionary<string, IHarnessSessionUsageReader> _harnessReaders = new(StringComparer.Ordinal);

    public WorkspacePropertiesViewModel()
    {
    }

    public WorkspacePropertiesViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Maps a worktree path to its harness command line. It is parsed for the live resume session
    /// id and for the displayed harness name.
    /// </summary>
    public Func<string, string?>? HarnessCommandResolver { get; set; }

    /// <summary>
    /// Config directory for a worktree path. It takes precedence over the Claude account's
    /// ConfigDirectory in ClaudeReadConfigDir.
    /// </summary>
    public Func<string, string?>? ClaudeConfigDirResolver { get; set; }

    public event EventHandler<ResumeSessionRequest>? ResumeSessionRequested;

    public event EventHandler<ScheduleEnterRequest>? ScheduleEnterRequested;

    /// <summary>
    /// Reports whether a worktree's terminal is live. When unset, the terminal counts as not live,
    /// which disables run-app, scheduling and LiveResumeSessionId.
    /// </summary>
    public Func<string, bool>? TerminalLivenessResolver { get; set; }

    public Func<string, string?>? ActiveTabHarnessResolver { get; set; }

    /// <summary>
    /// Launch time for a worktree. It is used to reject sessions and rate limits reported before
    /// the launch.
    /// </summary>
    public Func<string, DateTime?>? LaunchStartedAtResolver { get; set; }

    /// <summary>
    /// Tabs of a worktree. It is also re-queried after awaits, so cards whose tab closed during a
    /// read are dropped.
    /// </summary>
    public Func<string, IReadOnlyList<WorkspaceTerminalTabViewModel>>? TerminalTabsResolver { get; set; }

    internal ScheduledEnterStore? ScheduledEnters
    {
        get => _scheduledEnters;
        // Moves the Changed subscription from the old store to the new one. Assigning the same
        // instance returns early, so the handler is never attached twice.
        set
        {
            if (ReferenceEquals(_scheduledEnters, value))
            {
                return;
            }
            if (_scheduledEnters is not null)
            {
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
    /// Requires an agent workspace that is not waiting, a live terminal, and an active tab harness
    /// for which ComposeRunAppCommand yields a command.
    /// </summary>
    public bool CanRunApp
    {
        get
        {
            var current = Node;
            return current is { IsAgentWorkspace: true, IsAgentWaiting: false }
                && (TerminalLivenessResolver?.Invoke(current.Path) ?? false)
                && AiHarness.ComposeRunAppCommand(ActiveTabHarnessResolver?.Invoke(current.Path)) != null;
        }
    }

    [RelayCommand]
    private void RequestRunApp()
    {
        // The command is composed again rather than taken from CanRunApp. If it still comes out
        // null, no event is raised.
        var current = Node;
        if (current is null || !CanRunApp)
        {
            return;
        }
        var command = AiHarness.ComposeRunAppCommand(ActiveTabHarnessResolver?.Invoke(current.Path));
        if (command is null)
        {
            return;
        }
        RunAppRequested?.Invoke(this, new RunAppRequest(current.Path, command));
    }

    private void RaiseRunApp()
    {
        OnPropertyChanged(nameof(CanRunApp));
    }

    /// <summary>
    /// Terminal liveness feeds scheduling and run-app. The tab set may also have changed, so the
    /// primary header title is re-read from the primary tab.
    /// </summary>
    internal void NotifyTerminalLivenessChanged()
    {
        RaiseScheduledEnter();
        RaiseRunApp();
        var current = Node;
        if (current is not null)
        {
            _primaryHeaderTitle = TerminalTabsResolver?.Invoke(current.Path).FirstOrDefault(t => t.IsPrimary)?.Title;
            OnPropertyChanged(nameof(PrimaryHeaderTitle));
            OnPropertyChanged(nameof(ShowPrimaryHeader));
        }
    }

    public ScheduledEnter? CurrentScheduledEnter
    {
        get
        {
            var current = Node;
            if (current is null)
            {
                return null;
            }
            // Null when no store is attached or no entry exists for the node's path.
            return ScheduledEnters?.TryGet(current.Path);
        }
    }

    public bool HasScheduledEnter => CurrentScheduledEnter is not null;

    public bool CanScheduleEnter
    {
        get
        {
            var current = Node;
            if (current is not null)
            {
                return TerminalLivenessResolver?.Invoke(current.Path) ?? false;
            }
            return false;
        }
    }

    public bool ShowScheduledEnterSection => HasScheduledEnter || CanScheduleEnter;

    public string? ScheduledEnterText
    {
        get
        {
            var entry = CurrentScheduledEnter;
            if (entry is null)
            {
                return null;
            }
            // DueUtc is forced to UTC kind before ToLocalTime, so an Unspecified value is not
            // treated as local. Example: due 14:30 local and 2h 5m away gives "Enter at 14:30 · in
            // 2h 5m".
            var due = DateTime.SpecifyKind(entry.DueUtc, DateTimeKind.Utc).ToLocalTime();
            return $"Enter at {due:HH:mm} · {FormatEta(entry.DueUtc - UtcNow())}";
        }
    }

    [RelayCommand]
    private void RequestScheduleEnter()
    {
        var current = Node;
        if (current is null)
        {
            return;
        }
        // Passes the reset time of the freshest five-hour window, which may be null when no fresh
        // statusline carries one.
        ScheduleEnterRequested?.Invoke(this, new ScheduleEnterRequest(current.Path, FiveHourResetsAt));
    }

    [RelayCommand]
    private void CancelScheduledEnter()
    {
        var current = Node;
        if (current is not null)
        {
            ScheduledEnters?.Cancel(current.Path);
        }
    }

    private void OnScheduledEnterChanged(object? sender, string dir)
    {
        var current = Node;
        // Store changes for other directories are ignored. The path comparison is ordinal.
        if (current is not null && string.Equals(current.Path, dir, StringComparison.Ordinal))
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
    private void RequestReviewChanges()
    {
        ReviewChangesRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void RequestCreatePr()
    {
        CreatePrRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void RequestRepoSkills()
    {
        RepoSkillsRequested?.Invoke(this, EventArgs.Empty);
    }

    internal IToastService? Toasts { get; set; }

    /// <summary>
    /// Store change handlers route their work through this. By default it queues the action on the
    /// UI thread dispatcher.
    /// </summary>
    internal Action<Action> UiPost { get; set; } = action => Dispatcher.UIThread.Post(action);

    /// <summary>
    /// Clock used for freshness, the checks throttle, review age, ETA text and limit expiry. New
    /// extra cards also read it through a lambda.
    /// </summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    internal TimeZoneInfo LocalZone { get; set; } = TimeZoneInfo.Local;

    /// <summary>
    /// Task of the most recently started checks load. It is already completed when no load has been
    /// started.
    /// </summary>
    internal Task PrChecksLoad { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Cards for non-primary tabs, kept in tab order by MergeExtraSessions. Each card is subscribed
    /// while it is in the collection and detached when it leaves.
    /// </summary>
    public ObservableCollection<AgentSessionCardViewModel> ExtraSessions { get; } = new();

    public void SetContext(WorktreeNodeViewModel? newNode)
    {
        // Reselecting the same node is a no-op. Otherwise every per-node cache below is cleared,
        // so nothing from the previous worktree leaks into the new one.
        if (ReferenceEquals(Node, newNode))
        {
            return;
        }
        var previous = Node;
        if (previous is not null)
        {
            previous.PropertyChanged -= OnNodePropertyChanged;
        }
        // Assigning Node first triggers OnNodeChanged and RaiseDerived. Each following observable
        // reset raises again.
        Node = newNode;
        Details = null;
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
        _lastAcceptedHarnessSessionId = null;
        _primaryHookedSessionId = null;
        _primaryLimitsLive = false;
        _lastCodexLimitsSignature = null;
        _primaryHeaderTitle = null;
        ClearExtraSessions();
        AheadCount = 0;
        BehindCount = 0;
        HasUpstream = false;
        if (newNode is not null)
        {
            newNode.PropertyChanged += OnNodePropertyChanged;
            // Not awaited. RefreshAsync swallows its own errors because throwOnError is false.
            _ = RefreshAsync();
        }
    }

    private void OnNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Maps node property names to the derived properties that depend on them. Other names are
        // ignored.
        if (e.PropertyName is "AgentStatus" or "BranchName" or "HarnessKind")
        {
            RaiseDerived();
            return;
        }
        if (e.PropertyName == "ReviewChangeCount")
        {
            OnPropertyChanged(nameof(ChangesCountText));
            return;
        }
        if (e.PropertyName == "AgentStatusText")
        {
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>
    /// Runs the full refresh: stored details, live PR lookup for the checked-out branch, throttled
    /// checks, ahead/behind, review reread, then usage. Errors are swallowed unless throwOnError is
    /// set. IsLoading is always reset in finally.
    /// </summary>
    public async Task RefreshAsync(bool throwOnError = false)
    {
        var current = Node;
        if (current is null || _scopeFactory is null)
        {
            return;
        }
        IsLoading = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var propertiesService = scope.ServiceProvider.GetRequiredService<IWorkspacePropertiesService>();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var loaded = await propertiesService.GetAsync(current.Id, CancellationToken.None);
            // The selection may have changed during the await. In that case the loaded data
            // belongs to another node and is dropped.
            if (!ReferenceEquals(Node, current))
            {
                return;
            }
            // If the cached live match is for this worktree and the same stored branch, its PR is
            // shown at once. Example: stored branch "feature" with "fix" checked out and a cached
            // match (id, "feature", prOfFix) shows prOfFix before the lookup reruns.
            Details = loaded is not null
                && _livePrMatch is { } match
                && match.WorktreeId == current.Id
                && string.Equals(match.Branch, loaded.BranchName, StringComparison.Ordinal)
                    ? loaded with { PullRequest = match.Pr }
                    : loaded;

            if (loaded is not null)
            {
                // Remembers the exact DTO set above, so the later PR replacement only applies if
                // nothing else replaced Details in the meantime.
                var shown = Details;
                string? currentBranch = null;
                try
                {
                    currentBranch = await worktreeService.GetCurrentBranchAsync(current.Id, CancellationToken.None);
                }
                catch
                {
                }
                if (!ReferenceEquals(Node, current))
                {
                    return;
                }
                var livePr = loaded.PullRequest;
                var lookupSucceeded = true;
                // The checked-out branch differs from the stored one, so the PR is looked up by
                // the actual branch and cached. A null result means no PR and still replaces the
                // stored one. A failure keeps the shown DTO untouched.
                if (!string.IsNullOrWhiteSpace(currentBranch) && !string.Equals(currentBranch, loaded.BranchName, StringComparison.Ordinal))
                {
                    try
                    {
                        livePr = await propertiesService.FindPrForBranchAsync(current.RepositoryId, currentBranch, CancellationToken.None);
                        _livePrMatch = (current.Id, loaded.BranchName, livePr);
                    }
                    catch
                    {
                        lookupSucceeded = false;
                    }
                    if (!ReferenceEquals(Node, current))
                    {
                        return;
                    }
                }
                else
                {
                    _livePrMatch = null;
                }
                // The replacement happens only when the lookup succeeded, Details is still the DTO
                // set above, and the PR differs by record equality. This avoids raising needless
                // changes.
                if (lookupSucceeded && ReferenceEquals(Details, shown) && shown is not null && !Equals(shown.PullRequest, livePr))
                {
                    Details = shown with { PullRequest = livePr };
                }
            }

            var pr = Details?.PullRequest;
            if (pr is null)
            {
                _checksPrId = Guid.Empty;
                PrChecks = null;
            }
            else
            {
                // A different PR invalidates the old checks and the throttle, so the new PR is
                // fetched at once.
                if (pr.Id != _checksPrId)
                {
                    _checksPrId = pr.Id;
                    PrChecks = null;
                    _lastChecksFetchUtc = default;
                }
                if (UtcNow() - _lastChecksFetchUtc >= MinChecksRefreshInterval)
                {
                    _lastChecksFetchUtc = UtcNow();
                    // Started without awaiting, with a fresh ticket. The timestamp is taken before
                    // the fetch, so a failed fetch still waits out the interval.
                    PrChecksLoad = LoadPrChecksAsync(current, pr.Id, ++_checksLoadSequence);
                }
            }

            try
            {
                var aheadBehind = await worktreeService.GetAheadBehindAsync(current.Id, CancellationToken.None);
                if (!ReferenceEquals(Node, current))
                {
                    return;
                }
                AheadCount = aheadBehind.Ahead;
                BehindCount = aheadBehind.Behind;
                HasUpstream = aheadBehind.HasUpstream;
            }
            catch
            {
                if (!ReferenceEquals(Node, current))
                {
                    return;
                }
                AheadCount = 0;
                BehindCount = 0;
                HasUpstream = false;
            }

            // Primary nodes are skipped. Other nodes are re-read when the count was never read or
            // the last observation is at least ReviewRereadAge old. The token from BeginReviewRead
            // is handed back to ApplyReview along with the read time.
            if (!current.IsPrimary
                && (current.ReviewChangeCount is null
                    || current.ReviewObservedAtUtc is { } observedAt && UtcNow() - observedAt >= ReviewRereadAge))
            {
                var readToken = current.BeginReviewRead();
                try
                {
                    var review = await worktreeService.GetWorkspaceReviewAsync(current.Id, CancellationToken.None);
                    current.ApplyReview(review, readToken, UtcNow());
                }
                catch
                {
                }
            }

            // Forces RefreshUsageCoreAsync to fetch defaults from the inspector again on each full
            // refresh.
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
    /// Applies checks only if the node, the PR id and the ticket are all still current. A failure
    /// leaves PrChecks unchanged.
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
            var checks = await scope.ServiceProvider.GetRequiredService<IPrService>().GetPrChecksAsync(prId, CancellationToken.None);
            if (!ReferenceEquals(Node, node) || _checksPrId != prId || ticket != _checksLoadSequence)
            {
                return;
            }
            PrChecks = checks;
        }
        catch
        {
        }
    }

    public async Task RefreshTickAsync()
    {
        if (Node is null)
        {
            return;
        }
        // Example: calls 1 to 9 refresh usage only, call 10 runs RefreshAsync (which ends with a
        // usage refresh), and calls 11 to 19 refresh usage only again.
        if (++_tickCount % 10 == 0)
        {
            await RefreshAsync();
        }
        else
        {
            await RefreshUsageAsync();
        }
        // Raised after every tick because the scheduled ETA text and liveness-based flags change
        // with time and terminal state.
        RaiseScheduledEnter();
        RaiseRunApp();
    }

    public Task RefreshUsageAsync()
    {
        return RefreshUsageAsync(null);
    }

    private async Task RefreshUsageAsync(string? onlyTabKey)
    {
        var node = Node;
        if (node is null)
        {
            return;
        }
        // A refresh is already running, so this only marks it pending and returns at once. The
        // running loop then repeats for all tabs.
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
                // A repeat pass covers every tab, because the pending caller's tab key was not
                // kept.
                onlyTabKey = null;
            }
            while (_usageRefreshPending && ReferenceEquals(Node, node));
        }
        catch
        {
        }
        finally
        {
            _usageRefreshInFlight = false;
        }
    }

    /// <summary>
    /// Resolves services lazily, then picks the primary session and its effective kind. It loads
    /// defaults for claude tiers, refreshes the primary facts unless the trigger targeted an extra
    /// tab, and refreshes the extra cards. Finally it raises only the property groups that can have
    /// changed.
    /// </summary>
    private async Task RefreshUsageCoreAsync(WorktreeNodeViewModel node, string? onlyTabKey)
    {
        ResolveServices();
        var tabs = TerminalTabsResolver?.Invoke(node.Path) ?? Array.Empty<WorkspaceTerminalTabViewModel>();
        var primaryTab = tabs.FirstOrDefault(t => t.IsPrimary);
        var tabKeys = tabs.Select(t => t.Key).ToArray();
        var sessions = _usageStore?.GetSessions(node.Path, tabKeys) ?? Array.Empty<AgentSessionUsage>();
        // True only when onlyTabKey names a non-primary tab of this node. In that case the primary
        // refresh is skipped.
        var targetsExtra = onlyTabKey != null
            && tabs.Any(t => !t.IsPrimary && string.Equals(t.Key, onlyTabKey, StringComparison.Ordinal));

        // Example: two tabs with neither primary gives true. No tabs at all gives false, so a node
        // without tabs still derives primary facts from markerless sessions.
        _primaryAbsent = tabs.Count > 0 && primaryTab is null;
        _primaryHarnessKind = primaryTab?.HarnessKind ?? node.HarnessKind ?? _launch?.Kind;
        _primaryHeaderTitle = primaryTab?.Title;
        var primarySession = _primaryAbsent ? null : PickPrimarySession(primaryTab, sessions);

        // A different primary tab means the reported kind, hooked id and accepted id belong to
        // another tab, so they are reset.
        if (primaryTab is not null && !string.Equals(primaryTab.Key, _primaryTabKey, StringComparison.Ordinal))
        {
            _primaryTabKey = primaryTab.Key;
            _primaryReportedKind = null;
            _primaryHookedSessionId = null;
            _lastAcceptedHarnessSessionId = null;
        }

        var knownKind = _primaryReportedKind ?? _primaryHarnessKind;
        // A markerless session has no tab binding. It is kept only if the kind it reports matches
        // the known kind by SameHarness. A tab-bound session's report instead updates the
        // remembered kind.
        if (primarySession is not null && primarySession.TabId is null)
        {
            if (!AgentCardFacts.SameHarness(AgentCardFacts.ReportedKind(primarySession.Hook, primarySession.Statusline), knownKind))
            {
                primarySession = null;
            }
        }
        else
        {
            var reported = AgentCardFacts.ReportedKind(primarySession?.Hook, primarySession?.Statusline);
            if (reported is not null)
            {
                _primaryReportedKind = reported;
                knownKind = reported;
            }
        }

        _primaryEffectiveKind = _primaryAbsent
            ? null
            : AgentCardFacts.EffectiveKind(primarySession?.Hook, primarySession?.Statusline, knownKind);
        // Falls back to the plain harness kind when no effective kind is known.
        var usesClaudeTiers = AgentCardFacts.UsesClaudeTiers(_primaryEffectiveKind ?? _primaryHarnessKind);
        var configDir = ClaudeReadConfigDir;

        if (_inspector is not null && usesClaudeTiers && !_primaryAbsent)
        {
            // Cached defaults are reused when already loaded and no config directory resolves.
            // Otherwise they are fetched again. If the primary is absent on a claude-tier node,
            // Defaults is left as it was.
            var loadedDefaults = _defaultsLoaded && configDir is null
                ? Defaults
                : await _inspector.GetDefaultsAsync(configDir, CancellationToken.None);
            if (!ReferenceEquals(Node, node))
            {
                return;
            }
            Defaults = loadedDefaults;
            _defaultsLoaded = true;
        }
        else if (!usesClaudeTiers)
        {
            Defaults = null;
            _defaultsLoaded = false;
        }

        if (!targetsExtra)
        {
            await RefreshPrimaryAsync(node, primaryTab, primarySession, tabs, sessions, usesClaudeTiers, configDir);
        }
        if (!ReferenceEquals(Node, node))
        {
            return;
        }
        // Extra cards are always merged. A non-null onlyTabKey limits which cards get a new
        // snapshot.
        await RefreshExtraSessionsAsync(node, tabs, sessions, primarySession, onlyTabKey, configDir);
        if (!ReferenceEquals(Node, node))
        {
            return;
        }

        var fresh = FreshStatusline is not null;
        // A freshness flip changes many display values, so everything is raised. Otherwise only
        // the agent-card properties that follow from session data are raised.
        if (fresh != _lastStatuslineFresh)
        {
            _lastStatuslineFresh = fresh;
            RaiseDerived();
        }
        else
        {
            OnPropertyChanged(nameof(ShowPrimaryHeader));
            OnPropertyChanged(nameof(PrimaryHeaderTitle));
            OnPropertyChanged(nameof(ShowAgentSection));
            OnPropertyChanged(nameof(HasRows));
            OnPropertyChanged(nameof(AgentHeadingText));
            OnPropertyChanged(nameof(AgentHeadingTooltip));
            OnPropertyChanged(nameof(ShowUsageGroup));
            OnPropertyChanged(nameof(HasSessionFactsAboveLimits));
            OnPropertyChanged(nameof(ShowAgentCard));
        }

        // Compares the combined limit texts, so the limit rows are raised only when their visible
        // content changes.
        var signature = CodexLimitsSignature();
        if (!string.Equals(signature, _lastCodexLimitsSignature, StringComparison.Ordinal))
        {
            _lastCodexLimitsSignature = signature;
            RaiseLimitRows();
        }
    }

    /// <summary>
    /// Prefers the session bound to the primary tab's key and unpins any markerless choice.
    /// Otherwise it picks among markerless sessions: the pinned one while LastSeenUtc is within
    /// StatuslineFreshness, else the first. Example: with pinned A seen recently and B listed
    /// first, A stays. Once A goes stale, B is picked and pinned.
    /// </summary>
    private AgentSessionUsage? PickPrimarySession(WorkspaceTerminalTabViewModel? primaryTab, IReadOnlyList<AgentSessionUsage> sessions)
    {
        AgentSessionUsage? picked = null;
        if (primaryTab is not null)
        {
            picked = sessions.FirstOrDefault(s => string.Equals(s.TabId, primaryTab.Key, StringComparison.Ordinal));
        }
        if (picked is not null)
        {
            _pinnedMarkerlessKey = null;
            return picked;
        }
        var markerless = sessions.Where(s => s.TabId is null).ToList();
        var pinned = markerless.FirstOrDefault(s => string.Equals(s.SessionKey, _pinnedMarkerlessKey, StringComparison.Ordinal));
        picked = pinned is not null && UtcNow() - pinned.LastSeenUtc <= StatuslineFreshness
            ? pinned
            : markerless.FirstOrDefault();
        _pinnedMarkerlessKey = picked?.SessionKey;
        return picked;
    }

    /// <summary>
    /// Fills the primary observable fields. An absent primary clears everything. Kinds that do not
    /// use claude tiers go to the harness reader. Claude tiers read the inspector's latest
    /// transcript and accept it only if it belongs to the known session.
    /// </summary>
    private async Task RefreshPrimaryAsync(
        WorktreeNodeViewModel node,
        WorkspaceTerminalTabViewModel? primaryTab,
        AgentSessionUsage? session,
        IReadOnlyList<WorkspaceTerminalTabViewModel> tabs,
        IReadOnlyList<AgentSessionUsage> sessions,
        bool usesClaudeTiers,
        string? configDir)
    {
        if (_primaryAbsent)
        {
            Hook = null;
            Statusline = null;
            Usage = null;
            Telemetry = null;
            TelemetryLaunch = null;
            HarnessUsage = null;
            _primaryLimitsLive = false;
            _pinnedMarkerlessKey = null;
            return;
        }

        Hook = session?.Hook;
        Statusline = usesClaudeTiers ? session?.Statusline : null;
        if (!usesClaudeTiers)
        {
            Usage = null;
            Telemetry = null;
            TelemetryLaunch = null;
            await RefreshPrimaryHarnessAsync(node, primaryTab, session, tabs, sessions);
            return;
        }

        HarnessUsage = null;
        _primaryLimitsLive = false;
        if (_inspector is null)
        {
            Usage = null;
            Telemetry = null;
            TelemetryLaunch = null;
            return;
        }

        // The hook's transcript path takes precedence over the statusline's as the pin for the
        // inspector lookup.
        var pinned = Hook?.TranscriptPath ?? Statusline?.TranscriptPath;
        var latest = await _inspector.GetLatestSessionAsync(node.Path, pinned, configDir, CancellationToken.None);
        if (!ReferenceEquals(Node, node))
        {
            return;
        }
        // Known session id: fresh statusline first, then hook, then the resume id parsed from the
        // live harness command.
        var knownSessionId = FreshStatusline?.SessionId ?? Hook?.SessionId ?? LiveResumeSessionId;
        var launchStartedAt = LaunchStartedAtResolver?.Invoke(node.Path);
        if (AgentCardFacts.TranscriptBelongsToSession(latest, pinned, knownSessionId, launchStartedAt, _lastAcceptedSessionId))
        {
            Usage = latest;
            _lastAcceptedSessionId = latest!.SessionId;
        }
        else
        {
            Usage = null;
        }
        // Telemetry is matched by the known session id, falling back to the accepted usage's id.
        var (telemetrySession, telemetryLaunchInfo) = ResolveTelemetry(primaryTab?.Key, knownSessionId, Usage);
        Telemetry = telemetrySession;
        TelemetryLaunch = telemetryLaunchInfo;
    }

    /// <summary>
    /// Looks up the reader for the effective kind. Without one, usage and live limits are cleared.
    /// It may locate an unpinned session only when there is no primary tab or no other unpinned tab
    /// of the same kind. The primary keeps its last accepted session when it cannot locate one.
    /// </summary>
    private async Task RefreshPrimaryHarnessAsync(
        WorktreeNodeViewModel node,
        WorkspaceTerminalTabViewModel? primaryTab,
        AgentSessionUsage? session,
        IReadOnlyList<WorkspaceTerminalTabViewModel> tabs,
        IReadOnlyList<AgentSessionUsage> sessions)
    {
        var kind = _primaryEffectiveKind;
        if (kind is null || !_harnessReaders.TryGetValue(kind, out var reader))
        {
            HarnessUsage = null;
            _primaryLimitsLive = false;
            return;
        }
        var launchStartedAt = LaunchStartedAtResolver?.Invoke(node.Path);
        var read = await ReadHarnessSessionAsync(
            reader,
            node.Path,
            session?.Hook,
            LiveResumeSessionId,
            primaryTab is not null,
            launchStartedAt,
            _lastAcceptedHarnessSessionId,
            _primaryHookedSessionId,
            primaryTab is null || IsSoleUnpinnedTab(primaryTab, kind, tabs, sessions, session),
            true,
            ClaimedSessionIds(primaryTab?.Key, tabs, sessions, session));
        if (!ReferenceEquals(Node, node))
        {
            return;
        }
        // The hooked id is carried forward even when no usage was read, so later resume and locate
        // passes can compare against it.
        _primaryHookedSessionId = read.HookedSessionId;
        if (read.Usage is { } accepted)
        {
            _lastAcceptedHarnessSessionId = accepted.SessionId;
        }
        _primaryLimitsLive = read.LimitsLive;
        HarnessUsage = read.Usage;
    }

    /// <summary>
    /// Chooses how to find a session, in this order: a matching hook's id or transcript, then a
    /// usable resume id, then nothing for a boot session id, then the last accepted id when
    /// locating is not allowed, and finally locating with claimed ids excluded. Limits count as
    /// live only for hook reads or live non-hooked ids, and only when reported at or after the
    /// launch. Example: launch at 10:00 and limits at 09:58 are not live.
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
        var kind = reader.HarnessKind;
        // Only a hook whose AgentKind equals this reader's kind (ordinal) is used.
        var hookMatches = hook is not null && string.Equals(hook.AgentKind, kind, StringComparison.Ordinal);
        var hookId = hookMatches ? UsableSessionId(hook!.SessionId) : null;
        var hookTranscript = hookMatches && !string.IsNullOrEmpty(hook!.TranscriptPath) ? hook.TranscriptPath : null;

        HarnessSessionUsage? usage;
        bool limitsCandidate;
        if (hookId != null || hookTranscript != null)
        {
            usage = await reader.ReadAsync(new HarnessUsageQuery(worktreePath, hookId, hookTranscript, null), CancellationToken.None);
            // The hook id wins; a usable hook transcript alone adopts the read session's id, and a
            // failed read keeps the previous hooked id.
            hookedSessionId = hookId ?? usage?.SessionId ?? hookedSessionId;
            limitsCandidate = true;
        }
        else if (UsableSessionId(resumeSessionId) is { } resumed)
        {
            usage = await reader.ReadAsync(new HarnessUsageQuery(worktreePath, resumed, null, null), CancellationToken.None);
            limitsCandidate = live && !string.Equals(resumed, hookedSessionId, StringComparison.Ordinal);
        }
        else if (hookMatches && AiHarness.IsOpenCodeBootSessionId(hook!.SessionId))
        {
            usage = null;
            limitsCandidate = false;
        }
        else if (!mayLocate)
        {
            // Locating is not allowed here. With keepAccepted, the last accepted session is
            // re-read by id. Otherwise nothing is shown.
            usage = keepAccepted && lastAcceptedSessionId != null
                ? await reader.ReadAsync(new HarnessUsageQuery(worktreePath, lastAcceptedSessionId, null, null), CancellationToken.None)
                : null;
            limitsCandidate = false;
        }
        else
        {
            // Locates a session for the worktree while leaving aside the ids claimed by other tabs
            // and cards. The result is kept only if SessionBelongsToLaunch accepts it for this
            // launch.
            var located = await reader.ReadAsync(new HarnessUsageQuery(worktreePath, null, null, claimed), CancellationToken.None);
            var belongs = located is not null
                && AgentCardFacts.SessionBelongsToLaunch(
                    located.SessionId,
                    located.SourcePath,
                    located.LastEventUtc,
                    null,
                    null,
                    launchStartedAtUtc,
                    keepAccepted ? lastAcceptedSessionId : null);
            usage = belongs ? located : null;
            limitsCandidate = belongs && live && !string.Equals(located!.SessionId, hookedSessionId, StringComparison.Ordinal);
        }

        var limitsLive = limitsCandidate
            && usage?.RateLimitsAtUtc is { } limitsAt
            && (launchStartedAtUtc is not { } launchedAt || limitsAt >= launchedAt);
        return new HarnessRead(usage, limitsLive, hookedSessionId);
    }

    /// <summary>
    /// Blank ids and boot session ids both count as unusable and become null.
    /// </summary>
    private static string? UsableSessionId(string? id)
    {
        if (!string.IsNullOrWhiteSpace(id) && !AiHarness.IsOpenCodeBootSessionId(id))
        {
            return id;
        }
        return null;
    }

    /// <summary>
    /// Extra tabs take the resume id from their own explicit startup command. The primary uses
    /// LiveResumeSessionId, which is null unless the terminal is live.
    /// </summary>
    private string? ResumeSessionIdOf(WorkspaceTerminalTabViewModel tab)
    {
        if (!tab.IsPrimary)
        {
            return HarnessCommandParser.Parse(tab.ExplicitStartup?.Command)?.ResumeSessionId;
        }
        return LiveResumeSessionId;
    }

    /// <summary>
    /// Reported kind comes from the primary's remembered report or the matching card's snapshot,
    /// falling back to the tab's own kind.
    /// </summary>
    private string? EffectiveKindOf(WorkspaceTerminalTabViewModel tab, AgentSessionUsage? session)
    {
        var reported = tab.IsPrimary
            ? _primaryReportedKind
            : ExtraSessions.FirstOrDefault(c => string.Equals(c.TabKey, tab.Key, StringComparison.Ordinal))?.Snapshot.ReportedKind;
        return AgentCardFacts.EffectiveKind(session?.Hook, session?.Statusline, reported ?? tab.HarnessKind);
    }

    /// <summary>
    /// Returns false as soon as another tab of the same effective kind has no usable hook id, hook
    /// transcript or resume id. Example: two tabs of one kind with neither hooked nor resumed makes
    /// both false, so neither locates. Tabs of other kinds do not count.
    /// </summary>
    private bool IsSoleUnpinnedTab(
        WorkspaceTerminalTabViewModel tab,
        string kind,
        IReadOnlyList<WorkspaceTerminalTabViewModel> tabs,
        IReadOnlyList<AgentSessionUsage> sessions,
        AgentSessionUsage? primarySession)
    {
        foreach (var other in tabs)
        {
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
            var pinned = UsableSessionId(otherSession?.Hook?.SessionId) != null
                || !string.IsNullOrEmpty(otherSession?.Hook?.TranscriptPath)
                || UsableSessionId(ResumeSessionIdOf(other)) != null;
            if (!pinned)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Collects the session ids held elsewhere: other sessions' hook ids, other tabs' resume ids,
    /// the primary's harness session when the caller is an extra tab, and other cards' harness
    /// sessions. The set is passed to the locate query.
    /// </summary>
    private HashSet<string> ClaimedSessionIds(
        string? ownTabKey,
        IReadOnlyList<WorkspaceTerminalTabViewModel> tabs,
        IReadOnlyList<AgentSessionUsage> sessions,
        AgentSessionUsage? ownSession)
    {
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var session in sessions)
        {
            if (!ReferenceEquals(session, ownSession) && UsableSessionId(session.Hook?.SessionId) is { } hookedId)
            {
                claimed.Add(hookedId);
            }
        }
        foreach (var tab in tabs)
        {
            if (!string.Equals(tab.Key, ownTabKey, StringComparison.Ordinal) && UsableSessionId(ResumeSessionIdOf(tab)) is { } resumeId)
            {
                claimed.Add(resumeId);
            }
        }
        // A null own key stands for the primary when no primary tab exists. Only an extra tab
        // claims the primary's session against itself.
        var ownIsPrimary = ownTabKey == null
            || tabs.Any(t => t.IsPrimary && string.Equals(t.Key, ownTabKey, StringComparison.Ordinal));
        if (!ownIsPrimary && HarnessUsage?.SessionId is { } primaryId)
        {
            claimed.Add(primaryId);
        }
        foreach (var card in ExtraSessions)
        {
            if (!string.Equals(card.TabKey, ownTabKey, StringComparison.Ordinal) && card.Snapshot.HarnessUsage?.SessionId is { } cardId)
            {
                claimed.Add(cardId);
            }
        }
        return claimed;
    }

    /// <summary>
    /// Returns both as null when no telemetry store is resolved. The launch comes from the tab key,
    /// and the session comes from the known id or else the usage's id.
    /// </summary>
    private (ClaudeTelemetrySession? Session, ClaudeTelemetryLaunch? Launch) ResolveTelemetry(
        string? tabKey,
        string? knownSessionId,
        ClaudeSessionUsage? usage)
    {
        var store = _telemetryStore;
        if (store is null)
        {
            return (null, null);
        }
        var launch = tabKey is null ? null : store.GetLaunchForTab(tabKey);
        var sessionId = !string.IsNullOrEmpty(knownSessionId) ? knownSessionId : usage?.SessionId;
        var session = string.IsNullOrEmpty(sessionId) ? null : store.GetSession(sessionId);
        return (session, launch);
    }

    /// <summary>
    /// Builds the desired card list in tab order. It skips the primary, and skips tabs whose kind
    /// is not one of the three known kinds and that have no session. Existing cards are reused by
    /// tab key. With onlyTabKey, other existing cards are kept but not recomputed. Cards whose tab
    /// vanished during an await are dropped before MergeExtraSessions.
    /// </summary>
    private async Task RefreshExtraSessionsAsync(
        WorktreeNodeViewModel node,
        IReadOnlyList<WorkspaceTerminalTabViewModel> tabs,
        IReadOnlyList<AgentSessionUsage> sessions,
        AgentSessionUsage? primarySession,
        string? onlyTabKey,
        string? configDir)
    {
        var desired = new List<AgentSessionCardViewModel>();
        foreach (var tab in tabs)
        {
            if (tab.IsPrimary)
            {
                continue;
            }
            var session = sessions.FirstOrDefault(s => string.Equals(s.TabId, tab.Key, StringComparison.Ordinal));
            var tabKind = tab.HarnessKind;
            if (tabKind is not ("claude" or "codex" or "opencode") && session is null)
            {
                continue;
            }

            var card = ExtraSessions.FirstOrDefault(c => string.Equals(c.TabKey, tab.Key, StringComparison.Ordinal));
            var isNew = card is null;
            // The new card reads the clock through this view model, so a replaced UtcNow also
            // applies to it.
            card ??= new AgentSessionCardViewModel(tab) { UtcNow = () => UtcNow() };
            desired.Add(card);
            if (!isNew && onlyTabKey != null && !string.Equals(onlyTabKey, tab.Key, StringComparison.Ordinal))
            {
                continue;
            }

            var launch = HarnessCommandParser.Parse(tab.ExplicitStartup?.Command);
            var tabHook = session?.Hook;
            // Falls back to the card's previous report, so a kind reported once sticks after the
            // session stops reporting it.
            var reportedKind = AgentCardFacts.ReportedKind(tabHook, session?.Statusline) ?? card.Snapshot.ReportedKind;
            var kind = AgentCardFacts.EffectiveKind(tabHook, session?.Statusline, reportedKind ?? tabKind);
            var usesClaudeTiers = AgentCardFacts.UsesClaudeTiers(kind);
            var tabStatusline = usesClaudeTiers ? session?.Statusline : null;
            ClaudeSessionUsage? tabUsage = null;
            var pinned = tabHook?.TranscriptPath ?? tabStatusline?.TranscriptPath;
            var known = AgentCardFacts.Fresh(tabStatusline, UtcNow())?.SessionId ?? tabHook?.SessionId;

            // Unlike the primary, an extra tab reads a transcript only when a pinned path is
            // known.
            if (_inspector is not null && usesClaudeTiers && pinned != null)
            {
                var latest = await _inspector.GetLatestSessionAsync(node.Path, pinned, configDir, CancellationToken.None);
                if (!ReferenceEquals(Node, node))
                {
                    return;
                }
                if (TerminalTabsResolver is { } resolveTabs && !resolveTabs(node.Path).Contains(tab))
                {
                    desired.Remove(card);
                    continue;
                }
                if (AgentCardFacts.TranscriptBelongsToSession(latest, pinned, known, tab.StartedAtUtc, card.Snapshot.AcceptedSessionId))
                {
                    tabUsage = latest;
                }
            }

            HarnessSessionUsage? tabHarnessUsage = null;
            var limitsLive = false;
            var hookedSessionId = card.Snapshot.HookedSessionId;
            if (!usesClaudeTiers && kind != null && _harnessReaders.TryGetValue(kind, out var reader))
            {
                // Extra tabs always count as live and do not keep an accepted session when
                // locating is not allowed. Their previous accepted and hooked ids come from the
                // card's last snapshot.
                var read = await ReadHarnessSessionAsync(
                    reader,
                    node.Path,
                    tabHook,
                    launch?.ResumeSessionId,
                    true,
                    tab.StartedAtUtc,
                    card.Snapshot.AcceptedSessionId,
                    hookedSessionId,
                    IsSoleUnpinnedTab(tab, kind, tabs, sessions, primarySession),
                    false,
                    ClaimedSessionIds(tab.Key, tabs, sessions, session));
                if (!ReferenceEquals(Node, node))
                {
                    return;
                }
                if (TerminalTabsResolver is { } resolveTabs && !resolveTabs(node.Path).Contains(tab))
                {
                    desired.Remove(card);
                    continue;
                }
                tabHarnessUsage = read.Usage;
                limitsLive = read.LimitsLive;
                hookedSessionId = read.HookedSessionId;
            }

            ClaudeTelemetrySession? tabTelemetry = null;
            ClaudeTelemetryLaunch? tabTelemetryLaunch = null;
            if (usesClaudeTiers)
            {
                (tabTelemetry, tabTelemetryLaunch) = ResolveTelemetry(
                    tab.Key,
                    known ?? _telemetryStore?.GetLaunchForTab(tab.Key)?.ResumeSessionId,
                    tabUsage);
            }

            card.Snapshot = new AgentSessionSnapshot(
                tabStatusline,
                tabHook,
                tabUsage,
                Defaults,
                launch,
                kind,
                tabHarnessUsage?.SessionId ?? tabUsage?.SessionId ?? card.Snapshot.AcceptedSessionId,
                tabTelemetry,
                tabTelemetryLaunch,
                tabHarnessUsage,
                reportedKind,
                limitsLive,
                hookedSessionId);
            card.RaiseIfFreshnessFlipped();
        }
        MergeExtraSessions(desired);
    }

    /// <summary>
    /// First removes and detaches cards that are not desired, walking backwards so indices stay
    /// valid. It then moves or inserts cards until the order matches. Example: [A,B,C] with desired
    /// [C,A] removes B, then moves C to index 0. Header and limit rows are raised only when
    /// something changed.
    /// </summary>
    private void MergeExtraSessions(List<AgentSessionCardViewModel> desired)
    {
        var changed = false;
        for (var i = ExtraSessions.Count - 1; i >= 0; i--)
        {
            if (!desired.Contains(ExtraSessions[i]))
            {
                DetachExtra(ExtraSessions[i]);
                ExtraSessions.RemoveAt(i);
                changed = true;
            }
        }
        for (var i = 0; i < desired.Count; i++)
        {
            var existing = ExtraSessions.IndexOf(desired[i]);
            if (existing == i)
            {
                continue;
            }
            if (existing >= 0)
            {
                ExtraSessions.Move(existing, i);
            }
            else
            {
                desired[i].PropertyChanged += OnExtraSessionChanged;
                ExtraSessions.Insert(i, desired[i]);
            }
            changed = true;
        }
        if (changed)
        {
            OnPropertyChanged(nameof(ShowPrimaryHeader));
            RaiseLimitRows();
        }
    }

    /// <summary>
    /// Each card is unsubscribed and detached before the collection is cleared.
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

    private void OnExtraSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Card visibility changes alter the aggregate section and limit flags.
        if (e.PropertyName is "HasRows" or "HasContextBar")
        {
            RaiseLimitRows();
        }
    }

    /// <summary>
    /// Resolves the services once. Stores and readers use separate try blocks, so a reader failure
    /// does not undo the store subscriptions. A reader failure empties the reader map rather than
    /// keeping a partial one.
    /// </summary>
    private void ResolveServices()
    {
        if (_servicesResolved || _scopeFactory is null)
        {
            return;
        }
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
        }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            foreach (var reader in scope.ServiceProvider.GetServices<IHarnessSessionUsageReader>())
            {
                _harnessReaders[reader.HarnessKind] = reader;
            }
        }
        catch
        {
            _harnessReaders.Clear();
        }
    }

    private void OnPrRefreshed(object? sender, PrRefreshedEventArgs e)
    {
        RefreshIfRepository(e.RepositoryId);
    }

    private void OnPullRequestsChanged(object? sender, Guid repositoryId)
    {
        RefreshIfRepository(repositoryId);
    }

    /// <summary>
    /// Events for other repositories are ignored. A matching event queues a full refresh through
    /// UiPost instead of running it inline.
    /// </summary>
    private void RefreshIfRepository(Guid repositoryId)
    {
        var current = Node;
        if (current is null || current.RepositoryId != repositoryId)
        {
            return;
        }
        UiPost(() => { _ = RefreshAsync(); });
    }

    /// <summary>
    /// Directory match is computed when the event arrives. On the UI thread, the change counts if
    /// the node is unchanged and either the directory matches or the change's tab belongs to this
    /// node. The refresh then targets that tab, or all tabs when TabId is null.
    /// </summary>
    private void OnUsageStoreChanged(object? sender, AgentUsageChange change)
    {
        var node = Node;
        if (node is null)
        {
            return;
        }
        var sameDir = string.Equals(WorkspacePathMatcher.Normalize(node.Path), change.NormalizedCwd, StringComparison.Ordinal);
        UiPost(() =>
        {
            if (!ReferenceEquals(Node, node))
            {
                return;
            }
            var relevant = sameDir
                || change.TabId != null
                   && (TerminalTabsResolver?.Invoke(node.Path).Any(t => string.Equals(t.Key, change.TabId, StringComparison.Ordinal)) ?? false);
            if (relevant)
            {
                _ = RefreshUsageAsync(change.TabId);
            }
        });
    }

    private void OnTelemetryStoreChanged(object? sender, ClaudeTelemetryChange change)
    {
        var node = Node;
        if (node is null)
        {
            return;
        }
        var changedPath = change.WorktreePath;
        // A change without a worktree path can only match through its tab key.
        var sameDir = changedPath != null
            && string.Equals(WorkspacePathMatcher.Normalize(node.Path), WorkspacePathMatcher.Normalize(changedPath), StringComparison.Ordinal);
        UiPost(() =>
        {
            if (!ReferenceEquals(Node, node))
            {
                return;
            }
            var relevant = sameDir
                || change.TabKey != null
                   && (TerminalTabsResolver?.Invoke(node.Path).Any(t => string.Equals(t.Key, change.TabKey, StringComparison.Ordinal)) ?? false);
            if (relevant)
            {
                _ = RefreshUsageAsync(change.TabKey);
            }
        });
    }

    public void NotifyPrMaybeChanged()
    {
        _ = RefreshAsync();
    }

    private bool HasWorkspaceContext => Node is { IsAgentWorkspace: true };

    /// <summary>
    /// For agent workspaces exactly one of the panel and the rail shows. For other nodes neither
    /// shows.
    /// </summary>
    public bool ShowPanel => HasWorkspaceContext && IsPanelVisible;

    public bool ShowRail => HasWorkspaceContext && !IsPanelVisible;

    [RelayCommand]
    private void TogglePanel()
    {
        IsPanelVisible = !IsPanelVisible;
        // Persisted without awaiting. Reopening the panel with a node selected starts a refresh.
        _ = PersistVisibilityAsync(IsPanelVisible);
        if (IsPanelVisible && Node is not null)
        {
            _ = RefreshAsync();
        }
    }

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
                // Stored as bool.ToString(), so the setting holds "True" or "False".
                await settings.SetAsync("ui.workspacePropsVisible", visible.ToString(), CancellationToken.None);
            }
        }
        catch
        {
        }
    }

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
            var stored = settings is null
                ? null
                : await settings.GetAsync("ui.workspacePropsVisible", CancellationToken.None);
            // A missing or unparsable value means visible, and so does an exception. Example:
            // "False" hides the panel, while null shows it.
            IsPanelVisible = !bool.TryParse(stored, out var visible) || visible;
        }
        catch
        {
            IsPanelVisible = true;
        }
    }

    public bool ShowTaskSection => Details?.SourceIssue is not null;

    public string TaskText
    {
        get
        {
            var issue = Details?.SourceIssue;
            if (issue is null)
            {
                return string.Empty;
            }
            return issue.Label;
        }
    }

    public string TaskNumberText
    {
        get
        {
            var issue = Details?.SourceIssue;
            if (issue is null)
            {
                return string.Empty;
            }
            // Example: issue number 42 gives "#42".
            return $"#{issue.Number}";
        }
    }

    public string TaskTitleText => Details?.SourceIssue?.Title ?? string.Empty;

    public bool HasTaskUrl => !string.IsNullOrWhiteSpace(Details?.SourceIssue?.Url);

    public string? PromptText => !string.IsNullOrWhiteSpace(Details?.InitialPrompt) ? Details!.InitialPrompt : null;

    public bool ShowPromptSection => PromptText is not null;

    public string PromptPreviewText => _promptPreview ?? string.Empty;

    public string ChangesCountText
    {
        get
        {
            var current = Node;
            if (current is null)
            {
                return string.Empty;
            }
            // Example: a count of 1 gives "1 file changed", and a count of 3 gives "3 files
            // changed".
            return $"{current.ReviewChangeCount} {(current.ReviewChangeCount.GetValueOrDefault() == 1 ? "file" : "files")} changed";
        }
    }

    public string ChangesVsBaseText => "vs " + (BaseBranchText ?? "base");

    public bool ShowCloudSection => !string.IsNullOrWhiteSpace(Details?.CloudSessionUrl);

    public bool ShowPrSection => Details?.PullRequest is not null;

    public string PrText
    {
        get
        {
            var pr = Details?.PullRequest;
            if (pr is null)
            {
                return string.Empty;
            }
            // Example: ExternalId "17" with title "Fix login" gives "#17 Fix login".
            return "#" + pr.ExternalId + " " + pr.Title;
        }
    }

    public string PrStateText => Details?.PullRequest?.State.ToString() ?? string.Empty;

    public string PrChipText
    {
        get
        {
            var pr = Details?.PullRequest;
            if (pr is null)
            {
                return string.Empty;
            }
            return $"#{pr.ExternalId} {pr.Title} · {pr.State}";
        }
    }

    public string? PrTargetBranch => Details?.PullRequest?.TargetBranch;

    /// <summary>
    /// PrChecksAggregate.None until checks load, which also hides the checks row.
    /// </summary>
    private PrChecksAggregate ChecksAggregate
    {
        get
        {
            var checks = PrChecks;
            if (checks is null)
            {
                return PrChecksAggregate.None;
            }
            return PrListItemViewModel.Aggregate(checks);
        }
    }

    public bool ShowPrChecks => ShowPrSection && ChecksAggregate != PrChecksAggregate.None;

    public string PrChecksGlyph => PrChecksPresentation.GlyphFor(ChecksAggregate);

    public string PrChecksColorKey => ChecksAggregate == PrChecksAggregate.Failure ? "DangerTextBrush" : "TextDimBrush";

    public string PrChecksText
    {
        get
        {
            var checks = PrChecks;
            if (checks is null || checks.Count <= 0)
            {
                return string.Empty;
            }
            return PrChecksPresentation.BadgeTextFor(checks);
        }
    }

    public string? PrChecksTooltip
    {
        get
        {
            var checks = PrChecks;
            if (checks is null || checks.Count <= 0)
            {
                return null;
            }
            return PrChecksPresentation.BuildTooltip(checks);
        }
    }

    /// <summary>
    /// Only open and draft PRs count as live.
    /// </summary>
    public bool HasLivePr => Details?.PullRequest is { State: PullRequestState.Open or PullRequestState.Draft };

    public string LivePrButtonText
    {
        get
        {
            var pr = Details?.PullRequest;
            if (pr is null)
            {
                return string.Empty;
            }
            // Example: "PR #17 · open", with the state name lowercased.
            return "PR #" + pr.ExternalId + " · " + pr.State.ToString().ToLowerInvariant();
        }
    }

    /// <summary>
    /// Recomputed on every read against the current clock, so it can go stale without a property
    /// change. RefreshUsageCoreAsync tracks flips through _lastStatuslineFresh.
    /// </summary>
    public StatuslineSnapshot? FreshStatusline => AgentCardFacts.Fresh(Statusline, UtcNow());

    private ParsedHarnessCommand? PrimaryLaunch => _primaryAbsent ? null : _launch;

    private AgentCardFacts.Fact ModelFact => AgentCardFacts.Model(FreshStatusline, Usage, PrimaryLaunch, HarnessUsage);

    /// <summary>
    /// Kind fallback chain: effective kind, then primary harness kind, then node kind, then launch
    /// kind.
    /// </summary>
    private AgentCardFacts.Fact EffortFact => AgentCardFacts.Effort(
        FreshStatusline,
        Hook,
        Usage,
        PrimaryLaunch,
        _primaryEffectiveKind ?? _primaryHarnessKind ?? Node?.HarnessKind ?? _launch?.Kind,
        Defaults,
        ModelText != null,
        HarnessUsage);

    private AgentCardFacts.Fact ContextFact => AgentCardFacts.Context(FreshStatusline, Usage, HarnessUsage);

    public bool ShowUsageSection => ModelText is not null;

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
    /// Returns the effective kind when it is one of the three known kinds. Otherwise it uses the
    /// harness usage's kind, "claude" when transcript usage exists, then the launch kind, and
    /// finally the unknown kind itself.
    /// </summary>
    private string? AgentHeadingKind
    {
        get
        {
            var kind = _primaryEffectiveKind
                ?? AgentCardFacts.EffectiveKind(Hook, Statusline, _primaryHarnessKind ?? Node?.HarnessKind);
            if (kind is "claude" or "codex" or "opencode")
            {
                return kind;
            }
            return HarnessUsage?.HarnessKind
                ?? (Usage is not null ? "claude" : PrimaryLaunch?.Kind ?? kind);
        }
    }

    public string? AgentHeadingText => AgentCardFacts.Heading(AgentHeadingKind, ModelFact, EffortFact);

    public string? AgentHeadingTooltip => AgentCardFacts.HeadingTooltip(AgentHeadingKind, ModelFact, EffortFact);

    public bool ShowUsageGroup => ShowPrimaryHeader || ContextText != null || TokensText != null || CostText != null;

    public bool HasExtraSessionRows => ExtraSessions.Any(c => c.HasRows);

    public bool ShowLimitsGroup => ShowFiveHourRow || ShowSevenDayRow || ShowCodexFiveHourRow || ShowCodexSevenDayRow;

    public bool HasSessionFactsAboveLimits => ShowPromptSection || ShowProfileRow || ShowUsageGroup || HasExtraSessionRows;

    public bool ShowAgentCard => ShowPromptSection || ShowProfileRow || ShowUsageGroup || HasExtraSessionRows || ShowLimitsGroup;

    public bool HasRows =>
        ShowUsageSection
        || ShowEffortRow
        || ContextText != null
        || TokensText != null
        || CacheText != null
        || CostText != null;

    /// <summary>
    /// The primary gets its own header only when extra cards exist to tell apart.
    /// </summary>
    public bool ShowPrimaryHeader => ExtraSessions.Count > 0 && HasRows;

    /// <summary>
    /// Without a primary tab title, falls back to the title derived from the primary harness kind.
    /// </summary>
    public string? PrimaryHeaderTitle => _primaryHeaderTitle ?? AiHarness.TabTitleForKind(_primaryHarnessKind);

    public string? ModelText => ModelFact.Text;

    public string? ModelTooltip => ModelFact.Tooltip;

    public string? EffortText => EffortFact.Text;

    public string? EffortTooltip => EffortFact.Tooltip;

    public bool ShowEffortRow => EffortText is not null;

    public string? ContextText => ContextFact.Text;

    public string? ContextTooltip => ContextFact.Tooltip;

    public double? ContextUsedFraction => AgentCardFacts.ContextFraction(FreshStatusline, HarnessUsage);

    public NavTone ContextBarTone => AgentCardFacts.ContextTone(ContextUsedFraction);

    private AgentCardFacts.ExactUsage Exact => AgentCardFacts.ResolveExact(Usage, Telemetry);

    public string? TokensText => AgentCardFacts.TokensText(Usage, Exact, HarnessUsage);

    public string? CacheText => AgentCardFacts.CacheText(Usage, Exact, HarnessUsage);

    public string? TokensTooltip => AgentCardFacts.TokensTooltip(Usage, Exact, TelemetryLaunch, HarnessUsage);

    public string? TokensRowTooltip => AgentCardFacts.TokensRowTooltip(CacheText, TokensTooltip);

    public string? CostText => AgentCardFacts.CostText(FreshStatusline, Exact, HarnessUsage);

    public string? CostTooltip => AgentCardFacts.CostTooltip(FreshStatusline, Exact, HarnessUsage);

    /// <summary>
    /// Yields the primary's fresh statusline first, then each card's fresh statusline. Stale ones
    /// are skipped.
    /// </summary>
    private IEnumerable<StatuslineSnapshot> AttachedFreshStatuslines
    {
        get
        {
            var primary = FreshStatusline;
            if (primary is not null)
            {
                yield return primary;
            }
            foreach (var card in ExtraSessions)
            {
                var fresh = card.Fresh;
                if (fresh is not null)
                {
                    yield return fresh;
                }
            }
        }
    }

    /// <summary>
    /// Newest received fresh statusline that carries a five-hour percentage, from the primary or
    /// any card. Example: primary at 10:00 and a card at 10:02, both with a percentage, gives the
    /// card's.
    /// </summary>
    private StatuslineSnapshot? FiveHourWindow => AttachedFreshStatuslines
        .Where(s => s.FiveHourUsedPct.HasValue)
        .OrderByDescending(s => s.ReceivedAtUtc)
        .FirstOrDefault();

    private StatuslineSnapshot? SevenDayWindow => AttachedFreshStatuslines
        .Where(s => s.SevenDayUsedPct.HasValue)
        .OrderByDescending(s => s.ReceivedAtUtc)
        .FirstOrDefault();

    internal DateTimeOffset? FiveHourResetsAt => FiveHourWindow?.FiveHourResetsAt;

    public bool ShowFiveHourRow => FiveHourWindow is not null;

    public bool ShowSevenDayRow => SevenDayWindow is not null;

    public bool ShowRateLimitHint =>
        ShowUsageSection && !ShowFiveHourRow && !ShowSevenDayRow && !ShowCodexFiveHourRow && !ShowCodexSevenDayRow;

    public string? FiveHourText =>
        FormatWindow(FiveHourWindow?.FiveHourUsedPct, FiveHourWindow?.FiveHourResetsAt, UtcNow(), LocalZone);

    public string? SevenDayText =>
        FormatWindow(SevenDayWindow?.SevenDayUsedPct, SevenDayWindow?.SevenDayResetsAt, UtcNow(), LocalZone);

    public string? FiveHourTooltip => AgentCardFacts.FormatWindowTooltip(FiveHourWindow?.FiveHourResetsAt, LocalZone);

    public string? SevenDayTooltip => AgentCardFacts.FormatWindowTooltip(SevenDayWindow?.SevenDayResetsAt, LocalZone);

    private IEnumerable<(IReadOnlyList<HarnessRateWindow> Windows, DateTime ReportedAt)> AttachedCodexLimits
    {
        get
        {
            // The primary contributes only while its limits are live and its harness usage is of
            // kind "codex" with a report time.
            if (_primaryLimitsLive
                && HarnessUsage is { HarnessKind: "codex" } primary
                && primary.RateLimitsAtUtc is { } reportedAt)
            {
                yield return (primary.RateLimits, reportedAt);
            }
            foreach (var card in ExtraSessions)
            {
                if (card.CodexLimits is { } limits)
                {
                    yield return limits;
                }
            }
        }
    }

    /// <summary>
    /// Picks, across the primary and the cards, the window of the given length from the latest
    /// report, skipping windows already reset at UtcNow(). Windows without a reset time are kept.
    /// On equal report times the first one found wins.
    /// </summary>
    private (HarnessRateWindow Window, DateTime ReportedAt)? CodexWindow(int minutes)
    {
        var now = UtcNow();
        (HarnessRateWindow Window, DateTime ReportedAt)? best = null;
        foreach (var (windows, reportedAt) in AttachedCodexLimits)
        {
            foreach (var window in windows)
            {
                if (window.WindowMinutes != minutes)
                {
                    continue;
                }
                if (window.ResetsAt is { } resetsAt && resetsAt.UtcDateTime <= now)
                {
                    continue;
                }
                if (best is null || reportedAt > best.Value.ReportedAt)
                {
                    best = (window, reportedAt);
                }
            }
        }
        return best;
    }

    private (HarnessRateWindow Window, DateTime ReportedAt)? CodexFiveHourWindow => CodexWindow(300);

    private (HarnessRateWindow Window, DateTime ReportedAt)? CodexSevenDayWindow => CodexWindow(10080);

    public string? CodexFiveHourText => CodexWindowText(CodexFiveHourWindow);

    public string? CodexSevenDayText => CodexWindowText(CodexSevenDayWindow);

    public string? CodexFiveHourTooltip => CodexWindowTooltip(CodexFiveHourWindow);

    public string? CodexSevenDayTooltip => CodexWindowTooltip(CodexSevenDayWindow);

    /// <summary>
    /// Captions appear only when statusline-based and codex-based rows are shown together.
    /// </summary>
    public bool ShowLimitCaptions =>
        (ShowFiveHourRow || ShowSevenDayRow) && (ShowCodexFiveHourRow || ShowCodexSevenDayRow);

    private string? CodexWindowText((HarnessRateWindow Window, DateTime ReportedAt)? window)
    {
        if (window is not { } value)
        {
            return null;
        }
        return FormatWindow(value.Window.UsedPct, value.Window.ResetsAt, UtcNow(), LocalZone);
    }

    private string? CodexWindowTooltip((HarnessRateWindow Window, DateTime ReportedAt)? window)
    {
        if (window is not { } value)
        {
            return null;
        }
        // ReportedAt is forced to UTC kind, converted to LocalZone and formatted with invariant
        // culture. The reset line, when present, comes before the reported line.
        var reportedLocal = TimeZoneInfo.ConvertTime(
            new DateTimeOffset(DateTime.SpecifyKind(value.ReportedAt, DateTimeKind.Utc)),
            LocalZone);
        var reported = "Reported " + reportedLocal.ToString("HH:mm", CultureInfo.InvariantCulture) + " by Codex";
        var resets = AgentCardFacts.FormatWindowTooltip(value.Window.ResetsAt, LocalZone);
        if (resets is null)
        {
            return reported;
        }
        return resets + "\n" + reported;
    }

    private string CodexLimitsSignature()
    {
        return $"{CodexFiveHourText}|{CodexFiveHourTooltip}|{CodexSevenDayText}|{CodexSevenDayTooltip}|{ShowLimitCaptions}";
    }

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
        OnPropertyChanged(nameof(ShowLimitCaptions));
    }

    /// <summary>
    /// Null unless the terminal is live. Otherwise it is the resume session id parsed from the
    /// worktree's harness command.
    /// </summary>
    private string? LiveResumeSessionId
    {
        get
        {
            var current = Node;
            if (current is null || !(TerminalLivenessResolver?.Invoke(current.Path) ?? false))
            {
                return null;
            }
            return HarnessCommandParser.Parse(HarnessCommandResolver?.Invoke(current.Path))?.ResumeSessionId;
        }
    }

    public string? BranchText => Details?.BranchName ?? Node?.BranchName;

    public string? BaseBranchText => Details?.BaseBranch;

    public string? BranchTooltip
    {
        get
        {
            var baseBranch = BaseBranchText;
            if (baseBranch is not null && BranchText is { } branch)
            {
                // Example: "feature" from "main" gives "feature\nfrom main".
                return branch + "\nfrom " + baseBranch;
            }
            return BranchText;
        }
    }

    /// <summary>
    /// Example: "↑2 ahead · ↓0 behind".
    /// </summary>
    public string AheadBehindText => $"↑{AheadCount} ahead · ↓{BehindCount} behind";

    public string? PathText => Details?.Path ?? Node?.Path;

    public string OpenFolderTooltip
    {
        get
        {
            var path = PathText;
            if (string.IsNullOrEmpty(path))
            {
                return "Open folder";
            }
            return "Open folder\n" + path;
        }
    }

    public string CreatedText
    {
        get
        {
            var dto = Details;
            if (dto is null)
            {
                return string.Empty;
            }
            return FormatTimestamp(dto.CreatedAt);
        }
    }

    public string LastActivityText
    {
        get
        {
            var dto = Details;
            if (dto is null)
            {
                return string.Empty;
            }
            return FormatTimestamp(dto.LastActivityAt);
        }
    }

    /// <summary>
    /// Purposes other than Feature and Agent fall back to the enum name.
    /// </summary>
    public string PurposeText => Details?.Purpose switch
    {
        null => string.Empty,
        WorktreePurpose.Feature => "Feature",
        WorktreePurpose.Agent => "Agent workspace",
        { } purpose => purpose.ToString(),
    };

    public string? TicketRefText => Details?.TicketRef;

    public bool HasTicketRef => !string.IsNullOrEmpty(Details?.TicketRef);

    public string HarnessNameText => ResolveHarness().Name;

    /// <summary>
    /// With no node or no command, the name is shown alone. Otherwise a non-empty profile is
    /// appended, e.g. name "X" with profile "work" gives "X · work".
    /// </summary>
    public string HarnessDisplayName
    {
        get
        {
            var (plain, name) = ResolveHarness();
            if (plain)
            {
                return name;
            }
            var profile = ClaudeProfileText;
            if (string.IsNullOrEmpty(profile))
            {
                return name;
            }
            return name + " · " + profile;
        }
    }

    /// <summary>
    /// The command is trimmed first. An empty command means "Shell". An unknown or "custom" kind
    /// shows the raw command; a known kind shows its DisplayName.
    /// </summary>
    private (bool Plain, string Name) ResolveHarness()
    {
        if (Node is null)
        {
            return (true, string.Empty);
        }
        var command = HarnessCommandResolver?.Invoke(Node.Path)?.Trim();
        if (string.IsNullOrEmpty(command))
        {
            return (true, "Shell");
        }
        var kind = AiHarness.InferKindFromCommandLine(command);
        return (false, kind is null or "custom" ? command : AiHarness.ForKind(kind).DisplayName);
    }

    private WorkspaceClaudeAccount? ClaudeAccount => Details?.ClaudeAccount;

    /// <summary>
    /// The account is hidden when the node's harness kind is "codex".
    /// </summary>
    private WorkspaceClaudeAccount? VisibleClaudeAccount
    {
        get
        {
            var account = ClaudeAccount;
            if (account is null || string.Equals(Node?.HarnessKind, "codex", StringComparison.Ordinal))
            {
                return null;
            }
            return account;
        }
    }

    public bool ShowProfileRow => VisibleClaudeAccount is not null;

    public bool ShowAccountRow => ShowProfileRow && HasClaudeAccountText;

    public string? ClaudeProfileText => VisibleClaudeAccount?.ProfileName;

    public string? ClaudeAccountText => VisibleClaudeAccount?.AccountText;

    public bool HasClaudeAccountText => ClaudeAccountText is not null;

    /// <summary>
    /// Shows the account text, or the profile name when no account text exists.
    /// </summary>
    public string? AccountRowText => ClaudeAccountText ?? ClaudeProfileText;

    public string? AccountRowTooltip
    {
        get
        {
            if (VisibleClaudeAccount is null)
            {
                return null;
            }
            var account = ClaudeAccountText;
            if (account is null)
            {
                return "Profile: " + ClaudeProfileText;
            }
            return "Profile: " + ClaudeProfileText + "\nAccount: " + account;
        }
    }

    /// <summary>
    /// The resolver's directory wins; the account's ConfigDirectory is the fallback.
    /// </summary>
    private string? ClaudeReadConfigDir =>
        (Node is { } current ? ClaudeConfigDirResolver?.Invoke(current.Path) : null)
        ?? ClaudeAccount?.ConfigDirectory;

    public string StatusText => Node?.AgentStatusText ?? "No active session";

    /// <summary>
    /// Precedence: fresh statusline, then hook, then transcript usage, then harness usage. A
    /// whitespace id becomes null.
    /// </summary>
    public string? SessionId
    {
        get
        {
            var id = FreshStatusline?.SessionId ?? Hook?.SessionId ?? Usage?.SessionId ?? HarnessUsage?.SessionId;
            if (!string.IsNullOrWhiteSpace(id))
            {
                return id;
            }
            return null;
        }
    }

    public bool HasSessionId => SessionId is not null;

    public string? ClaudeVersionText => FreshStatusline?.Version ?? Usage?.ClaudeVersion;

    public bool HasClaudeVersion => !string.IsNullOrWhiteSpace(ClaudeVersionText);

    /// <summary>
    /// Resuming is offered only on non-primary nodes with a known session id.
    /// </summary>
    public bool CanResume => SessionId != null && Node is { IsPrimary: false };

    [RelayCommand]
    private async Task OpenPathAsync()
    {
        var path = PathText;
        if (_scopeFactory is null || string.IsNullOrEmpty(path))
        {
            return;
        }
        // A missing opener or a failing open is silently ignored.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var opener = scope.ServiceProvider.GetService<IFilesystemOpener>();
            if (opener is not null)
            {
                await opener.OpenFolderAsync(path, CancellationToken.None);
            }
        }
        catch
        {
        }
    }

    [RelayCommand]
    private Task OpenTaskUrlAsync()
    {
        return OpenUrlAsync(Details?.SourceIssue?.Url);
    }

    [RelayCommand]
    private Task OpenPrUrlAsync()
    {
        return OpenUrlAsync(Details?.PullRequest?.ExternalUrl);
    }

    [RelayCommand]
    private Task OpenCloudSessionAsync()
    {
        return OpenUrlAsync(Details?.CloudSessionUrl);
    }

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
                await opener.OpenUrlAsync(url, CancellationToken.None);
            }
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void ResumeSession()
    {
        var current = Node;
        // CanResume guarantees SessionId is non-null here.
        if (current is not null && CanResume)
        {
            ResumeSessionRequested?.Invoke(this, new ResumeSessionRequest(current.Path, SessionId!));
        }
    }

    /// <summary>
    /// Raises every computed property. Each observable field's change hook calls it, so any input
    /// change refreshes the whole panel.
    /// </summary>
    private void RaiseDerived()
    {
        OnPropertyChanged(nameof(ShowPanel));
        OnPropertyChanged(nameof(ShowRail));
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
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(SessionId));
        OnPropertyChanged(nameof(HasSessionId));
        OnPropertyChanged(nameof(ClaudeVersionText));
        OnPropertyChanged(nameof(HasClaudeVersion));
        OnPropertyChanged(nameof(CanResume));
        RaiseScheduledEnter();
        RaiseRunApp();
    }

    /// <summary>
    /// Thin wrappers over the AgentCardFacts formatters.
    /// </summary>
    internal static string FormatTokens(long tokens)
    {
        return AgentCardFacts.FormatTokens(tokens);
    }

    internal static string FormatPct(double pct)
    {
        return AgentCardFacts.FormatPct(pct);
    }

    /// <summary>
    /// Example: 45s gives "in &lt;1m", 42m gives "in 42m", and 2h 5m gives "in 2h 5m". An overdue
    /// (negative) span also gives "in &lt;1m". Formatting uses invariant culture.
    /// </summary>
    internal static string FormatEta(TimeSpan eta)
    {
        if (eta < TimeSpan.FromMinutes(1))
        {
            return "in <1m";
        }
        if (eta.TotalHours < 1)
        {
            return string.Create(CultureInfo.InvariantCulture, $"in {eta.Minutes}m");
        }
        return string.Create(CultureInfo.InvariantCulture, $"in {(int)eta.TotalHours}h {eta.Minutes}m");
    }

    internal static string? FormatWindow(double? usedPct, DateTimeOffset? resetsAt, DateTime nowUtc, TimeZoneInfo zone)
    {
        return AgentCardFacts.FormatWindow(usedPct, resetsAt, nowUtc, zone);
    }

    private static string FormatTimestamp(DateTime utc)
    {
        // The value is forced to UTC kind before conversion, then formatted with the current
        // culture's short "g" pattern.
        var local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        return local.ToString("g", CultureInfo.CurrentCulture);
    }

    partial void OnNodeChanged(WorktreeNodeViewModel? value)
    {
        RaiseDerived();
    }

    partial void OnDetailsChanged(WorkspacePropertiesDto? value)
    {
        // The launch and the prompt preview are recomputed before RaiseDerived, so derived
        // properties read the new values.
        _launch = HarnessCommandParser.Parse(value?.HarnessCommand);
        _promptPreview = AgentSessionTitle.Clean(value?.InitialPrompt, PromptPreviewMaxLength);
        RaiseDerived();
    }

    partial void OnPrChecksChanged(IReadOnlyList<PrCheck>? value)
    {
        RaiseDerived();
    }

    partial void OnUsageChanged(ClaudeSessionUsage? value)
    {
        RaiseDerived();
    }

    partial void OnDefaultsChanged(ClaudeDefaultsInfo? value)
    {
        RaiseDerived();
    }

    partial void OnStatuslineChanged(StatuslineSnapshot? value)
    {
        RaiseDerived();
    }

    partial void OnHookChanged(HookSnapshot? value)
    {
        RaiseDerived();
    }

    partial void OnTelemetryChanged(ClaudeTelemetrySession? value)
    {
        RaiseDerived();
    }

    partial void OnTelemetryLaunchChanged(ClaudeTelemetryLaunch? value)
    {
        RaiseDerived();
    }

    partial void OnHarnessUsageChanged(HarnessSessionUsage? value)
    {
        RaiseDerived();
    }

    partial void OnAheadCountChanged(int value)
    {
        RaiseDerived();
    }

    partial void OnBehindCountChanged(int value)
    {
        RaiseDerived();
    }

    partial void OnHasUpstreamChanged(bool value)
    {
        RaiseDerived();
    }

    partial void OnIsPanelVisibleChanged(bool value)
    {
        RaiseDerived();
    }

    public sealed record ResumeSessionRequest(string Path, string SessionId);

    public sealed record ScheduleEnterRequest(string Path, DateTimeOffset? FiveHourResetsAt);

    public sealed record RunAppRequest(string Path, string Command);

    /// <summary>
    /// Result of ReadHarnessSessionAsync. HookedSessionId is written back into the caller's primary
    /// or card state.
    /// </summary>
    private readonly record struct HarnessRead(HarnessSessionUsage? Usage, bool LimitsLive, string? HookedSessionId);
}
