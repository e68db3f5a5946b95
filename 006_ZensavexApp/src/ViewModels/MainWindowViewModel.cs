using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
	private AgentStatusSetupRunner? _statusSetup;
	private bool _checklistWired;
	/// <summary>
	/// Three states: null until the Codex confirmation is known, then true or false.
	/// </summary>
	private bool? _checklistCodexConfirmed;
	/// <summary>
	/// Counts status-record reads for the checklist, so a reply carrying an older ticket can be
	/// told apart from the latest one.
	/// </summary>
	private int _checklistStatusReadTicket;
	private bool _checklistStatusRecordsRequested;
	private FirstLaunchStripViewModel? _checklistStrip;

	private readonly IServiceScopeFactory _scopeFactory;
	private readonly IFolderPicker _folderPicker;
	private readonly ITerminalLauncher _terminalLauncher;
	private readonly IFilesystemOpener _filesystemOpener;
	private readonly IExternalEditorLauncher _externalEditorLauncher;
 	private readonly ILogger<MainWindowViewModel> _logger;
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
	private bool _updateDialogShown;
	private SettingsViewModel? _openSettings;
	/// <summary>
	/// An update found while it cannot be shown yet is held here until it can be.
	/// </summary>
	private Zensavex.Application.Services.UpdateInfoDto? _deferredUpdateFind;
 	private bool _claudeCodePluginPromptShown;
	/// <summary>
	/// Each plugin keeps its own preflight task and "prompt shown" flag, so each prompt appears at
	/// most once per window and a preflight is not started twice.
	/// </summary>
	private Task? _claudePluginPreflightTask;
 	private bool _codexPluginPromptShown;
	private Task? _codexPluginPreflightTask;
 	private bool _openCodePluginPromptShown;
	private Task? _openCodePluginPreflightTask;
	private RepositoryGroupViewModel? _recentGroup;
	private RepositoryGroupViewModel? _otherGroup;
	/// <summary>
	/// Null until grouping has been applied once, so the first pass always counts as a change.
	/// </summary>
	private bool? _lastGroupingActive;
	/// <summary>
	/// Remembers the repository and coauthor setting the selection section was last built for, so
	/// an unchanged pair need not rebuild it.
	/// </summary>
	private (Guid Repo, bool ShowCoauthors)? _lastSelectionSection;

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
	private bool showAllBranches;


	[ObservableProperty]
	[NotifyPropertyChangedFor(
		nameof(IsRepositoriesTabSelected),
		nameof(IsInboxTabSelected),
		nameof(IsReviewsTabSelected),
		nameof(IsWorkspaceTabSelected),
		nameof(IsGitTabSelected),
		nameof(IsAutomationTabSelected),
		nameof(IsFolderPageSelected),
		nameof(IsRepositoryPageSelected),
		nameof(IsSkillsTabSelected))]
	private ActivityTab selectedActivityTab = ActivityTab.Inbox;

	/// <summary>Splitter-edge sidebar sizing knobs.</summary>
	private const double SidebarCollapsedWidth = 54;
	/// <summary>
	/// Expanded width is held between 180 and 480; 244 is the width used when none is stored.
	/// </summary>
	private const double SidebarExpandedMinWidth = 180;
	private const double SidebarExpandedMaxWidth = 480;
	private const double SidebarDefaultWidth = 244;

	private WorktreeDetailViewModel? _worktreeDetail;
	private RepositoryDetailViewModel? _repositoryDetail;

	// The navigation an open setup step is holding back until it is resolved (see onboarding.md).
	private Action? _deferredNavigation;

	// Whether the user has chosen a page since this window opened — which step 1 must respect, so
	// a screen they pick while updates are checking is not closed behind them.
	private bool _screenChosenSinceLaunch;

	private string? _lastUnmatchedAgentCwd;
	private IAgentUsageStore? _usageStore;
	private IAgentTranscriptProbe? _transcriptProbe;

	/// <summary>
	/// The sidebar row currently lit as a keyboard focus target: the one the user moved to with the
	/// arrows (or Home/End). Null when focus is on no worktree row; a selection is always highlighted,
	/// so with no highlight the user is acting on the selected page.
	/// </summary>
	private WorkspaceRowViewModel? _highlightedRow;


	/// <summary>
	/// Set once the crash-report offer has been weighed for this window, so it is not considered
	/// again.
	/// </summary>
	private bool _crashOfferConsidered;
	private bool _startupOffersSuppressed;
	private string? _pluginUpdateInstalledVersion;
	private string? _pluginUpdateShippedVersion;
	private string? _openCodePluginUpdateShippedVersion;
	private bool _zensavexCliChecked;

	/// <summary>
	/// Agents seen within the last 14 days count as recent.
	/// </summary>
	private const int RecentAgentWindowDays = 14;

	/// <summary>
	/// Guided first-launch + first-workspace state. Null once dismissed.
	/// </summary>
	private FirstLaunchTracker? _firstLaunch;

	/// <summary>
	/// What first launch last bound to: (agent tab, cwd, target repo, target worktree). When it
	/// changes the binding is rebuilt.
	/// </summary>
	private (Guid AttemptId, string? WorkspacePath, Guid? FolderSessionId, Guid? StandaloneSessionId)? _firstLaunchBinding;

	/// <summary>Tab with a guided start in flight (its Start button disabled).</summary>
	private Guid? _firstLaunchCreateInFlight;

	/// <summary>The agent's answer keyed to its tab, until that tab's own start reports back.</summary>
	private (Guid AttemptId, FolderAgentLaunchResult Launch)? _firstLaunchLiveResult;
	private bool _firstLaunchRefreshing;
	private bool _firstLaunchRefreshAgain;
	/// <summary>
	/// Completed when an in-flight first-launch refresh finishes, so callers can await it; a
	/// request arriving mid-refresh sets the "again" flag instead of starting a second pass.
	/// </summary>
	private TaskCompletionSource? _firstLaunchRefreshDone;
	private bool _firstLaunchSetupLoaded;

	/// <summary>
	/// The shortcut strip, once the agent launch fails or its result matters. A verified result
	/// dismisses it; after a launch failure it stays until the user confirms an agent CLI works,
	/// starts over, counts another agent, or Zensavex verifies one.
	/// </summary>
	private FirstLaunchStripViewModel? _firstLaunchStrip;
	private Guid? _firstLaunchStripAttemptId;


	/// <summary>Monotonic guard so an older folder-recovery fact lookup can't return
	/// over a newer one for a different selection.</summary>
	private long _folderRecoveryFactsTicket;

	private readonly IFolderSessionChangeNotifier _folderSessionChangeNotifier;

	/// <summary>
	/// The folder the sidebar user selected in isolated mode; null when the selection is a
	/// session (of a folder or a repository) or anything else.
	/// </summary>
	[ObservableProperty]
	private FolderNodeViewModel? currentFolder;

	/// <summary>Detail page for the selected session-review page (isolated mode).</summary>
	private FolderSessionReviewViewModel? _folderReview;

	/// <summary>
	/// Pure, preference-backed first-setup store (no git, no UI); created at VM init
	/// like the other preference-backed helpers. Settings-backed, so it self-heals.
	/// </summary>
	private OnboardingSetupStore _setupStore = default!;

	/// <summary>
	/// Step 1's once-per-window setup slot: reserved while an eligible window is held,
	/// consumed at the hold's real end, i.e. the close request that flushes it — never at
	/// a blocking modal's open (that would make later opens back away on it) and never at
	/// a flush-start close request (see CONTRIBUTING/onboarding.md). Later windows skip step 1.
	/// </summary>
	private bool _setupSlotReserved;

	/// <summary>
	/// Step 1's handoff flag, set only after step 1 actually answers its ask and yields the
	/// new-workspace ask to step 2. Read when that flush reaches its close: a slow step 1 that
	/// is then cancelled by an unrelated close request leaves no handoff, so the close closes the
	/// window like any other cancelled modal, instead of consuming a close that was to yield to
	/// a window step 1 never asked. Step 2's main branch — once per eligible dialog.
	/// </summary>
	private bool _setupHandoffActive;

	/// <summary>
	/// Holds what the About page already showed of the deferred update, so it is not offered a
	/// second time.
	/// </summary>
	private string? _deferredUpdateFindShownByAbout;

	/// <summary>
	/// Code hosts every configured provider's inventory tokens can search —
	/// null until the first narrowed inventory load verifies access, so the
	/// empty groups can say what can genuinely be looked at.
	/// </summary>
	private string? _setupCodeHostSummary;

	/// <summary>
	/// Standalone sessions past the first 8 stay hidden until the user asks to show all of them.
	/// </summary>
	internal const int StandaloneSessionsShownByDefault = 8;


	[ObservableProperty]
	private bool showAllStandaloneSessions;
	private bool _agentTitleBackfillRunning;

	/// <summary>Runner for the agent status integration setup, created on first use.</summary>
	internal AgentStatusSetupRunner StatusSetup
		=> _statusSetup ??= new AgentStatusSetupRunner(_scopeFactory, ApplyCommittedSettingsAsync);

	/// <summary>Overrides the platform the CLI preflight assumes; null uses the running OS.</summary>
	internal bool? ZensavexCliPreflightIsWindows { get; set; }

	/// <summary>
	/// The override lets the Windows and non-Windows preflight paths be exercised regardless of the
	/// OS actually running.
	/// </summary>
	private bool ZensavexCliPreflightOnWindows => ZensavexCliPreflightIsWindows ?? OperatingSystem.IsWindows();

	/// <summary>Whether a saved status decision holds back the setup of the given kind;
	/// false when the settings cannot be read.</summary>
	private async Task<bool> StatusSetupHoldsAsync(string kind)
	{
		// A view model built without a scope factory reads as "nothing holds", so the setup is
		// never blocked by a decision it cannot read.
		if (_scopeFactory is null)
			return false;
		try
		{
			// A fresh scope per call keeps the settings service scoped to this single read;
			// disposing it releases anything that service resolved.
			using var scope = _scopeFactory.CreateScope();
			// GetService rather than GetRequiredService: an unregistered settings service answers
			// false instead of throwing.
			var settings = scope.ServiceProvider.GetService<ISettingsService>();
			// Short-circuits so the gate is only consulted when a settings service exists;
			// CancellationToken.None means the read runs to completion even if the window is
			// closing.
			return settings is not null
				&& await AgentStatusSetupGate.HoldsAsync(settings, kind, CancellationToken.None);
		}
		catch (Exception ex)
		{
			// Logged at debug level only, since a failed read is treated the same as "no decision
			// saved" and the setup simply proceeds.
			_logger?.LogDebug(ex, "Reading the status decision of {Kind} failed", kind);
			return false;
		}
	}
}
