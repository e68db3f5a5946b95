using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Zensavex.App.Services;
using Zensavex.App.Services.AgentConfig;
using Zensavex.App.Services.Telemetry;
using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>The body of the app's right panel.</summary>
///
/// <remarks>
/// Tracks the selected workspace, its terminal tabs and its Git, Skills and Document tabs.
/// When no repository is attached, the panel shows a short prompt instead.
/// </remarks>
public partial class AiPanelViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory? _scopeFactory;

    // Last AI title read per session path, and when it was read.
    private readonly Dictionary<string, string> _aiTitles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _aiTitleReadAt = new(StringComparer.Ordinal);

    /// <summary>Lazily created Git tab view model for the current workspace.</summary>
    private WorkspaceGitTabViewModel? _gitTab;

    private WorkspaceSkillsTabViewModel? _skillsTab;

    private WorkspaceDocumentTabViewModel? _documentTab;

    /// <summary>The workspace-document view model — null until first requested.</summary>
    private MarkdownDocumentViewModel? _workspaceDocument;

    // ── Axis / key-path semantics ─────────────────────────────────────────────

    /// <summary>The workspace path that owns the current end-of-session work, if any.</summary>
    private string? _axisOwnerPath;

    /// <summary>Counter for new terminal tab ids.</summary>
    private int _nextTabId;

    /// <summary>The directory whose live terminal should be shown once the current workspace's
    /// transition finishes. Null when no show is pending.</summary>
    private string? _pendingShowPath;

    /// <summary>When the pending show began (UTC). Null when no pending show is in flight.</summary>
    private DateTime? _pendingLaunchStartedAtUtc;

    /// <summary>Absolute path to the attached repository's root, or null when none is attached.</summary>
    private string? _repoPath;

    /// <summary>Id of the attached repository, or null when none is attached.</summary>
    private Guid? _repositoryId;

    // ── Properties ────────────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoWorkspaceOpen))]
    [NotifyPropertyChangedFor(nameof(ShowGenericLaunching))]
    [NotifyPropertyChangedFor(nameof(ShowSelectRepoEmptyState))]
    [NotifyPropertyChangedFor(nameof(ShowStandaloneSessionEndedState))]
    private bool isLaunching;

    /// <summary>The directory with a selected workspace in the side panel, or null to show
    /// the "Select a workspace" prompt.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTerminalDirectory))]
    [NotifyPropertyChangedFor(nameof(IsTerminalVisible))]
    [NotifyPropertyChangedFor(nameof(IsTabbedPanelVisible))]
    [NotifyPropertyChangedFor(nameof(HasNoWorkspaceOpen))]
    [NotifyPropertyChangedFor(nameof(CurrentSessionKey))]
    [NotifyPropertyChangedFor(nameof(CurrentWorkspaceTabs))]
    [NotifyPropertyChangedFor(nameof(AiTabTitle))]
    [NotifyPropertyChangedFor(nameof(AiTabHarnessKind))]
    [NotifyPropertyChangedFor(nameof(AiTabBrandIcon))]
    [NotifyPropertyChangedFor(nameof(AiTabGlyph))]
    private string? selectedWorkspacePath;

    /// <summary>
    /// The selected-tab flags and terminal host visibility are all derived from this one value, so
    /// they must be notified with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAiTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsGitTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsWorktreeGitTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsFolderReviewTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsSkillsTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsDocumentTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsTerminalHostVisible))]
    private WorkspaceTab selectedWorkspaceTab;

    // While true the terminal host stops attaching.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTerminalHostVisible))]
    private bool areTerminalsSuppressed;

    [ObservableProperty]
    private WorktreeDetailViewModel? gitDetail;

    [ObservableProperty]
    private bool showBranchSwitcher;

    /// <summary>Whether the workspace's Git tab is open.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTabbedPanelVisible))]
    [NotifyPropertyChangedFor(nameof(HasNoWorkspaceOpen))]
    [NotifyPropertyChangedFor(nameof(CurrentWorkspaceTabs))]
    private bool gitTabOpened;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTabbedPanelVisible))]
    [NotifyPropertyChangedFor(nameof(HasNoWorkspaceOpen))]
    [NotifyPropertyChangedFor(nameof(CurrentWorkspaceTabs))]
    private bool skillsTabOpened;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTabbedPanelVisible))]
    [NotifyPropertyChangedFor(nameof(HasNoWorkspaceOpen))]
    [NotifyPropertyChangedFor(nameof(CurrentWorkspaceTabs))]
    private bool documentTabOpened;

    /// <summary>
    /// Bounds applied when a stored width is restored.
    /// </summary>
    private const double GitPanelMinWidth = 280d;
    private const double GitPanelMaxWidth = 640d;

    private LaunchPromptComposer? _promptComposer;
    private bool _promptComposerResolved;
    private ClaudeTelemetryLauncher? _telemetry;
    private bool _telemetryResolved;

    [ObservableProperty]
    private bool isAntigravityTabOffered;

    private EnabledHarnesses _storedHarnessOffers;
    private bool _antigravityOfferUnset;

    private const string DefaultCustomTabHeader = "Custom command…";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClaudeTabHeader))]
    private bool isClaudeTabMissing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CodexTabHeader))]
    private bool isCodexTabMissing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenCodeTabHeader))]
    private bool isOpenCodeTabMissing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AntigravityTabHeader))]
    private bool isAntigravityTabMissing;


    private bool _firstLaunchStripWatching;
    private OnboardingViewModel? _firstLaunchStripTips;



    private PreparedFolderLaunch _readyFolderLaunch;
    private IReadOnlyList<string>? _folderSessionsRoots;

    private const string HeldLaunchReason = "waiting for the workspace to be visible";

    private string? _standaloneRoot;
    private bool _standaloneSessionEnded;
    private bool _standaloneFolderUnavailable;
    private AgentFolderTrust? _folderTrust;
    private bool _folderTrustResolved;

    private readonly List<WorkspaceTerminalTabViewModel> _tabs = new();
    /// <summary>
    /// Directory paths are compared ordinally, so paths differing only by case or separator are
    /// distinct keys.
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> _primaryLaunchGates = new(StringComparer.Ordinal);
    private readonly HashSet<string> _running = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _activeTabKeyByDir = new(StringComparer.Ordinal);
    private readonly Dictionary<string, WorkspaceTabMemory> _workspaceTabByDir = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TerminalStartup> _startupOverrides = new(StringComparer.Ordinal);
    private readonly HashSet<string> _launchedThisRun = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SpeculationHandle> _speculationsByPath = new(StringComparer.Ordinal);


    public string AgentCommand { get; private set; } = "claude";

    [ObservableProperty]
    private bool isClaudeTabOffered = true;

    [ObservableProperty]
    private bool isCodexTabOffered = true;

    [ObservableProperty]
    private bool isOpenCodeTabOffered = true;

    [ObservableProperty]
    private bool isCustomTabOffered = true;

    private InstalledHarnesses _installedAgents = InstalledHarnesses.Unknown;

    [ObservableProperty]
    private bool hasEnabledHarnesses = true;

    [ObservableProperty]
    private string customTabHeader = DefaultCustomTabHeader;

    [ObservableProperty]
    private bool isWorkspaceScreenShown = true;

    private readonly List<(FolderSessionPreparationViewModel Preparation, string SourceRoot)> _preparations = new();
    private readonly Dictionary<string, Guid> _folderSessionByRoot = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TerminalStartup> _pendingFirstLaunchByDir = new(StringComparer.Ordinal);
    private readonly HashSet<Guid> _folderDiscardsInFlight = new();

    internal Task HeldFolderLaunch { get; private set; } = Task.CompletedTask;

    private readonly HashSet<string> _standaloneRoots = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CatalogTerminalStatus> _catalogStatusByTab = new(StringComparer.Ordinal);

    public AiPanelViewModel()
    {
        Properties = new WorkspacePropertiesViewModel();
        // The resolvers are lambdas over this instance, so the properties view always reads the
        // panel's current startups, terminals and tabs rather than a snapshot.
        Properties.HarnessCommandResolver = path => StartupFor(path).Command;
        Properties.ClaudeConfigDirResolver = path => StartupFor(path).ClaudeConfigDir;
        Properties.TerminalLivenessResolver = dir => RunningTerminals.Contains(dir);
        Properties.ActiveTabHarnessResolver = ActiveTabHarnessKindFor;
        Properties.LaunchStartedAtResolver = LaunchStartedAtFor;
        Properties.TerminalTabsResolver = TabsFor;
        WorkspaceSkills = new SkillsExplorerViewModel();
    }

    /// <summary>
    /// Unlike the parameterless constructor, this one can reach settings, so it starts restoring
    /// the stored Git panel width.
    /// </summary>
    public AiPanelViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        Properties = new WorkspacePropertiesViewModel(scopeFactory);
        Properties.HarnessCommandResolver = path => StartupFor(path).Command;
        Properties.ClaudeConfigDirResolver = path => StartupFor(path).ClaudeConfigDir;
        Properties.TerminalLivenessResolver = dir => RunningTerminals.Contains(dir);
        Properties.ActiveTabHarnessResolver = ActiveTabHarnessKindFor;
        Properties.LaunchStartedAtResolver = LaunchStartedAtFor;
        Properties.TerminalTabsResolver = TabsFor;
        WorkspaceSkills = new SkillsExplorerViewModel(scopeFactory);
        // Fire-and-forget: the width may arrive after the view has bound, and any failure is
        // swallowed inside the method, so the discarded task never faults.
        _ = RestoreGitPanelWidthAsync();
    }

    /// <summary>Stores the current Git panel width in the settings; best-effort.</summary>
    internal async Task PersistGitPanelWidthAsync()
    {
        // The parameterless constructor leaves no scope factory, so there is nowhere to persist
        // to.
        if (_scopeFactory is null)
            return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null)
                return;

            // Written with the invariant culture so the restore side parses it the same way
            // regardless of the user's locale, e.g. 392.5 never becomes "392,5".
            await settings.SetAsync("ui.gitPanelWidth", GitPanelWidth.ToString(CultureInfo.InvariantCulture));
        }
        catch
        {
            // The width is a cosmetic preference; failures are ignored.
        }
    }

    /// <summary>Reads the stored Git panel width, clamped to the allowed range; best-effort.</summary>
    private async Task RestoreGitPanelWidthAsync()
    {
        if (_scopeFactory is null)
            return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null)
                return;

            var stored = await settings.GetAsync("ui.gitPanelWidth");
            // A stored value that is missing, empty or not a number under the invariant culture
            // leaves the default width of 392 in place.
            if (!double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out var width))
                return;
            // TryParse accepts "NaN" and "Infinity"; Math.Clamp would pass NaN through unchanged,
            // so non-finite values are rejected here first.
            if (!double.IsFinite(width))
                return;

            // Clamps into 280..640, so a stored 900 restores as 640 and a stored 100 as 280.
            GitPanelWidth = Math.Clamp(width, GitPanelMinWidth, GitPanelMaxWidth);
        }
        catch
        {
            // The width is a cosmetic preference; failures are ignored.
        }
    }

    public WorkspacePropertiesViewModel Properties { get; }

    public string? WindowsShell { get; private set; }

    public bool HasRepository => _repoPath is not null;

    public bool HasNoRepository => !HasRepository;

    /// <summary>
    /// Hidden while launching so the no-repository prompt does not flash over a launch in progress.
    /// </summary>
    public bool ShowSelectRepoEmptyState => HasNoRepository && !IsLaunching;

    /// <summary>
    /// True only with a repository attached and nothing at all to show: no selected workspace,
    /// launch, open tab or ended standalone session.
    /// </summary>
    public bool HasNoWorkspaceOpen =>
        HasRepository
        && SelectedWorkspacePath is null
        && !IsLaunching
        && !GitTabOpened
        && !SkillsTabOpened
        && !DocumentTabOpened
        && !StandaloneSessionEnded;

    public bool IsTabbedPanelVisible => IsTerminalVisible || GitTabOpened || SkillsTabOpened || DocumentTabOpened;

    public IReadOnlyCollection<string> RunningTerminals => _running;

    /// <summary>
    /// The terminal host shows only on the AI tab, and not while terminals are suppressed.
    /// </summary>
    public bool IsTerminalHostVisible => IsAiTabSelected && !AreTerminalsSuppressed;

    public bool IsAiTabSelected
    {
        get => SelectedWorkspaceTab == WorkspaceTab.Ai;
        // Setting false is ignored; a tab is deselected only by selecting another, so two-way
        // radio bindings cannot leave no tab selected.
        set
        {
            if (value)
                SelectedWorkspaceTab = WorkspaceTab.Ai;
        }
    }

    public bool IsGitTabSelected
    {
        get => SelectedWorkspaceTab == WorkspaceTab.Git;
        set
        {
            if (value)
                SelectedWorkspaceTab = WorkspaceTab.Git;
        }
    }

    public bool IsSkillsTabSelected
    {
        get => SelectedWorkspaceTab == WorkspaceTab.Skills;
        set
        {
            if (value)
                SelectedWorkspaceTab = WorkspaceTab.Skills;
        }
    }

    public bool IsDocumentTabSelected
    {
        get => SelectedWorkspaceTab == WorkspaceTab.Document;
        set
        {
            if (value)
                SelectedWorkspaceTab = WorkspaceTab.Document;
        }
    }

    public SkillsExplorerViewModel WorkspaceSkills { get; }

    /// <summary>Git tab view model for the current workspace, created on first use.</summary>
    internal WorkspaceGitTabViewModel GitTab => _gitTab ??= new WorkspaceGitTabViewModel(this);

    /// <summary>Skills tab view model for the current workspace, created on first use.</summary>
    internal WorkspaceSkillsTabViewModel SkillsTab => _skillsTab ??= new WorkspaceSkillsTabViewModel(this);

    /// <summary>Document tab view model for the current workspace, created on first use.</summary>
    internal WorkspaceDocumentTabViewModel DocumentTab => _documentTab ??= new WorkspaceDocumentTabViewModel(this);

    /// <summary>The workspace-document view model. Lazily created; carries no file watcher.</summary>
    public MarkdownDocumentViewModel WorkspaceDocument =>
        _workspaceDocument ??= new MarkdownDocumentViewModel(OpenFileExternallyAsync, OpenFolderExternallyAsync, null);

    /// <summary>How many workspaces currently have a remembered tab; for tests.</summary>
    internal int RememberedWorkspaceTabCount => _workspaceTabByDir.Count;

    /// <summary>
    /// Called before an agent is launched into a workspace; the host supplies it so the launch
    /// can consult state the terminal layer cannot see.
    /// </summary>
    internal Func<string, string, Task>? BeforeAgentLaunchAsync { get; set; }

    /// <summary>Last state each tab reported through the agent-status hook (tab key → status).</summary>
    private readonly Dictionary<string, AntigravityTabStatus> _antigravityStatusByTab =
        new Dictionary<string, AntigravityTabStatus>(StringComparer.Ordinal);

    /// <summary>Reduces an OSC 7501 status report from a terminal and reports the change.</summary>
    /// <param name="tabKey">The tab the report is stamped with by the receiving terminal.</param>
    /// <param name="directory">The reporting shell's directory.</param>
    /// <param name="state"><c>idle</c> or <c>running</c>.</param>
    /// <param name="kind">How a turn finished, or null for a non-boundary report.</param>
    /// <param name="messageBase64">A completed turn's final reply, base64-encoded.</param>
    internal void NotifyAntigravityTerminalStatus(
        string tabKey,
        string directory,
        string state,
        string? kind,
        string? messageBase64)
    {
        // Reports lacking a tab key, directory or state are dropped before any per-tab entry is
        // created, so malformed reports never grow the status map.
        if (string.IsNullOrEmpty(tabKey) || string.IsNullOrWhiteSpace(directory) || string.IsNullOrEmpty(state))
            return;

        // The first report for a tab creates its entry; later reports fold into the same entry so
        // transitions are judged against that tab's prior state.
        var status = _antigravityStatusByTab.TryGetValue(tabKey, out var known)
            ? known
            : (_antigravityStatusByTab[tabKey] = new AntigravityTabStatus());
        // A null change means the report did not move the tab's state, so nothing is logged or
        // raised.
        var change = status.Apply(tabKey, directory, state, kind, messageBase64);
        if (change is null)
            return;

        // Metadata only — kind, tab, and error code. Never the message.
        Serilog.Log.Information(
            "agent-event {Kind} agent=antigravity source=osc7501 state={State}/{ReportKind} tab={TabId} error={Error} interrupt={Interrupted}",
            change.Kind, state, kind ?? "-", tabKey, change.Error ?? "-", change.Interrupted == true ? "1" : "-");
        // Raised on the calling thread; handlers run synchronously before this method returns.
        AgentTerminalStatusReported?.Invoke(this, change);
    }

    /// <summary>Drops a tab's status entry, so it does not outlive its tab.</summary>
    internal void ForgetAntigravityTerminalStatus(string tabKey) =>
        _antigravityStatusByTab.Remove(tabKey);

    public event EventHandler<Application.Services.AgentStatusEvent>? AgentTerminalStatusReported;

    /// <summary>The catalog's harness offers — one entry per enabled catalog kind, in catalog order.</summary>
    [ObservableProperty]
    private IReadOnlyList<CatalogTabOffer> catalogTabOffers = [];

    /// <summary>The kinds whose offer stored flag is unset, under the catalog's flag names.</summary>
    private IReadOnlySet<string> _catalogOfferUnset = NoCatalogKinds;

    /// <summary>Reads the stored flag for every catalog kind and returns the kinds whose flag is
    /// missing or not a valid boolean.</summary>
    private static async Task<IReadOnlySet<string>> ReadUnsetCatalogFlagsAsync(ISettingsService settings)
    {
        // With an empty catalog there are no settings keys to ask for, so the settings round trip
        // is skipped.
        if (AiHarness.CatalogOptions.Count == 0)
            return NoCatalogKinds;

        // Maps each settings key back to its catalog kind so the unset keys can be reported as
        // kinds.
        var keys = AiHarness.CatalogOptions.ToDictionary(
            option => SettingsKeys.TerminalHarnessEnabled(option.Kind),
            option => option.Kind);

        var values = await settings.GetManyAsync(keys.Keys);
        // A key counts as unset when its stored value is absent or anything other than a boolean
        // string, e.g. "yes" is treated the same as missing.
        return keys
            .Where(pair => !bool.TryParse(values.GetValueOrDefault(pair.Key), out _))
            .Select(pair => pair.Value)
            .ToHashSet(StringComparer.Ordinal);
    }

    private EnabledHarnesses WithCatalogUnsetDefaults(EnabledHarnesses enabled)
    {
        // Only kinds with no valid stored flag get a default, and that default depends on which
        // agents are installed; explicit user choices are left untouched.
        foreach (var kind in _catalogOfferUnset)
            enabled = enabled.With(kind, HarnessAvailability.CatalogUnsetDefault(_installedAgents, kind));
        return enabled;
    }

    private void ApplyCatalogOffers(EnabledHarnesses enabled)
    {
        // Keeps catalog order and drops disabled kinds; each offer also carries whether its agent
        // is missing on this machine.
        var offers = AiHarness.CatalogOptions
            .Where(option => enabled.IsEnabled(option.Kind))
            .Select(option => new CatalogTabOffer(option.Kind, option.DisplayName, _installedAgents.IsMissing(option.Kind)))
            .ToList();
        // Reassigns only when the offers differ, so an unchanged list raises no property change
        // and the bound tab strip is not rebuilt.
        if (!offers.SequenceEqual(CatalogTabOffers))
            CatalogTabOffers = offers;
    }

    internal Zensavex.App.Services.IToastService? Toasts { get; set; }

    public event EventHandler? RunningTerminalsChanged;

    // The workspace's whole terminal content is gone (its last tab closed).
    public event EventHandler<string>? WorkspaceTerminalsExited;

    // One of a tab's sessions exited while the workspace still has other tabs; the host issues the close.
    public event EventHandler<TerminalTabExit>? TerminalTabExited;

    public event EventHandler<AgentInterruptKey>? AgentInterruptKeyTyped;

    /// <summary>
    /// Stamped with UTC at the time the key is reported, not when a handler runs.
    /// </summary>
    internal void NotifyInterruptKey(string tabKey) => AgentInterruptKeyTyped?.Invoke(
        this, new AgentInterruptKey(tabKey, DateTime.UtcNow));

    /// <summary>A terminal flow just created and registered a worktree.</summary>
    public event EventHandler? TerminalWorktreeCreated;

    public event EventHandler<PrimarySessionTitle>? PrimarySessionTitleChanged;

    public event EventHandler? WorkspaceContentEmptied;

    public event EventHandler? WorkspaceLaunchStarted;

    public event EventHandler<StartupDeliveryRequest>? StartupDeliveryRequested;

    public event EventHandler<EnterDeliveryRequest>? EnterDeliveryRequested;

    public void RequestEnterDelivery(EnterDeliveryRequest request) =>
        EnterDeliveryRequested?.Invoke(this, request);

    public event EventHandler<CommandDeliveryRequest>? CommandDeliveryRequested;

    public void RequestCommandDelivery(CommandDeliveryRequest request) =>
        CommandDeliveryRequested?.Invoke(this, request);

    /// <summary>The directory whose live terminal the side panel is showing, or null when the
    /// selected workspace doesn't currently have a running session.</summary>
    public string? CurrentTerminalDirectory =>
        SelectedWorkspacePath is { } path && _running.Contains(path) ? path : null;

    /// <summary>True when the selected workspace has a live session to show. Distinct from
    /// <see cref="IsTerminalHostVisible"/>, which additionally respects
    /// <see cref="AreTerminalsSuppressed"/> and tab selection.</summary>
    public bool IsTerminalVisible => CurrentTerminalDirectory is not null;

    /// <summary>Every open tab across every workspace this window has launched into.</summary>
    public IReadOnlyList<WorkspaceTerminalTabViewModel> LiveTabs => _tabs;

    /// <summary>Tabs of the selected workspace, matched by their
    /// <see cref="WorkspaceTerminalTabViewModel.Directory"/>.</summary>
    internal IReadOnlyList<WorkspaceTerminalTabViewModel> CurrentTerminalTabs
    {
        get
        {
            var dir = SelectedWorkspacePath;
            if (dir is null)
                return Array.Empty<WorkspaceTerminalTabViewModel>();
            // Recomputed on every read and returned as a copy, so callers never observe later tab
            // changes through it.
            return _tabs.Where(t => DirEquals(t.Directory, dir)).ToArray();
        }
    }
}
