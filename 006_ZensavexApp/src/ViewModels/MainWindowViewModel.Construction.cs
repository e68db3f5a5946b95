using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Application.Services.AgentStatus;
using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Domain;
using Velopack.Sources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    public bool IsGitTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Git;
        // Setting false is ignored: these flags are radio-style, so only a true write changes the
        // tab and clearing one is done by selecting another.
        set { if (value) SelectedActivityTab = ActivityTab.Git; }
    }

    public bool IsSkillsTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Skills;
        set { if (value) SelectedActivityTab = ActivityTab.Skills; }
    }


    /// <summary>
    /// CanExecute follows ShowRepositoriesDashboard, whose field raises OpenDashboardCommand's
    /// CanExecuteChanged, so the button disables itself when the dashboard is switched off.
    /// </summary>
    [RelayCommand(CanExecute = nameof(ShowRepositoriesDashboard))]
    private void OpenDashboard()
    {
        ShowDashboard();
    }

    private void ShowRepositoryPage()
    {
        SelectedActivityTab = ActivityTab.RepositoryPage;
    }

    private void ShowWorkspaceScreen()
    {
        SelectedActivityTab = ActivityTab.Workspace;
    }


    public bool IsSidebarCollapsed => !IsSidebarExpanded;
    /// <summary>
    /// Min and max collapse to one width when the sidebar is collapsed, so the splitter cannot drag
    /// it open; both are 0 when the activity bar is hidden.
    /// </summary>
    public double SidebarMinWidth => ShowActivityBar ? (IsSidebarExpanded ? SidebarExpandedMinWidth : SidebarCollapsedWidth) : 0;


    [RelayCommand]
    private void ToggleSidebar()
    {
        IsSidebarExpanded = !IsSidebarExpanded;
        // Expanding restores the remembered width rather than the collapsed one, so a user-sized
        // sidebar comes back at its old size.
        SidebarWidth = IsSidebarExpanded ? _rememberedExpandedWidth : SidebarCollapsedWidth;
    }


    /// <summary>
    /// The worktree detail wins over the repository detail, which wins over the plain selection;
    /// clearing a more specific detail falls back to the next one.
    /// </summary>
    public object? Detail => _worktreeDetail ?? _repositoryDetail ?? Selection;


    /// <summary>
    /// With no current repository this yields an empty sequence, so the filters below never see
    /// null.
    /// </summary>
    public IEnumerable<WorktreeNodeViewModel> CurrentRepositoryWorktrees =>
        CurrentRepository?.Worktrees ?? Enumerable.Empty<WorktreeNodeViewModel>();


    public IEnumerable<BranchPickerItemViewModel> FilteredBranchPickerItems
    {
        get
        {
            // Materialized once, because the worktrees are enumerated twice below when all
            // branches are shown.
            var worktrees       = CurrentRepositoryWorktrees.ToList();
            var worktreeDisplayRows = worktrees
                .Select(w => new BranchPickerItemViewModel(w))
                .ToList();

            if (ShowAllBranches)
            {
                // Branch names already backed by a worktree, compared case-sensitively, so a local
                // branch is listed only once, as its worktree row.
                var worktreeBranches = worktrees
                    .Select(w => w.BranchName)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Select(n => n!)
                    .ToHashSet(StringComparer.Ordinal);

                foreach (var branch in AllLocalBranches)
                {
                    // Empty branch names and branches that already have a worktree row are
                    // skipped; a branch differing only in case from a worktree branch still gets
                    // its own row.
                    if (string.IsNullOrEmpty(branch) || worktreeBranches.Contains(branch))
                        continue;

                    worktreeDisplayRows.Add(new BranchPickerItemViewModel(branch));
                }
            }

            // The filter runs after the branch rows are merged in, so it matches worktree rows and
            // plain branch rows alike, by display name or branch name.
            var filter = BranchFilter?.Trim();
            if (!string.IsNullOrEmpty(filter))
            {
                worktreeDisplayRows = worktreeDisplayRows
                    .Where(i =>
                        i.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                        i.BranchName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            return worktreeDisplayRows;
        }
    }

    public IEnumerable<RepositoryNodeViewModel> FilteredRepositories
    {
        get
        {
            var filter = RepositoryFilter?.Trim();
            // An empty or whitespace filter returns the live collection itself, not a copy.
            if (string.IsNullOrEmpty(filter)) return AllRepositories;
            return AllRepositories.Where(r =>
                r.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Keyed by ordinal string comparison, so keys differing only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, AgentStatusSetupRecord> _checklistStatusRecords = new(StringComparer.Ordinal);
    internal Task ChecklistRefreshTask { get; private set; } = Task.CompletedTask;
    internal Task ChecklistStartupReadTask { get; private set; } = Task.CompletedTask;
    private readonly Dictionary<string, string> _sessionByCwd = new();
    /// <summary>
    /// One permit only: at most one refresh holds the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly HashSet<Guid> _pendingWorktreeDeletions = new();

    public ObservableCollection<RepositoryNodeViewModel> AllRepositories { get; } = new();
    public ObservableCollection<RepositoryNodeViewModel> RecentRepositories { get; } = new();
    public ObservableCollection<RepositoryNodeViewModel> OtherRepositories { get; } = new();
    public ObservableCollection<RepositoryGroupViewModel> RepositoryGroups { get; } = new();

    [ObservableProperty] private string statusMessage = string.Empty;


    public ObservableCollection<string> AllLocalBranches { get; } = [];


    /// <summary>
    /// Kept apart from SidebarWidth, which holds the collapsed width while collapsed, so the
    /// expanded size survives a collapse and re-expand.
    /// </summary>
    private double _rememberedExpandedWidth = 244;

    public InboxPanelViewModel Inbox { get; } = new();
    public ToastHostViewModel Toasts { get; } = new();
    public OnboardingViewModel Onboarding { get; } = new();
    public ZensavexAccountStatusViewModel ZensavexAccount { get; } = new();
    public HealthViewModel Health { get; } = new();
    public RepositoryPageViewModel RepositoryPage { get; private set; } = new();
    public RepositoriesDashboardViewModel Dashboard { get; private set; } = new();
    public ReviewsPanelViewModel Reviews { get; } = new();
    public SkillsExplorerViewModel Skills { get; private set; } = new();
    public AutomationViewModel Automation { get; private set; } = new();
    internal ScheduledEnterStore ScheduledEnters { get; } = new();
    private readonly AgentSessionStatusTracker _agentTracker = new();

    // Agent session per terminal tab key, so an interrupt typed in a background
    // tab still refreshes that session's sidebar status.
    private readonly Dictionary<string, AgentTabSession> _agentSessionByTab = new(StringComparer.Ordinal);
    private readonly HashSet<string> _interruptProbesInFlight = new(StringComparer.Ordinal);
    internal Task InterruptProbe { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// MinValue makes the first check see an elapsed interval, so the first git-view refresh is
    /// never throttled.
    /// </summary>
    private DateTime _gitViewRefreshedAt = DateTime.MinValue;
    /// <summary>
    /// The clock is injectable so tests can move time past the refresh interval without waiting.
    /// </summary>
    internal Func<DateTime> GitViewUtcNow { get; set; } = () => DateTime.UtcNow;
    private bool _windowActive = true;
    private bool _startupLandingPending = true;
    /// <summary>
    /// MinValue likewise lets the first automation probe run at once.
    /// </summary>
    private DateTime _automationProbedAt = DateTime.MinValue;
    // Last time each repository's PR review count was fetched. Together with
    // _gitViewRefreshedAt it keeps _gitStatusRefreshIntervalSeconds the single knob
    // for how often live git state is re-read.
    private readonly Dictionary<Guid, DateTime> _reviewCountRefreshedAt = new();

    // Whether a pane checkpoint points at a usable checkout, injected (like
    // GitViewUtcNow) so the restore-validation path is testable without touching disk.
    internal Func<string, bool> IsCheckoutUsable { get; set; } = CheckoutLiveness.IsUsable;

    // Completion of the sidebar refresh the current branch switch fires, exposed so
    // tests can await it (mirrors RefreshTask); swapped per switch, excluded from
    // RefreshTask's completion contract.
    internal Task BranchSwitchRefresh { get; private set; } = Task.CompletedTask;

    public ObservableCollection<WorkspaceRowViewModel> RailWorkspaces { get; } = new();

    // Wire state behind report-a-problem submission; reset per report. See
    // MainWindowViewModel.Report.cs and ReportDraft.cs.
    private readonly ReportDraft _reportDraft = new();

    // Lets tests await the crash-offer notification running after launch.
    internal Task CrashOfferTask { get; private set; } = Task.CompletedTask;

    // Source of the newest macOS crash report at or after a given instant. A seam so
    // startup-crash offer tests do not have to read the real ~/Library/Logs/DiagnosticReports.
    internal Func<DateTimeOffset, DateTimeOffset?> MacCrashReportSource { get; set; }
        = MacCrashReports.NewestSince;

    // Model aliases are resolved from the local Claude Code model catalog on demand.
    // Resolution is a filesystem read, never a network call, so it is safe to run off the
    // UI thread; the default seam keeps that read away from the UI thread too.
    internal Func<Task<ClaudeModelCatalog>> ClaudeModelCatalogSource { get; set; }
        = static () => ClaudeModelCatalogReader.LoadAsync();

    // Memo of per-repository terminal status-plugin coverage. A workspace's path is its
    // repository's path, so every worktree of a repository resolves through one check:
    // two rows and two active workspaces share a single probe. Forgotten on a repository
    // path change and on integration changes, whose re-runs write the plugin and produce
    // a different answer.
    private readonly Dictionary<string, Task<bool?>> _statusPluginMissing
        = new(StringComparer.Ordinal);
    internal FirstLaunchStatus FirstLaunchStatus { get; private set; } = FirstLaunchStatus.None;
    private readonly HashSet<Guid> _firstLaunchesStartedThisRun = new();

    // How long attachment creates wait before starting on facts that have not arrived.
    // A seam like GitViewUtcNow, so tests skip the real wait instead of paying it.
    internal TimeSpan CreateStatusFactsWait { get; set; } = TimeSpan.FromSeconds(3);

    // Repository-mutating folder-link work (lazy conversation creation, reattach) runs
    // off the UI thread one at a time; tests await this after activating a session.
    internal Task FolderLinkConversationWrite { get; private set; } = Task.CompletedTask;

    // Off-thread "still checked out somewhere else?" refresh behind the cached-view
    // recovery banner; tests await it.
    internal Task FolderRecoveryFactsRefresh { get; private set; } = Task.CompletedTask;

    // Folder sessions mid-removal: the sidebar /remove path removes its row into the
    // same recently-removed lifecycle the rail X uses, so a still-running close
    // confirmation on a row that is already leaving must not park or overwrite that
    // lifecycle. Checked where the checkout is recorded and where a confirmed close
    // finishes.
    private readonly HashSet<Guid> _folderSessionsRemovingHere = new();

    // The consolidated folder-recovery decision's fact gathering (checkout liveness,
    // claims), serialized off the UI thread; tests await it.
    internal Task FolderRecoveryOfferTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// AllFolders feeds the RECENT and ALL groups through RecentFolders and OtherFolders, which
    /// InitRepositoryGroups passes in beside the repository lists.
    /// </summary>
    public ObservableCollection<FolderNodeViewModel> AllFolders { get; } = new();
    public ObservableCollection<FolderNodeViewModel> RecentFolders { get; } = new();
    public ObservableCollection<FolderNodeViewModel> OtherFolders { get; } = new();
    public FolderPageViewModel FolderPage { get; } = new();
    internal Task FolderSessionResumeTask { get; private set; } = Task.CompletedTask;

    // Folder sessions whose agent was stopped by an explicit Zensavex close (rail X or
    // folder-session screen stop). Cleared when the session-file poll observes a
    // previously running agent stop WITHOUT such a close, which then marks the
    // checkout for resume-recovery; checkout removal closes without the mark.
    private readonly HashSet<Guid> _folderSessionsStoppedWithZensavex = new();
    // Agent-tab-runtime key -> folder session id, for routing process-exit
    // notifications back to today's agent runtime.
    private readonly Dictionary<string, Guid> _folderSessionBySessionKey = new(StringComparer.Ordinal);

    // Standalone agent session (chat context) lifecycle, parallel to the folder ones.
    private readonly Dictionary<string, Guid> _standaloneSessionBySessionKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Per folder-session last count-refresh time, used to throttle the background session-count
    /// refresh.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _folderSessionCountRefreshedAt = new();

    // Lets tests await the throttled, background session-count refresh.
    internal Task FolderSessionCountRefresh { get; private set; } = Task.CompletedTask;
    // The folder<->repository merge's off-thread git rediscovery; swapped per merge
    // batch, excluded from RefreshTask's completion contract (like BranchSwitchRefresh).
    internal Task FolderRepositoryMerge { get; private set; } = Task.CompletedTask;

    // Lets tests await the single visible prompt for a manual folder-open refusal.
    internal Task FolderRefusalDialogTask { get; private set; } = Task.CompletedTask;

    // Lets tests await the guided-setup wizard's off-thread, possibly failing
    // first-landing completion: the wizard closes immediately, this tracks the work.
    internal Task SetupWizardTask { get; private set; } = Task.CompletedTask;
    // The code-host choice the wizard's first landing probes for and adopts: the
    // catalog default normally, the user's pick while guided setup runs.
    private CodeHostChoice _setupCodeHostChoice = CodeHostChoice.Default;

    public ObservableCollection<StandaloneSessionNodeViewModel> AllStandaloneSessions { get; } = new();

    // The top-level chat-threads list (not nested in the workspace list),
    // ordered by most recently active.
    public ObservableCollection<StandaloneSessionNodeViewModel> StandaloneSessions { get; } = new();

    // Agent tab keys whose conversation-title backfill was already asked for, so the
    // lazy generation (which for a filename-only title costs an agent call) runs at
    // most once per tab per window rather than on every conversation refresh. The
    // background job itself skips non-placeholder titles, so an answer that found
    // nothing nameable is never re-asked either. One asker per conversation: only
    // the primary tab's transcript is ever read.
    private readonly HashSet<Guid> _agentTitleBackfillAsked = new();
    /// <summary>
    /// Parameterless constructor for the designer only: services are unset, and only the groups and
    /// a preview status are filled in.
    /// </summary>
    public MainWindowViewModel()
    {
        InitRepositoryGroups();
        StatusMessage = "Design-time preview.";
    }

    /// <summary>
    /// Both constructors call this, so RepositoryGroups always holds exactly RECENT then ALL, each
    /// bound to the live repository and folder lists.
    /// </summary>
    private void InitRepositoryGroups()
    {
        _recentGroup = new RepositoryGroupViewModel("RECENT", RecentRepositories, RecentFolders);
        _otherGroup  = new RepositoryGroupViewModel("ALL",    OtherRepositories,  OtherFolders);
        RepositoryGroups.Add(_recentGroup);
        RepositoryGroups.Add(_otherGroup);
    }

    /// <summary>
    /// The folder-session notifier is optional; without it folder-session change events are never
    /// subscribed.
    /// </summary>
    public MainWindowViewModel(IServiceScopeFactory scopeFactory, IFolderPicker folderPicker, ITerminalLauncher terminalLauncher, IFilesystemOpener filesystemOpener, IExternalEditorLauncher externalEditorLauncher, ILogger<MainWindowViewModel> logger, EventCenterViewModel eventCenter, IRepositoryListChangeNotifier repositoryListChangeNotifier, IUpdateAvailableNotifier updateAvailableNotifier, IAgentStatusNotifier agentStatusNotifier, ISessionOpenNotifier sessionOpenNotifier, IWorktreeFocusNotifier worktreeFocusNotifier, IInboxFocusNotifier inboxFocusNotifier, IAppActivationNotifier appActivationNotifier, IDesktopNotifier desktopNotifier, Zensavex.App.Services.IDialogService dialogService, IAppBadgeService appBadgeService, Zensavex.Application.Services.FolderSessions.IFolderSessionChangeNotifier? folderSessionChangeNotifier = null)
    {
        _scopeFactory = scopeFactory;
        _folderPicker = folderPicker;
        _terminalLauncher = terminalLauncher;
        _filesystemOpener = filesystemOpener;
        _externalEditorLauncher = externalEditorLauncher;
        _logger = logger;
        EventCenter = eventCenter;
        _repositoryListChangeNotifier = repositoryListChangeNotifier;
        // Events are subscribed while the fields are assigned, so a handler can fire before the
        // rest of construction finishes; handlers must cope with the later members still being
        // their default instances.
        _repositoryListChangeNotifier.RepositoriesChanged += OnRepositoriesChanged;
        _updateAvailableNotifier = updateAvailableNotifier;
        _updateAvailableNotifier.UpdateAvailable += OnUpdateAvailable;
        _agentStatusNotifier = agentStatusNotifier;
        _agentStatusNotifier.AgentStatusChanged += OnAgentStatusChanged;
        _sessionOpenNotifier = sessionOpenNotifier;
        _sessionOpenNotifier.SessionOpenRequested += OnSessionOpenRequested;
        _worktreeFocusNotifier = worktreeFocusNotifier;
        _worktreeFocusNotifier.WorktreeFocusRequested += OnWorktreeFocusRequested;
        _inboxFocusNotifier = inboxFocusNotifier;
        _inboxFocusNotifier.InboxFocusRequested += OnInboxFocusRequested;
        _appActivationNotifier = appActivationNotifier;
        _appActivationNotifier.ActivationRequested += OnAppActivationRequested;
        _folderSessionChangeNotifier = folderSessionChangeNotifier;
        if (_folderSessionChangeNotifier != null)
            _folderSessionChangeNotifier.Changed += OnFolderSessionsChanged;
        _desktopNotifier = desktopNotifier;
        _dialogService = dialogService;
        _appBadgeService = appBadgeService;
        InitRepositoryGroups();
        // Onboarding is replaced here, not set up before, so anything that grabbed the default
        // instance earlier is holding a different object.
        Onboarding = new OnboardingViewModel(scopeFactory, logger);
        Onboarding.TipsReenabled += OnOnboardingTipsReenabled;
        ZensavexAccount = new ZensavexAccountStatusViewModel(scopeFactory)
        {
            OpenAccountSettings = OpenZensavexAccountSettingsAsync,
            CheckForUpdates = CheckForUpdatesAsync,
            ShowError = ShowErrorDialogAsync,
            OpenUrl = url => filesystemOpener.OpenUrlAsync(url),
            Toasts = Toasts
        };

        // Subscribed on the dialog service passed in; it is not kept for unsubscribing here.
        dialogService.ModalOpening += OnModalOpening;

        AiPanel = new AiPanelViewModel(scopeFactory);
        AiPanel.Toasts = Toasts;
        AiPanel.WorkspaceSkills.ToastHost = Toasts;
        // Runs before each agent launch from the AI panel, so launch preparation stays in this
        // view model.
        AiPanel.BeforeAgentLaunchAsync = PrepareAgentLaunchAsync;

        Health = new HealthViewModel(scopeFactory);
        Health.BreakStarted += OnHealthBreakStarted;
        Health.BreakEnded += OnHealthBreakEnded;
        // Created after Onboarding is replaced, so the repository page gets the same Onboarding
        // instance as the rest of the window.
        RepositoryPage = new RepositoryPageViewModel(scopeFactory) { Toasts = Toasts, Onboarding = Onboarding };
        // A lambda, not the delegate value, so a later swap of IsCheckoutUsable, as tests do, also
        // reaches the repository page.
        RepositoryPage.IsCheckoutUsable = path => IsCheckoutUsable(path);
        Dashboard = new RepositoriesDashboardViewModel(scopeFactory, AllRepositories) { Toasts = Toasts };
        Skills = new SkillsExplorerViewModel(scopeFactory) { ToastHost = Toasts };
        Automation = new AutomationViewModel(scopeFactory) { Toasts = Toasts };
        Automation.ContinueAgentInTerminal = ContinueAgentInTerminalAsync;
        // The Task from RefreshAsync is dropped, so the event handler does not wait for the
        // refresh to finish.
        AiPanel.TerminalWorktreeCreated += (_, _) => RefreshAsync();
        AiPanel.PrimarySessionTitleChanged += OnPrimarySessionTitleChanged;
        AiPanel.RunningTerminalsChanged += (_, _) => ReconcileWorkspaceHighlight();
        AiPanel.WorkspaceTerminalsExited += (_, dir) =>
        {
            ClearStaleAgentStatus(dir);
            ForgetAgentTabsOf(dir);
            // Only the last tab of the workspace closing hands the workspace to
            // the MRU fallback; a close while siblings survive changes nothing.
            ForgetWorkspaceUsage(dir);
            // Cancel returns true only if an entry existed, so the toast shows only when a
            // scheduled Enter was actually dropped.
            if (ScheduledEnters.Cancel(dir))
                Toasts.Show("Scheduled Enter cancelled. The workspace terminal exited.");
        };
        AiPanel.WorkspaceContentEmptied += (_, _) =>
        {
            // Only reacts while the workspace screen is showing; emptying a workspace in the
            // background leaves the user's current screen alone.
            if (!IsWorkspaceTabSelected) return;
            // Closing the last terminal tab of the current workspace lands the rail
            // on that workspace's own path: repository or folder-session checkout.
            if (CurrentRepository is { } repo)
                SelectRepository(repo);
            else if (CurrentFolder is { } folder)
                SelectFolder(folder);
        };
        AiPanel.TerminalTabExited += (_, tab) =>
        {
            ForgetTabUsage(tab.TabKey);
            ForgetAgentTab(tab.TabKey);
            // The scheduled Enter is cancelled only when it targets this very tab; closing a
            // sibling tab in the same directory keeps it.
            if (ScheduledEnters.TryGet(tab.Directory) is { } entry &&
                string.Equals(entry.TabKey, tab.TabKey, StringComparison.Ordinal) &&
                ScheduledEnters.Cancel(tab.Directory))
                Toasts.Show("Scheduled Enter cancelled. Its terminal tab closed.");
        };
        AiPanel.AgentInterruptKeyTyped += OnAgentInterruptKeyTyped;
        AiPanel.AgentTerminalStatusReported +=
            (_, e) => _agentStatusNotifier?.Notify(e);

        // The terminal appears on submit, which selects the rail's active
        // workspace first; flip the screen in the same call so the switch goes
        // straight from the surface the user was on to the terminal launch
        // screen, instead of flashing whatever that selection showed for a frame.
        AiPanel.WorkspaceLaunchStarted += (_, _) => ShowWorkspaceScreen();

        // Same-call contract for the workspace screen: launching the already
        // visible chat keeps the main window on it, with no frame on the old
        // surface in between.
        AiPanel.IsWorkspaceScreenShown = IsWorkspaceTabSelected;
        WireFolderSessionPanel();
        Automation.OpenIntegrationsAction = OpenIntegrationsAsync;
        Automation.OpenAutomationSettingsAction = OpenAutomationSettingsAsync;
        Automation.CheckForUpdatesAction = CheckForUpdatesAsync;
        AiPanel.Properties.ResumeSessionRequested += OnPropertiesResumeSessionRequested;
        AiPanel.Properties.Toasts = Toasts;
        AiPanel.Properties.Onboarding = Onboarding;
        AiPanel.Properties.ScheduledEnters = ScheduledEnters;
        AiPanel.Properties.ScheduleEnterRequested += OnPropertiesScheduleEnterRequested;
        AiPanel.Properties.ReviewChangesRequested += (_, _) =>
        {
            ShowWorkspaceScreen();
            AiPanel.ShowGit();
            _worktreeDetail?.SwitchToReviewTab();
        };
        AiPanel.Properties.CreatePrRequested += (_, _) =>
        {
            ShowWorkspaceScreen();
            AiPanel.ShowGit();
            // Execution is guarded by CanExecute, so with no worktree detail or a disabled command
            // the request does nothing beyond switching screens.
            if ((_worktreeDetail?.CreatePrCommand.CanExecute(null) ?? false))
                _worktreeDetail.CreatePrCommand.Execute(null);
        };
        AiPanel.Properties.RepoSkillsRequested += (_, _) =>
        {
            ShowWorkspaceScreen();
            AiPanel.ShowRepoSkills();
        };
        AiPanel.Properties.RunAppRequested += OnPropertiesRunAppRequested;

        // Replaces the default inbox before any inbox handlers are attached, so all subscriptions
        // below land on this instance.
        Inbox = new InboxPanelViewModel(scopeFactory);
        Inbox.Toasts = Toasts;
        Inbox.Onboarding = Onboarding;
        // Runs before PropertyChanged is subscribed, so the starting state is applied directly and
        // not through a change event.
        UpdateInboxOnScreen();
        Inbox.PropertyChanged += OnInboxPropertyChanged;
        Inbox.AgentSessionActivateRequested += OnAgentSessionActivateRequested;
        Inbox.StartWorkspaceRequested += OnInboxStartWorkspaceRequested;
        Inbox.FolderSessionPathResolver = path =>
        {
            // Standalone chats are path-backed and opened by path; folder ids
            // here are folder-session ids, resolved to their now checkout.
            if (StandaloneSessionAt(path)?.Path is { } standalonePath)
                return standalonePath;
            // Returns null when no folder session owns the path; an owner with no path falls back
            // to the path that was passed in.
            return TryResolveFolderSessionOwner(path, null, out var folder)
                ? folder?.Path ?? path
                : null;
        };
        AiPanel.StandaloneRelaunchHandler = RelaunchStandaloneSessionAsync;
    }

    /// <summary>
    /// async void, as an event handler requires: an exception escaping the awaited call is not
    /// returned to any caller.
    /// </summary>
    private async void OnInboxStartWorkspaceRequested(object? sender, StartWorkspaceRequest request) =>
        await HandleInboxStartWorkspaceRequestedAsync(request);
}
