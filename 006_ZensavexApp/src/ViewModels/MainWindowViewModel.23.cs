using Zensavex.Application.Dto.AgentUsage;
using Zensavex.Application.Dto.AgentUsageWarning;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Dto.GitAccount;
using Zensavex.Application.Dto.RepositoryMerge;
using Zensavex.Application.Dto.Session;
using System.ComponentModel;
using Zensavex.Application.Dto.Update;
using Zensavex.Application.Dto.Workspace;
using Zensavex.Application.Dto.BlockedPrReview;
using Zensavex.Application.Dto.MergedPrReview;
using Zensavex.Application.Dto.ReadyForReviewPrConflict;
using Zensavex.Application.Dto.TrackedPrReview;
using Zensavex.Domain;
using Avalonia.Threading;
using Zensavex.Application.Dto.HarnessSkill;
using Zensavex.Application.Dto.HarnessSetup;
using Zensavex.Application.Dto.HarnessMcp;
using Zensavex.Application.Dto.ClaudeCode;
using Zensavex.Application.Dto.PluginInstall;
using Zensavex.Application.Dto.PluginVersion;
using Zensavex.Application.Dto.CodexApp;
using Zensavex.Application.Dto.OpenCodeApp;
using Zensavex.Application.Dto.Repository;
using Zensavex.App.Agent.AskUser;
using Zensavex.Application.Dto.Health;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Health;
using Zensavex.Application.Services.AgentConversations;
using Zensavex.Application.Services.GitAccount;
using Zensavex.Application.Services.ReadyForReview;
using Zensavex.Application.Services.SessionHistory;
using Zensavex.Application.Services.TransientState.ClaudeCode;
using Zensavex.Application.Services.TransientState.CodexApp;
using Zensavex.Application.Services.TransientState.KiloApp;
using Zensavex.Application.Workspace;
using Zensavex.App.Services;
using Zensavex.App.Terminal;
using Zensavex.App.ViewModels.Sessions;
using Zensavex.Application.Services.AgentExports;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Application.Services.TransientState.OpenCodeApp;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IFolderPicker _folderPicker;
    private readonly ITerminalLauncher _terminalLauncher;
    private readonly IFilesystemOpener _filesystemOpener;
    private readonly IExternalEditorLauncher _externalEditorLauncher;
    private readonly ILogger<MainWindowViewModel>? _logger;
    private readonly IRepositoryListChangeNotifier _repositoryListChangeNotifier;
    private readonly IUpdateAvailableNotifier _updateAvailableNotifier;
    private readonly IAgentStatusNotifier _agentStatusNotifier;
    private readonly ISessionOpenNotifier _sessionOpenNotifier;
    private readonly IWorktreeFocusNotifier _worktreeFocusNotifier;
    private readonly IInboxFocusNotifier _inboxFocusNotifier;
    private readonly IAppActivationNotifier _appActivationNotifier;
    private readonly IDesktopNotifier _desktopNotifier;
    private readonly IDialogService _dialogService;
    private readonly IAppBadgeService _appBadgeService;
    private readonly IFolderSessionChangeNotifier _folderSessionChangeNotifier;
    private WorktreeDetailViewModel? _worktreeDetail;
    private RepositoryDetailViewModel? _repositoryDetail;
    private FolderSessionReviewViewModel? _folderReview;
    private Action? _deferredNavigation;
    private bool _updateDialogShown;
    private bool _claudeCodePluginPromptShown;
    private Task? _claudePluginPreflightTask;
    private bool _codexPluginPromptShown;
    private Task? _codexPluginPreflightTask;
    private bool _openCodePluginPromptShown;
    private Task? _openCodePluginPreflightTask;
    private RepositoryGroupViewModel? _recentGroup;
    private RepositoryGroupViewModel? _otherGroup;
    private bool? _lastGroupingActive;
    private (Guid, bool)? _lastSelectionSection;
    private bool _screenChosenSinceLaunch;
    private string? _lastUnmatchedAgentCwd;
    private IAgentUsageStore? _usageStore;
    private IAgentTranscriptProbe? _transcriptProbe;
    private WorkspaceRowViewModel? _highlightedRow;
    private bool _crashOfferConsidered;
    private bool _startupOffersSuppressed;
    private string? _pluginUpdateInstalledVersion;
    private string? _pluginUpdateShippedVersion;
    private string? _openCodePluginUpdateShippedVersion;
    private bool _zensavexCliChecked;
    private const int RecentAgentWindowDays = 14;
    private long _folderRecoveryFactsTicket;

    [ObservableProperty]
    private bool hasRecentRepositories;

    [ObservableProperty]
    private object? selection;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private RepositoryNodeViewModel? currentRepository;

    [ObservableProperty]
    private WorktreeNodeViewModel? currentWorktree;

    [ObservableProperty]
    private FolderNodeViewModel? currentFolder;

    [ObservableProperty]
    private bool showAllBranches;

    /// <summary>Index of the active tab in the workspace's Branches / Pull requests group;
    /// <see cref="BranchPickerTab"/> is its typed view.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBranchesTabSelected), nameof(IsPrsTabSelected), nameof(BranchPickerTab))]
    private int branchPickerTabIndex;

    [ObservableProperty]
    private bool showCoauthors;

    [ObservableProperty]
    private bool showAutomation;

    /// <summary>
    /// The selected activity-bar section. The Repositories and Automation sections can only be selected while shown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInboxTabSelected), nameof(IsRepositoriesTabSelected), nameof(IsRepositoryPageSelected), nameof(IsWorkspaceTabSelected), nameof(IsReviewsTabSelected), nameof(IsGitTabSelected), nameof(IsSkillsTabSelected), nameof(IsFolderPageSelected), nameof(IsAutomationTabSelected))]
    private ActivityTab selectedActivityTab;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRailOverflow), nameof(RailOverflowLabel), nameof(HasRailWorkspaces))]
    private int railOverflowCount;

    public EventCenterViewModel EventCenter { get; }

    public AiPanelViewModel AiPanel { get; }

    /// <summary>The strongly-typed view over <see cref="BranchPickerTabIndex"/>; read-only.</summary>
    public BranchPickerTab BranchPickerTab => (BranchPickerTab)BranchPickerTabIndex;

    public bool IsBranchesTabSelected => BranchPickerTab == BranchPickerTab.Branches;

    public bool IsPrsTabSelected => BranchPickerTab == BranchPickerTab.PullRequests;

    /// <summary>
    /// True when experimental features are enabled for this build.
    /// </summary>
    public bool IsExperimentalEnabled => BuildInfo.ExperimentalFeaturesEnabled;

    /// <summary>
    /// The diagnostics status strip is visible in debug builds only.
    /// </summary>
    public bool ShowStatusStrip => BuildInfo.IsDebugBuild;

    public bool IsInboxTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Inbox;
        set { if (value) SelectedActivityTab = ActivityTab.Inbox; }
    }

    public bool IsRepositoriesTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Repositories;
        // The setter ignores true while the dashboard is hidden, so a bound radio button cannot
        // select a section that has no visible content. Setting false never changes the section;
        // another tab's true does that.
        set { if (value && ShowRepositoriesDashboard) SelectedActivityTab = ActivityTab.Repositories; }
    }

    public bool IsRepositoryPageSelected
    {
        get => SelectedActivityTab == ActivityTab.RepositoryPage;
        set { if (value) SelectedActivityTab = ActivityTab.RepositoryPage; }
    }

    public bool IsWorkspaceTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Workspace;
        set { if (value) SelectedActivityTab = ActivityTab.Workspace; }
    }

    public bool IsReviewsTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Reviews;
        set { if (value) SelectedActivityTab = ActivityTab.Reviews; }
    }

    public bool IsGitTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Git;
        set { if (value) SelectedActivityTab = ActivityTab.Git; }
    }

    public bool IsSkillsTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Skills;
        set { if (value) SelectedActivityTab = ActivityTab.Skills; }
    }

    public bool IsAutomationTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Automation;
        // Like the Repositories setter, this ignores true while Automation is hidden.
        set { if (value && ShowAutomation) SelectedActivityTab = ActivityTab.Automation; }
    }

    private void ShowDashboard()
    {
        // The guard mirrors the command's CanExecute, so callers outside the command cannot bypass
        // it.
        if (!ShowRepositoriesDashboard)
        {
            return;
        }

        SelectedActivityTab = ActivityTab.Repositories;
    }

    [RelayCommand(CanExecute = nameof(ShowRepositoriesDashboard))]
    private void OpenDashboard() => ShowDashboard();

    private void ShowRepositoryPage()
    {
        SelectedActivityTab = ActivityTab.RepositoryPage;
    }

    private void ShowWorkspaceScreen()
    {
        SelectedActivityTab = ActivityTab.Workspace;
    }

    internal void ShowAutomationScreen()
    {
        // Callers inside the app may call this while Automation is hidden; in that case the
        // selected section stays unchanged.
        if (!ShowAutomation)
        {
            return;
        }

        SelectedActivityTab = ActivityTab.Automation;
    }

    /// <summary>
    /// Continues an automation run's agent step in a terminal session in the agent's worktree, resuming its
    /// harness, profile and session. Returns <c>null</c> when the terminal took the work, else a message
    /// explaining why it could not.
    /// </summary>
    internal async Task<string?> ContinueAgentInTerminalAsync(WorkflowRunAgentRef agent)
    {
        ArgumentNullException.ThrowIfNull(agent);
        var worktreePath = agent.WorktreePath;
        // Both null and empty paths are rejected, because the terminal session and the repository
        // lookup both need a concrete directory.
        if (string.IsNullOrEmpty(worktreePath))
        {
            return "Zensavex does not know this agent's worktree, so it cannot open a terminal there.";
        }

        // Returns a message rather than throwing so the caller can always show a reason to the
        // user; null from this method means success, never failure.
        if (AiPanel is null)
        {
            return "Zensavex could not open the terminal for this session.";
        }

        try
        {
            // While a break is active the request is stored as the deferred navigation and null is
            // returned, so the caller treats it as handled although no terminal has opened yet. A
            // later request overwrites an earlier stored one, so only the most recent is replayed.
            if (Health.IsBreakActive)
            {
                // During a break the request is deferred and re-issued later.
                _deferredNavigation = () => _ = ContinueAgentInTerminalAsync(agent);
                return null;
            }

            ActivateMainWindow();
            var repositoryNode = FindRepositoryByPath(worktreePath);
            // The repository is only assigned when it differs, which avoids a redundant
            // property-change notification and any reloads it would trigger. When no repository
            // matches the path, the current one is left as it is and a null id is passed on.
            if (repositoryNode is not null && !ReferenceEquals(CurrentRepository, repositoryNode))
            {
                CurrentRepository = repositoryNode;
            }

            // The Workspace screen is selected before the session opens, so the terminal appears
            // in the visible pane and not behind another section.
            ShowWorkspaceScreen();
            return await AiPanel.OpenAgentSessionAsync(
                worktreePath, repositoryNode?.Id, agent.HarnessKind, agent.SessionId, agent.Profile);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Continuing a run's agent step in a terminal failed");
            return "Zensavex could not open the terminal for this session.";
        }
    }

    public bool IsSidebarCollapsed => !IsSidebarExpanded;

    private const double SidebarCollapsedWidth = 54;
    private const double SidebarExpandedMinWidth = 180;
    private const double SidebarExpandedMaxWidth = 480;
    private const double SidebarDefaultWidth = 244;

    /// <summary>The narrowest the sidebar can be: icon-only when collapsed, zero while the activity bar is hidden.</summary>
    public double SidebarMinWidth => ShowActivityBar ? (IsSidebarExpanded ? SidebarExpandedMinWidth : SidebarCollapsedWidth) : 0;
    /// <summary>The widest the panel reaches via the splitter/window-edge drag.</summary>
    public double SidebarMaxWidth => ShowActivityBar ? (IsSidebarExpanded ? SidebarExpandedMaxWidth : SidebarCollapsedWidth) : 0;

    [RelayCommand]
    private void ToggleSidebar()
    {
        IsSidebarExpanded = !IsSidebarExpanded;
        // Collapsing forces the icon-only width, and expanding restores the last remembered
        // expanded width, so a drag made while expanded survives a collapse and re-expand.
        SidebarWidth = IsSidebarExpanded ? _rememberedExpandedWidth : SidebarCollapsedWidth;
    }

    public int InboxCount => Inbox.UnreadCount;

    public int ReviewsCount => 2;

    /// <summary>
    /// The worktree detail takes precedence over the repository detail, and both take precedence
    /// over the raw selection.
    /// </summary>
    public object? Detail => _worktreeDetail ?? _repositoryDetail ?? Selection;

    public WorktreeDetailViewModel? CurrentWorktreeDetail => _worktreeDetail;

    public IEnumerable<WorktreeNodeViewModel> CurrentRepositoryWorktrees =>
        CurrentRepository?.Worktrees ?? Enumerable.Empty<WorktreeNodeViewModel>();

    public IEnumerable<WorktreeNodeViewModel> FilteredCurrentRepositoryWorktrees
    {
        get
        {
            var worktrees = CurrentRepositoryWorktrees;
            // The filter is trimmed, so one made only of whitespace shows every worktree. Matching
            // is a case-insensitive substring test on the display name, for example "fix" matches
            // "Bugfix-login".
            var filter = BranchFilter?.Trim();
            if (string.IsNullOrEmpty(filter))
            {
                return worktrees;
            }

            // The result is lazy, so it re-reads the current repository's worktrees each time it
            // is enumerated.
            return worktrees.Where(w => w.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase));
        }
    }
}
