/*
 * Holds the state of a panel that shows agent terminal tabs for workspace directories, alongside
 * optional Git and Skills tabs, and exposes derived properties for the view to bind to. Terminal
 * tabs from every directory live in one list, and the selected workspace path filters that list.
 * Per-directory dictionaries remember each directory's active tab, its launch override and its
 * cached titles. Before a launch, a telemetry launcher decorates the command and a prompt composer
 * decides how the startup prompt is delivered; each service is looked up once from a fresh DI
 * scope. The Git panel width is read from a setting and written back to it, clamped to a fixed
 * range.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Services;
using Zensavex.App.Services.Git;
using Zensavex.App.Services.Telemetry;
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

public partial class AiPanelViewModel : ViewModelBase
{
    /// <summary>
    /// Null when the parameterless constructor is used. Every service lookup checks it and then
    /// returns early or falls back to having no service.
    /// </summary>
    private readonly IServiceScopeFactory? _scopeFactory;

    /// <summary>
    /// GitTab and SkillsTab create these on first access, so neither tab view model exists until
    /// something asks for it.
    /// </summary>
    private WorkspaceGitTabViewModel? _gitTab;
    private WorkspaceSkillsTabViewModel? _skillsTab;
    private string? _axisOwnerPath;

    /// <summary>Whether a workspace launch is in progress.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoWorkspaceOpen))]
    [NotifyPropertyChangedFor(nameof(ShowGenericLaunching))]
    private bool isLaunching;

    private int _nextTabId;

    /// <summary>
    /// While a directory has no primary tab, LaunchStartedAtFor reports this start time, but only
    /// for the directory stored in _pendingShowPath. This lets a launch show its start time before
    /// its tab exists.
    /// </summary>
    private string? _pendingShowPath;
    private DateTime? _pendingLaunchStartedAtUtc;
    /// <summary>
    /// HasRepository, and the empty states derived from it, depend only on whether this is
    /// non-null.
    /// </summary>
    private string? _repoPath;
    private Guid? _repositoryId;

    /// <summary>
    /// CurrentTerminalDirectory, CurrentWorkspaceTabs, CurrentSessionKey and the AI tab properties
    /// all filter by this path, so changing it re-raises each of them.
    /// </summary>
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
    /// The Is*TabSelected wrappers read and write this value. IsTerminalHostVisible also depends on
    /// it being Ai.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAiTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsGitTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsWorktreeGitTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsFolderReviewTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsSkillsTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsTerminalHostVisible))]
    private WorkspaceTab selectedWorkspaceTab;

    [ObservableProperty]
    private WorktreeDetailViewModel? gitDetail;

    [ObservableProperty]
    private bool showBranchSwitcher;

    /// <summary>
    /// Opening the Git tab adds it to CurrentWorkspaceTabs and can make the tabbed panel visible
    /// even when no terminal is running.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTabbedPanelVisible))]
    [NotifyPropertyChangedFor(nameof(HasNoWorkspaceOpen))]
    [NotifyPropertyChangedFor(nameof(CurrentWorkspaceTabs))]
    private bool gitTabOpened;

    /// <summary>
    /// Has the same effect on visibility and tab order as gitTabOpened, but for the Skills tab.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTabbedPanelVisible))]
    [NotifyPropertyChangedFor(nameof(HasNoWorkspaceOpen))]
    [NotifyPropertyChangedFor(nameof(CurrentWorkspaceTabs))]
    private bool skillsTabOpened;

    /// <summary>
    /// Each *Resolved flag makes its DI lookup run at most once, even when the lookup returns null
    /// or throws. A missing service is therefore not requested again on every launch.
    /// </summary>
    private LaunchPromptComposer? _promptComposer;
    private bool _promptComposerResolved;
    private ClaudeTelemetryLauncher? _telemetry;
    private bool _telemetryResolved;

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
    [NotifyPropertyChangedFor(nameof(ShowGenericLaunching))]
    private FolderSessionPreparationViewModel? folderPreparation;

    [ObservableProperty]
    private FolderSessionReviewViewModel? folderReview;

    private PreparedFolderLaunch? _readyFolderLaunch;
    private IReadOnlyList<string>? _folderSessionsRoots;

    /// <summary>The live workspace terminal tabs, across all directories.</summary>
    private readonly List<WorkspaceTerminalTabViewModel> _tabs = new();

    /// <summary>Serialises the primary-tab mount per workspace directory.</summary>
    private readonly Dictionary<string, SemaphoreSlim> _primaryLaunchGates = new(StringComparer.Ordinal);

    /// <summary>Directories whose terminal is running.</summary>
    private readonly HashSet<string> _running = new(StringComparer.Ordinal);

    /// <summary>The tab each directory's panel shows.</summary>
    private readonly Dictionary<string, string> _activeTabKeyByDir = new(StringComparer.Ordinal);

    /// <summary>Each directory's remembered workspace tab.</summary>
    private readonly Dictionary<string, WorkspaceTabMemory> _workspaceTabByDir = new(StringComparer.Ordinal);

    /// <summary>Per-directory launch preferences that replace the default startup.</summary>
    private readonly Dictionary<string, TerminalStartup> _startupOverrides = new(StringComparer.Ordinal);

    /// <summary>Workspaces that have been launched at least once this run.</summary>
    private readonly HashSet<string> _launchedThisRun = new(StringComparer.Ordinal);

    /// <summary>Each tab's cached conversation title, with when it was read.</summary>
    private readonly Dictionary<string, string?> _aiTitles = new(StringComparer.Ordinal);
    /// <summary>
    /// Records when each _aiTitles entry was read, under the same tab key. RemoveTab drops both
    /// entries together, so the two dictionaries keep the same keys.
    /// </summary>
    private readonly Dictionary<string, DateTime> _aiTitleReadAt = new(StringComparer.Ordinal);

    private readonly Dictionary<string, SpeculationHandle> _speculationsByPath = new(StringComparer.Ordinal);

    /// <summary>
    /// The user's Git side panel width in logical pixels. Restored from the ui.gitPanelWidth
    /// setting clamped to 280-640; defaults to 392.
    /// </summary>
    [ObservableProperty]
    private double gitPanelWidth = 392;

    /// <summary>
    /// These bounds are applied by RestoreGitPanelWidthAsync. For example, a stored 700 restores as
    /// 640 and a stored 100 restores as 280.
    /// </summary>
    private const double GitPanelMinWidth = 280;
    private const double GitPanelMaxWidth = 640;

    public string AgentCommand { get; private set; } = "claude";

    [ObservableProperty]
    private bool isClaudeTabOffered = true;

    [ObservableProperty]
    private bool isCodexTabOffered = true;

    [ObservableProperty]
    private bool isOpenCodeTabOffered = true;

    [ObservableProperty]
    private bool isCustomTabOffered = true;

    [ObservableProperty]
    private bool hasEnabledHarnesses = true;

    [ObservableProperty]
    private string customTabHeader = DefaultCustomTabHeader;

    private readonly List<(FolderSessionPreparationViewModel Preparation, string Path)> _preparations = new();
    private readonly Dictionary<string, Guid> _folderSessionByRoot = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TerminalStartup> _pendingFirstLaunchByDir = new(StringComparer.Ordinal);
    private readonly HashSet<Guid> _folderDiscardsInFlight = new();
    private readonly Dictionary<Guid, Task> _folderAgentEndsInFlight = new();

    /// <summary>
    /// Starts as a completed task, so awaiting it before any launch has been held returns at once.
    /// </summary>
    internal Task HeldFolderLaunch { get; private set; } = Task.CompletedTask;

    internal IToastService? Toasts { get; set; }

    internal Func<string, string, Task>? BeforeAgentLaunchAsync { get; set; }

    internal WorkspaceGitTabViewModel GitTab => _gitTab ??= new WorkspaceGitTabViewModel(this);

    internal WorkspaceSkillsTabViewModel SkillsTab => _skillsTab ??= new WorkspaceSkillsTabViewModel(this);

    /// <summary>
    /// Design-time constructor. Without a scope factory, the properties and skills view models get
    /// no services and the Git panel width stays at 392.
    /// </summary>
    public AiPanelViewModel()
    {
        Properties = new WorkspacePropertiesViewModel();
        // These resolvers let the properties view model query this panel's per-directory state for
        // the harness command, config directory, terminal liveness, active harness, launch start
        // time and tab list.
        Properties.HarnessCommandResolver = path => StartupFor(path).Command;
        Properties.ClaudeConfigDirResolver = path => StartupFor(path).ClaudeConfigDir;
        Properties.TerminalLivenessResolver = dir => RunningTerminals.Contains(dir);
        Properties.ActiveTabHarnessResolver = ActiveTabHarnessKindFor;
        Properties.LaunchStartedAtResolver = LaunchStartedAtFor;
        Properties.TerminalTabsResolver = TabsFor;
        WorkspaceSkills = new SkillsExplorerViewModel();
    }

    /// <summary>
    /// Runtime constructor. It wires the resolvers the same way as the parameterless constructor
    /// and also starts restoring the Git panel width.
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
        // The restore runs without being awaited and catches its own exceptions. GitPanelWidth
        // keeps 392 until a valid stored value is applied.
        _ = RestoreGitPanelWidthAsync();
    }

    /// <summary>Persists the current <see cref="GitPanelWidth"/> to the ui.gitPanelWidth setting.</summary>
    internal async Task PersistGitPanelWidthAsync()
    {
        if (_scopeFactory is null) return;   // design-time path: nothing to persist
        try
        {
            // Each call creates a new scope and disposes it once the write completes.
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null) return;
            // Invariant culture writes a decimal point whatever the user's locale, so the value
            // parses back in RestoreGitPanelWidthAsync. For example, 392.5 is stored as "392.5",
            // not "392,5".
            await settings.SetAsync("ui.gitPanelWidth",
                GitPanelWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { /* best effort */ }
    }

    /// <summary>Restores <see cref="GitPanelWidth"/> from the ui.gitPanelWidth setting (best effort).</summary>
    private async Task RestoreGitPanelWidthAsync()
    {
        if (_scopeFactory is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null) return;
            // A missing or unparsable value returns here and leaves the current width unchanged.
            if (!double.TryParse(
                    await settings.GetAsync("ui.gitPanelWidth"),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var width)) return;
            if (!double.IsFinite(width)) return;      // "NaN"/"Inf" parse; Clamp(NaN) passes NaN through
            // Out-of-range values are pulled to the nearest bound rather than rejected.
            GitPanelWidth = Math.Clamp(width, GitPanelMinWidth, GitPanelMaxWidth);
        }
        catch { /* best effort — keep the default width */ }
    }

    public WorkspacePropertiesViewModel Properties { get; }

    public SkillsExplorerViewModel WorkspaceSkills { get; }

    public string? WindowsShell { get; private set; }

    public bool HasRepository => _repoPath is not null;

    public bool HasNoRepository => !HasRepository;

    public bool ShowSelectRepoEmptyState => HasNoRepository;

    /// <summary>
    /// The panel shows when the selected workspace has a running terminal, or when either the Git
    /// or Skills tab is open.
    /// </summary>
    public bool IsTabbedPanelVisible => IsTerminalVisible || GitTabOpened || SkillsTabOpened;

    /// <summary>Directories whose terminal is running.</summary>
    public IReadOnlyCollection<string> RunningTerminals => _running;

    public event EventHandler? RunningTerminalsChanged;
    public event EventHandler<string>? WorkspaceTerminalsExited;
    public event EventHandler<TerminalTabExit>? TerminalTabExited;
    public event EventHandler<AgentInterruptKey>? AgentInterruptKeyTyped;

    /// <summary>
    /// The key press is stamped with the UTC time of this call, not the time the handler runs.
    /// </summary>
    internal void NotifyInterruptKey(string tabKey) =>
        AgentInterruptKeyTyped?.Invoke(this, new AgentInterruptKey(tabKey, DateTime.UtcNow));

    public event EventHandler? TerminalWorktreeCreated;
    public event EventHandler? WorkspaceContentEmptied;
    public event EventHandler? WorkspaceLaunchStarted;
    public event EventHandler<StartupDeliveryRequest>? StartupDeliveryRequested;
    public event EventHandler<EnterDeliveryRequest>? EnterDeliveryRequested;

    public void RequestEnterDelivery(EnterDeliveryRequest request) =>
        EnterDeliveryRequested?.Invoke(this, request);

    public event EventHandler<CommandDeliveryRequest>? CommandDeliveryRequested;

    public void RequestCommandDelivery(CommandDeliveryRequest request) =>
        CommandDeliveryRequested?.Invoke(this, request);

    /// <summary>The selected workspace directory while its terminal is running, else null.</summary>
    public string? CurrentTerminalDirectory
    {
        get
        {
            var dir = SelectedWorkspacePath;
            // Returns null both when no workspace is selected and when the selected workspace's
            // terminal is not in _running.
            return dir is null || !_running.Contains(dir) ? null : dir;
        }
    }

    /// <summary>Whether the selected workspace has a running terminal.</summary>
    public bool IsTerminalVisible => CurrentTerminalDirectory is not null;

    /// <summary>All live terminal tabs, across directories.</summary>
    public IReadOnlyList<WorkspaceTerminalTabViewModel> LiveTabs => _tabs;

    /// <summary>The current directory's tabs in creation order.</summary>
    internal IReadOnlyList<WorkspaceTerminalTabViewModel> CurrentTerminalTabs
    {
        get
        {
            var dir = SelectedWorkspacePath;
            // Builds a new array on each access, so callers get a snapshot that later tab changes
            // do not alter.
            return dir is null ? Array.Empty<WorkspaceTerminalTabViewModel>()
                               : _tabs.Where(t => DirEquals(t.Directory, dir)).ToArray();
        }
    }

    /// <summary>The current directory's tab set as the panel renders it. With the Git or Skills
    /// tab open they follow the primary terminal tab and precede the other terminal tabs; with both
    /// closed this is exactly <see cref="CurrentTerminalTabs"/>.</summary>
    public IReadOnlyList<WorkspaceTabViewModel> CurrentWorkspaceTabs
    {
        get
        {
            var terminals = CurrentTerminalTabs;
            // With both extra tabs closed, the terminal array is returned as-is.
            if (!GitTabOpened && !SkillsTabOpened) return terminals;
            // A primary tab in first place stays first. For example, with both extra tabs open,
            // [AI(primary), T2, T3] becomes [AI, Git, Skills, T2, T3]. If the first tab is not
            // primary, leading is 0 and Git and Skills come first.
            var leading = terminals.Count > 0 && terminals[0].IsPrimary ? 1 : 0;
            var list = new List<WorkspaceTabViewModel>(terminals.Count + 2);
            for (var i = 0; i < leading; i++) list.Add(terminals[i]);
            if (GitTabOpened) list.Add(GitTab);
            if (SkillsTabOpened) list.Add(SkillsTab);
            for (var i = leading; i < terminals.Count; i++) list.Add(terminals[i]);
            return list;
        }
    }

    /// <summary>
    /// The active tab key of the current terminal directory, or null while no terminal of the
    /// selected workspace is running.
    /// </summary>
    public string? CurrentSessionKey
    {
        get
        {
            var dir = CurrentTerminalDirectory;
            // Resolves through ActiveTabKeyFor, so a stale remembered key falls back to the
            // directory's first tab.
            return dir is null ? null : ActiveTabKeyFor(dir);
        }
    }

    /// <summary>
    /// A matching key is reported as selected only while the AI tab kind is selected.
    /// </summary>
    public bool IsTabSelected(string key) =>
        SelectedWorkspaceTab == WorkspaceTab.Ai && string.Equals(CurrentSessionKey, key, StringComparison.Ordinal);

    /// <summary>
    /// Unknown keys are ignored. The key is stored under the tab's own directory, which can differ
    /// from the selected workspace. The AI tab kind is then selected.
    /// </summary>
    public void SelectTab(string key)
    {
        var tab = FindTab(key);
        if (tab is null) return;
        _activeTabKeyByDir[tab.Directory] = key;
        SelectedWorkspaceTab = WorkspaceTab.Ai;
        // CurrentSessionKey is computed from a dictionary that raises no notification of its own,
        // so the change is raised here by hand.
        OnPropertyChanged(nameof(CurrentSessionKey));
        RaiseTabSelectionChanged();
    }

    public void CloseTab(string key) => RemoveTab(key);

    public void NotifySessionExited(string key) => RemoveTab(key);

    /// <summary>
    /// A tab's explicit startup takes precedence over the directory's startup.
    /// </summary>
    public TerminalStartup StartupForTab(WorkspaceTerminalTabViewModel tab) =>
        tab.ExplicitStartup ?? StartupFor(tab.Directory);

    /// <summary>The tab's startup with its launch decorated and its prompt placed. A remembered
    /// directory prompt is consumed by this launch.</summary>
    public TerminalStartup LaunchStartupForTab(WorkspaceTerminalTabViewModel tab)
    {
        var startup = StartupForTab(tab);
        var command = DecorateLaunch(startup.Command, tab.Directory, tab.Key, startup.ClaudeConfigDir);
        // Only tabs without an explicit startup consume the remembered prompt. The override keeps
        // its command, so later tabs in the same directory reuse that command but start without
        // the prompt.
        if (tab.ExplicitStartup is null
            && _startupOverrides.TryGetValue(tab.Directory, out var remembered)
            && remembered.Prompt is not null)
        {
            _startupOverrides[tab.Directory] = remembered with { Prompt = null };
        }

        // startup was captured before the prompt was cleared, so this launch still receives the
        // remembered prompt.
        var composed = PlacePrompt(command, startup.Prompt, tab.Directory);
        return startup with
        {
            Command = composed.Command,
            Prompt = composed.Prompt,
            PromptLaunchId = composed.LaunchId,
            ArgumentCommand = composed.ArgumentCommand,
            SubmitTypedPrompt = composed.SubmitTypedPrompt,
        };
    }

    public void ReleaseLaunchPrompt(string? launchId)
    {
        if (launchId is null) return;
        // Reads the field directly instead of through PromptComposer, so releasing never triggers
        // the one-time lookup. If no composer was ever resolved, there is nothing to release.
        Volatile.Read(ref _promptComposer)?.Release(launchId);
    }

    private LaunchPrompt PlacePrompt(string command, string? prompt, string dir)
    {
        var composer = PromptComposer;
        // Without a composer, the command and prompt pass through unchanged with a null launch id.
        // Delivery is labelled "none" when there is no prompt and "typed(no-composer)" otherwise.
        var placed = composer is not null
            ? composer.Attach(command, prompt, WindowsShell)
            : new LaunchPrompt(command, prompt, null, prompt is null ? "none" : "typed(no-composer)");
        // Only a non-blank prompt is logged, with its directory and the chosen delivery.
        if (!string.IsNullOrWhiteSpace(prompt))
            Serilog.Log.Information("Workspace launch prompt ({Dir}): {Delivery}", dir, placed.Delivery);
        return placed;
    }

    private LaunchPromptComposer? PromptComposer
    {
        get
        {
            if (!_promptComposerResolved)
            {
                // The flag is set before the lookup, so a lookup that throws is not retried and
                // leaves the composer null.
                _promptComposerResolved = true;
                try
                {
                    using var scope = _scopeFactory?.CreateScope();
                    Volatile.Write(ref _promptComposer, scope?.ServiceProvider.GetService<LaunchPromptComposer>());
                }
                catch
                {
                    _promptComposer = null;
                }
            }
            return _promptComposer;
        }
    }

    private string DecorateLaunch(string command, string dir, string tabKey, string? claudeConfigDir)
    {
        // Blank commands are returned untouched. If decoration yields null, the original command
        // is used.
        if (string.IsNullOrWhiteSpace(command)) return command;
        var telemetry = Telemetry;
        if (telemetry is null) return command;
        return telemetry.Decorate(command, dir, tabKey, claudeConfigDir) ?? command;
    }

    private ClaudeTelemetryLauncher? Telemetry
    {
        get
        {
            if (!_telemetryResolved)
            {
                _telemetryResolved = true;
                try
                {
                    using var scope = _scopeFactory?.CreateScope();
                    _telemetry = scope?.ServiceProvider.GetService<ClaudeTelemetryLauncher>();
                }
                catch
                {
                    _telemetry = null;
                }
            }
            return _telemetry;
        }
    }

    private void RemoveTab(string key)
    {
        var tab = FindTab(key);
        if (tab is null) return;
        Telemetry?.TabClosed(key);
        var dir = tab.Directory;
        // Siblings are captured before the removal, so index is the tab's position in the
        // directory's original list.
        var siblings = TabsFor(dir);
        var index = siblings.IndexOf(tab);
        _tabs.Remove(tab);
        var hadTitle = _aiTitles.Remove(key);
        _aiTitleReadAt.Remove(key);
        // A single sibling means the removed tab was the directory's last one. HandleLastTabGone
        // takes over, and this method raises no TerminalTabExited and does not call
        // OnRunningChanged.
        if (siblings.Count == 1)
        {
            HandleLastTabGone(dir);
            return;
        }

        // Closing the primary tab drops the directory's startup override, but only while other
        // tabs remain.
        if (tab.IsPrimary) _startupOverrides.Remove(dir);
        if (hadTitle) RaiseAiTabTitle(dir);
        if (_activeTabKeyByDir.TryGetValue(dir, out var active) && string.Equals(active, key, StringComparison.Ordinal))
        {
            var remaining = TabsFor(dir);
            // The neighbour at the same position becomes active, or the last tab if the removed
            // one was last. For example, in [A, B, C] removing active B gives [A, C] and Min(1, 1)
            // = 1 selects C. Removing active C gives Min(2, 1) = 1 and selects B.
            var next = remaining[Math.Min(index, remaining.Count - 1)];
            _activeTabKeyByDir[dir] = next.Key;
        }

        TerminalTabExited?.Invoke(this, new TerminalTabExit(dir, key, tab.IsPrimary));
        OnRunningChanged();
    }

    internal string? ActiveTabKeyFor(string dir)
    {
        // A remembered key whose tab no longer exists falls back to the directory's first tab in
        // creation order, or to null if the directory has no tabs.
        if (_activeTabKeyByDir.TryGetValue(dir, out var key) && FindTab(key) is not null) return key;
        return _tabs.FirstOrDefault(t => DirEquals(t.Directory, dir))?.Key;
    }

    private bool HasPrimaryTab(string dir) => PrimaryTabFor(dir) is not null;

    internal DateTime? LaunchStartedAtFor(string dir)
    {
        var primary = PrimaryTabFor(dir);
        // Once a primary tab exists, its own start time takes precedence over the pending launch
        // time.
        if (primary is not null) return primary.StartedAtUtc;
        return DirEquals(dir, _pendingShowPath) ? _pendingLaunchStartedAtUtc : null;
    }

    private WorkspaceTerminalTabViewModel? PrimaryTabFor(string dir) =>
        _tabs.FirstOrDefault(t => t.IsPrimary && DirEquals(t.Directory, dir));

    private SemaphoreSlim PrimaryLaunchGateFor(string dir)
    {
        // The lock makes the get-or-create step atomic, so every caller for one directory shares a
        // single gate that admits one holder at a time. Gates are created on demand.
        lock (_primaryLaunchGates)
        {
            if (!_primaryLaunchGates.TryGetValue(dir, out var gate))
            {
                gate = new SemaphoreSlim(1, 1);
                _primaryLaunchGates[dir] = gate;
            }
            return gate;
        }
    }

    private WorkspaceTerminalTabViewModel? AddPrimaryTab(string dir)
    {
        // Directories below a folder session root are refused with a logged warning. Callers
        // receive null and must handle it.
        if (IsBelowFolderSessionRoot(dir))
        {
            Serilog.Log.Warning("An agent terminal inside a folder session's nested worktree was refused");
            return null;
        }
        return AddTabCore(dir, "AI", true, null);
    }

    /// <summary>
    /// Whether a repository is selected but no workspace directory, launch, Git tab or
    /// Skills tab is open.
    /// </summary>
    public bool HasNoWorkspaceOpen =>
        HasRepository && SelectedWorkspacePath is null && !IsLaunching && !GitTabOpened && !SkillsTabOpened;

    internal int RememberedWorkspaceTabCount => _workspaceTabByDir.Count;

    /// <summary>
    /// Whether the terminal host is painted: the AI tab is selected and terminals are not
    /// suppressed.
    /// </summary>
    public bool IsTerminalHostVisible => IsAiTabSelected && !AreTerminalsSuppressed;

    /// <summary>
    /// The setters ignore false. Unchecking a tab through a binding therefore never clears the
    /// selection; only selecting another tab changes it.
    /// </summary>
    public bool IsAiTabSelected
    {
        get => SelectedWorkspaceTab == WorkspaceTab.Ai;
        set { if (value) SelectedWorkspaceTab = WorkspaceTab.Ai; }
    }

    public bool IsGitTabSelected
    {
        get => SelectedWorkspaceTab == WorkspaceTab.Git;
        set { if (value) SelectedWorkspaceTab = WorkspaceTab.Git; }
    }

    public bool IsSkillsTabSelected
    {
        get => SelectedWorkspaceTab == WorkspaceTab.Skills;
        set { if (value) SelectedWorkspaceTab = WorkspaceTab.Skills; }
    }

    /// <summary>Keeps the terminal host collapsed while true.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTerminalHostVisible))]
    private bool areTerminalsSuppressed;

    /// <summary>Whether the workspace screen is showing.</summary>
    [ObservableProperty]
    private bool isWorkspaceScreenShown = true;
}
