using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Media;
using Zensavex.App.Services;
using Zensavex.App.Services.Telemetry;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The workspace panel: its AI terminal tabs per working directory, and the Git/Skills/Document
/// side tabs opened beside them.
/// </summary>
public partial class AiPanelViewModel : ViewModelBase
{
    public IReadOnlyList<WorkspaceTabViewModel> CurrentWorkspaceTabs
    {
        get
        {
            IReadOnlyList<WorkspaceTerminalTabViewModel> terminals = CurrentTerminalTabs;
            // With no side tab open, the terminal list itself is returned and no copy is made.
            if (!GitTabOpened && !SkillsTabOpened && !DocumentTabOpened)
                return terminals;

            // Only a leading primary tab stays ahead of the side tabs. Everything after it follows
            // them, so with a primary and two custom terminals and Git open the order is AI, Git,
            // custom 1, custom 2. With no primary first, the side tabs lead.
            int primaryCount = terminals.Count > 0 && terminals[0].IsPrimary ? 1 : 0;
            // The capacity allows for all three side tabs beside every terminal.
            var tabs = new List<WorkspaceTabViewModel>(terminals.Count + 3);
            for (int i = 0; i < primaryCount; i++)
                tabs.Add(terminals[i]);
            if (GitTabOpened)
                tabs.Add(GitTab);
            if (SkillsTabOpened)
                tabs.Add(SkillsTab);
            if (DocumentTabOpened)
                tabs.Add(DocumentTab);
            for (int i = primaryCount; i < terminals.Count; i++)
                tabs.Add(terminals[i]);
            return tabs;
        }
    }

    public string? CurrentSessionKey
    {
        get
        {
            string? dir = CurrentTerminalDirectory;
            // The key is null when there is no current directory. Otherwise it is the remembered
            // active tab, or the directory's first tab when the remembered one is gone.
            return dir is null ? null : ActiveTabKeyFor(dir);
        }
    }

    /// <summary>
    /// A terminal tab counts as selected only while the AI side is shown. A matching key behind the
    /// Git, Skills or Document tab does not count.
    /// </summary>
    public bool IsTabSelected(string key) =>
        SelectedWorkspaceTab == WorkspaceTab.Ai
        && string.Equals(CurrentSessionKey, key, StringComparison.Ordinal);

    public void SelectTab(string key)
    {
        // An unknown key, such as a tab that already closed, is ignored and leaves the selection
        // as it was.
        WorkspaceTerminalTabViewModel? tab = FindTab(key);
        if (tab is null)
            return;

        // The active tab is remembered per directory. This sets the selection for the tab's own
        // directory, which may not be the one shown.
        _activeTabKeyByDir[tab.Directory] = key;
        SelectedWorkspaceTab = WorkspaceTab.Ai;
        OnPropertyChanged(nameof(CurrentSessionKey));
        RaiseTabSelectionChanged();
    }

    /// <summary>
    /// This does what SelectTab does but leaves SelectedWorkspaceTab alone, and it reports whether
    /// the key matched a live tab.
    /// </summary>
    internal bool SetActiveTab(string key)
    {
        WorkspaceTerminalTabViewModel? tab = FindTab(key);
        if (tab is null)
            return false;

        _activeTabKeyByDir[tab.Directory] = key;
        OnPropertyChanged(nameof(CurrentSessionKey));
        RaiseTabSelectionChanged();
        return true;
    }

    public void CloseTab(string key) => RemoveTab(key);

    /// <summary>
    /// The pane's process ended on its own (a tool command quit it) while its view was detached, so
    /// the exit event passed nowhere to hear it. Closing the pane is what ties that process's logical
    /// terminal closure to its owning workspace.
    /// </summary>
    public void NotifySessionExited(string key) => RemoveTab(key);

    /// <summary>The startup a tab actually launches with: a fixed tab's explicit one, else the scope's default.</summary>
    public TerminalStartup StartupForTab(WorkspaceTerminalTabViewModel tab) =>
        tab.ExplicitStartup ?? StartupFor(tab.Directory);

    /// <summary>
    /// The startup a tab's persistent process launches with: its command wrapped to attribute
    /// this tab's Claudes, and - on the primary tab only - its staged first prompt, after which it
    /// reverts to plain metadata. Custom tabs are per-tab, so their prompt binding is left alone.
    /// </summary>
    public TerminalStartup LaunchStartupForTab(WorkspaceTerminalTabViewModel tab)
    {
        TerminalStartup started = StartupForTab(tab);
        // Folder trust is started before the command is decorated. The call is not awaited here,
        // so it runs alongside the launch.
        EnsureFolderTrustBeforeLaunchAsync(tab.Directory, started.Command, started.ClaudeConfigDir);
        string? command = DecorateLaunch(started.Command, tab.Directory, tab.Key, started.ClaudeConfigDir);

        // The staged prompt is consumed only by tabs using the scope default. Clearing it here
        // means a later relaunch of that directory starts without resending the first prompt.
        if (tab.ExplicitStartup is null
            && _startupOverrides.TryGetValue(tab.Directory, out TerminalStartup staged)
            && staged.Prompt is not null)
            _startupOverrides[tab.Directory] = staged with { Prompt = null };

        // The prompt is placed on the decorated command, so the telemetry wrapper and the prompt
        // delivery both apply to one command line.
        LaunchPrompt placed = PlacePrompt(command, started.Prompt, tab.Directory);
        return started with
        {
            Command = placed.Command,
            Prompt = placed.Prompt,
            PromptLaunchId = placed.LaunchId,
            ArgumentCommand = placed.ArgumentCommand,
            SubmitTypedPrompt = placed.SubmitTypedPrompt
        };
    }

    /// <summary>Frees the registered file for a launch that never opened its panel. Null is a no-op.</summary>
    public void ReleaseLaunchPrompt(string? launchId)
    {
        if (launchId is not null)
            Volatile.Read(ref _promptComposer)?.Release(launchId);
    }

    /// <summary>Places a launch prompt onto its command line and reports how it was delivered. Absent the
    /// composer (no DI in a design/unit context) the prompt stays the pre-existing typed paste, labelled so.</summary>
    private LaunchPrompt PlacePrompt(string command, string? prompt, string dir)
    {
        // The composer decides the delivery. Without it the prompt goes back unchanged with no
        // launch id, and the delivery is labelled "none" when there is no prompt.
        LaunchPrompt placed = PromptComposer is { } composer
            ? composer.Attach(command, prompt, WindowsShell)
            : new LaunchPrompt(command, prompt, null, prompt is null ? "none" : "typed(no-composer)");
        // Only a non-blank prompt is logged, which keeps empty launches out of the log.
        if (!string.IsNullOrWhiteSpace(prompt))
            Log.Information("Workspace launch prompt ({Dir}): {Delivery}", dir, placed.Delivery);
        return placed;
    }

    private LaunchPromptComposer? PromptComposer
    {
        get
        {
            // The lookup is done once. A failed or absent resolution is cached as null, and it is
            // not retried for the life of this view model.
            if (_promptComposerResolved)
                return _promptComposer;
            _promptComposerResolved = true;
            try
            {
                using IServiceScope? scope = _scopeFactory?.CreateScope();
                // This write is volatile so the read in ReleaseLaunchPrompt sees the resolved
                // instance.
                Volatile.Write(ref _promptComposer, scope?.ServiceProvider.GetService<LaunchPromptComposer>());
            }
            catch
            {
                _promptComposer = null;
            }
            return _promptComposer;
        }
    }

    /// <summary>Wraps <paramref name="command"/> with a <c>ZENSAVEX_TAB_KEY</c> ticket so every Claude this
    /// tab spawns attributes back to it. Returns it untouched when telemetry is off or the launcher is
    /// unavailable, so a vanilla install is byte-identical.</summary>
    private string? DecorateLaunch(string? command, string dir, string tabKey, string? claudeConfigDir)
    {
        // A null or blank command, meaning a plain shell, is never wrapped.
        if (string.IsNullOrWhiteSpace(command))
            return command;
        var telemetry = Telemetry;
        // A null result from Decorate falls back to the bare command, so decoration can only add
        // to a launch and never drop it.
        return telemetry is null ? command : telemetry.Decorate(command, dir, tabKey, claudeConfigDir) ?? command;
    }

    private ClaudeTelemetryLauncher? Telemetry
    {
        get
        {
            // This has the same resolve-once rule as PromptComposer. A failure leaves telemetry
            // off for the rest of the session.
            if (_telemetryResolved)
                return _telemetry;
            _telemetryResolved = true;
            try
            {
                using IServiceScope? scope = _scopeFactory?.CreateScope();
                _telemetry = scope?.ServiceProvider.GetService<ClaudeTelemetryLauncher>();
            }
            catch
            {
                _telemetry = null;
            }
            return _telemetry;
        }
    }

    private void RemoveTab(string key)
    {
        WorkspaceTerminalTabViewModel? tab = FindTab(key);
        if (tab is null)
            return;

        // The pane process is gone by the time this runs (the exit event precedes this handler), so a
        // Claude it left behind will never say SessionEnd either. Release its ticket now or it sits in
        // the open-tab table until restart, and every transcript line it writes misses its tab.
        Telemetry?.TabClosed(key);

        string dir = tab.Directory;
        List<WorkspaceTerminalTabViewModel> tabsForDir = TabsFor(dir);
        // The index is taken before removal so the neighbour at that position can become active.
        int closedIndex = tabsForDir.IndexOf(tab);
        _tabs.Remove(tab);
        // The title is dropped with the tab. Whether one existed decides if the titles are
        // re-raised below.
        bool hadTitle = _aiTitles.Remove(key);
        _aiTitleReadAt.Remove(key);
        // The count comes from the list taken before removal, so a count of 1 means this was the
        // directory's last tab. That case is handed off whole, and the events and the active-key
        // update below are skipped.
        if (tabsForDir.Count == 1)
        {
            HandleLastTabGone(dir);
            return;
        }

        // The staged startup override belongs to the primary tab, so closing the primary discards
        // it while other tabs stay open.
        if (tab.IsPrimary)
            _startupOverrides.Remove(dir);

        if (hadTitle)
            RaiseAiTabTitle(dir);

        if (_activeTabKeyByDir.TryGetValue(dir, out string? active) &&
            string.Equals(active, key, StringComparison.Ordinal))
        {
            List<WorkspaceTerminalTabViewModel> ordered = TabsFor(dir);
            // The tab that slid into the closed slot becomes active, or the new last tab when the
            // last one closed. Closing index 2 of tabs [0,1,2] selects index 1.
            WorkspaceTerminalTabViewModel next = ordered[Math.Min(closedIndex, ordered.Count - 1)];
            _activeTabKeyByDir[dir] = next.Key;
        }

        TerminalTabExited?.Invoke(this, new TerminalTabExit(dir, key, tab.IsPrimary));

        OnRunningChanged();
    }

    internal string? ActiveTabKeyFor(string dir)
    {
        // A remembered key whose tab is gone is skipped, which falls back to the directory's first
        // tab in list order.
        if (_activeTabKeyByDir.TryGetValue(dir, out string? key) && FindTab(key) is not null)
            return key;
        return _tabs.FirstOrDefault(t => DirEquals(t.Directory, dir))?.Key;
    }

    private bool HasPrimaryTab(string dir) => PrimaryTabFor(dir) is not null;

    /// <summary>
    /// The start time of a <c>dir</c>'s launch, owned by its live primary tab. Without one, the
    /// pending show's launch time when it is for this directory, else null.
    /// </summary>
    internal DateTime? LaunchStartedAtFor(string dir)
    {
        WorkspaceTerminalTabViewModel? tab = PrimaryTabFor(dir);
        if (tab is null)
            return DirEquals(dir, _pendingShowPath) ? _pendingLaunchStartedAtUtc : null;
        return tab.StartedAtUtc;
    }

    private WorkspaceTerminalTabViewModel? PrimaryTabFor(string dir) =>
        _tabs.FirstOrDefault(t => t.IsPrimary && DirEquals(t.Directory, dir));

    /// <summary>Serializes the primary launch of the tab keyed by a working directory, so a branch
    /// switch that restarts while a fresh launch is still loading joins it — both then adopt the
    /// one resulting session — instead of spawning another Claude.</summary>
    private SemaphoreSlim PrimaryLaunchGateFor(string dir)
    {
        // The dictionary is locked because launches may ask for a gate off the UI thread. Each
        // directory always gets the same gate, and the gate is never removed.
        lock (_primaryLaunchGates)
        {
            if (!_primaryLaunchGates.TryGetValue(dir, out SemaphoreSlim? gate))
            {
                gate = new SemaphoreSlim(1, 1);
                _primaryLaunchGates[dir] = gate;
            }
            return gate;
        }
    }

    private WorkspaceTerminalTabViewModel? AddPrimaryTab(string dir)
    {
        // Agent terminals are refused inside a folder session's nested worktree. Callers must
        // handle a null result.
        if (IsBelowFolderSessionRoot(dir))
        {
            Log.Warning("An agent terminal inside a folder session's nested worktree was refused");
            return null;
        }

        WorkspaceTerminalTabViewModel tab = AddTabCore(dir, "AI", isPrimary: true, explicitStartup: null);
        PrimaryTabAdded?.Invoke(dir);
        return tab;
    }







    /// <summary>The Claude tab's view-model label: the product name, or "Claude (not installed)"
    /// when the agent CLI failed its availability probe, so the tab strip reads true.</summary>
    public string ClaudeTabHeader => TabHeader("Claude", IsClaudeTabMissing);

    /// <summary>The Codex tab's label, availability-annotated the same way as ClaudeTabHeader.</summary>
    public string CodexTabHeader => TabHeader("Codex", IsCodexTabMissing);

    public string OpenCodeTabHeader => TabHeader("OpenCode", IsOpenCodeTabMissing);

    /// <summary>The Antigravity Terminal Agent tab's label, availability-annotated the same way.</summary>
    public string AntigravityTabHeader => TabHeader("Antigravity", IsAntigravityTabMissing);

    /// <summary>
    /// A missing CLI is marked on the label rather than hidden, so the "+" menu shows why it is
    /// unusable.
    /// </summary>
    private static string TabHeader(string name, bool missing) =>
        missing ? name + " (not installed)" : name;





    /// <summary>A "+" tab's command for a known harness kind, composed from the user's saved
    /// model/effort/permission/ultracode options and the harness's own saved options, on top of the
    /// configured agent command.</summary>
    private async Task<string?> ComposeHarnessCommandAsync(string kind)
    {
        string? customCommand = null;
        string? model = null;
        string? effort = null;
        string? permissionMode = null;
        string? ultracodePath = null;
        bool ultracode = false;
        CodexLaunchOptions? codexLaunch = null;
        OpenCodeLaunchOptions? openCodeLaunch = null;
        AntigravityLaunchOptions? antigravityLaunch = null;
        if (_scopeFactory is not null)
        {
            try
            {
                using IServiceScope scope = _scopeFactory.CreateScope();
                var settings = scope.ServiceProvider.GetService<Zensavex.Application.Services.ISettingsService>();
                if (settings is not null)
                {
                    // A missing agent command defaults to "claude". The other settings stay null
                    // when unset and are left out of the composed command.
                    customCommand = await settings.GetAsync("terminal.agentCommand") ?? "claude";
                    model = await settings.GetAsync("terminal.model");
                    effort = await settings.GetAsync("terminal.effort");
                    // A stored ultracode effort sentinel both marks intent and is stripped from
                    // --effort; the explicit ultracode setting marks intent alone.
                    (effort, ultracode) = AiHarness.NormalizeClaudeUltracode(effort, false);
                    // Either source can turn ultracode on. A stored sentinel alone enables it.
                    ultracode = ultracode | await settings.GetBoolAsync("terminal.ultracode", false);
                    permissionMode = await settings.GetAsync("terminal.permissionMode");
                    if (string.Equals(kind, "codex", StringComparison.Ordinal))
                    {
                        string codexModel = await settings.GetAsync("terminal.codex.model") ?? string.Empty;
                        string codexEffort = await settings.GetAsync("terminal.codex.effort") ?? string.Empty;
                        string codexSandbox = await settings.GetAsync("terminal.codex.sandbox") ?? string.Empty;
                        string codexApproval = await settings.GetAsync("terminal.codex.approval") ?? string.Empty;
                        codexLaunch = new CodexLaunchOptions(
                            codexModel,
                            codexEffort,
                            codexSandbox,
                            codexApproval,
                            string.Empty);
                        codexLaunch = await NormalizeCodexLaunchAsync(scope.ServiceProvider, codexLaunch);
                    }
                    else if (string.Equals(kind, "opencode", StringComparison.Ordinal))
                    {
                        string openCodeModel = await settings.GetAsync("terminal.opencode.model") ?? string.Empty;
                        string openCodeAgent = await settings.GetAsync("terminal.opencode.agent") ?? string.Empty;
                        openCodeLaunch = new OpenCodeLaunchOptions(openCodeModel, openCodeAgent);
                    }
                    else if (string.Equals(kind, "antigravity", StringComparison.Ordinal))
                    {
                        string antigravityModel = await settings.GetAsync("terminal.antigravity.model") ?? string.Empty;
                        string antigravityEffort = await settings.GetAsync("terminal.antigravity.effort") ?? string.Empty;
                        string antigravityMode = await settings.GetAsync("terminal.antigravity.mode") ?? string.Empty;
                        antigravityLaunch = new AntigravityLaunchOptions(antigravityModel, antigravityEffort, antigravityMode);
                        // Without a loaded catalog, the saved Antigravity options are used as
                        // stored.
                        AntigravityCatalog? agCatalog = scope.ServiceProvider.GetService<AntigravityCatalogReader>()?.Loaded;
                        if (agCatalog is not null)
                            antigravityLaunch = AntigravityModels.Normalize(antigravityLaunch, agCatalog);
                    }
                }
                // The ultracode path is resolved even when the settings service was absent, but
                // ultracode can only be true if settings were read.
                if (ultracode)
                {
                    var paths = scope.ServiceProvider.GetService<IAppPaths>();
                    if (paths is not null)
                        ultracodePath = UltracodeSettings.ResolvePath(paths);
                }
            }
            catch
            {
            }
        }
        return AiHarness.ComposeStartupCommand(
            kind,
            customCommand,
            HarnessLaunchOptions.From(model, effort, ultracode, permissionMode, ultracodePath,
                codexLaunch, openCodeLaunch, antigravityLaunch));
    }

    private static async Task<CodexLaunchOptions> NormalizeCodexLaunchAsync(
        IServiceProvider services,
        CodexLaunchOptions launch)
    {
        CodexCliSurface? surface = services.GetService<CodexCliSurfaceReader>() is { } reader
            ? await reader.LoadAsync()
            : null;
        return CodexCliSurface.Normalize(launch, surface);
    }






    /// <summary>The brand mark the selected workspace's AI tab shows while the agent works.</summary>
    public Geometry AiTabBrandIcon => HarnessIcons.BrandFor(AiTabHarnessKind);

    /// <summary>The glyph the selected workspace's AI tab shows while the agent works.</summary>
    public LucideIconKind AiTabGlyph => HarnessIcons.GlyphFor(AiTabHarnessKind);



    public void NotifyAgentActivity(string cwd, string? transcriptPath, AgentEventKind kind,
        string? tabId = null, bool sameSession = false)
    {
        // Attribution is authoritative once a record carries one: it may be a custom tab's, and the
        // record is then dropped if that tab is gone. An unattributed record falls back to the
        // best-matching directory's primary tab.
        WorkspaceTerminalTabViewModel? tab = tabId is null ? null : FindTab(tabId);
        if (tab is null)
        {
            // Without an attributed tab, the longest-matching running directory claims the event.
            // Events outside every running directory are dropped.
            if (WorkspacePathMatcher.BestMatch(cwd, _running, p => p) is not { } matchedDir)
                return;
            tab = PrimaryTabFor(matchedDir);
            if (tab is null)
                return;
        }

        // A new prompt in a fresh session clears the old title at once, so the stale name is not
        // shown until the transcript gives a new one.
        if (kind == AgentEventKind.UserPromptSubmit && !sameSession && _aiTitles.Remove(tab.Key))
            RaiseAiTabTitle(tab.Directory);

        bool titleEvent = kind is AgentEventKind.UserPromptSubmit or AgentEventKind.Idle
            or AgentEventKind.BackgroundTaskCompleted or AgentEventKind.McpServersReady;
        // This runs fire-and-forget. Errors are swallowed inside the refresh, and an unawaited
        // task would otherwise lose them.
        _ = RefreshAiTitleAsync(tab, transcriptPath, force: titleEvent);
    }





    /// <summary>
    /// Reopens the workspace's last Git/Skills/Document tabs and selected tab. A remembered
    /// selection that no longer holds falls back to the AI tab.
    /// </summary>
    private void ApplyRememberedWorkspaceTab(string dir, bool willRelaunchPrimary)
    {
        // The owner is set first, so a capture during the changes below is filed under this
        // directory.
        _axisOwnerPath = dir;

        // A starting launch rebuilds its tabs from scratch, so it opens on the AI tab alone.
        if (willRelaunchPrimary)
        {
            GitTabOpened = false;
            SkillsTabOpened = false;
            DocumentTabOpened = false;
            SelectedWorkspaceTab = WorkspaceTab.Ai;
            return;
        }

        // A directory never visited gets the default memory: the AI tab, and no side tabs.
        WorkspaceTabMemory memory = _workspaceTabByDir.TryGetValue(dir, out WorkspaceTabMemory b)
            ? b : default;
        bool skills = memory.SkillsOpened;

        WorkspaceTab selected = memory.Tab;
        if (selected == WorkspaceTab.Skills && !skills)
            selected = WorkspaceTab.Ai;
        if (selected == WorkspaceTab.Document && memory.DocumentPath is null)
            selected = WorkspaceTab.Ai;
        // The Git tab stays selected only when its view still shows this same worktree.
        if (selected == WorkspaceTab.Git && (!memory.GitOpened || !GitViewPointsAt(dir)))
            selected = WorkspaceTab.Ai;
        WorkspaceTab previous = SelectedWorkspaceTab;

        GitTabOpened = memory.GitOpened;
        SkillsTabOpened = skills;
        DocumentTabOpened = memory.DocumentPath is not null;
        // The document opens in the background. The tab shows as open before its content loads.
        if (memory.DocumentPath is not null)
            _ = WorkspaceDocument.OpenAsync(memory.DocumentPath);
        // Each fallback above leaves the selected tab among the ones opened.
        SelectedWorkspaceTab = selected;
        if (selected == previous)
        {
            // Re-selecting the same tab raises no change, so refresh its content here.
            if (selected == WorkspaceTab.Git)
                RefreshGitTabContent();
            else if (selected == WorkspaceTab.Skills)
                _ = WorkspaceSkills.ActivateAsync();
        }

        // The opened side tabs changed the merged tab list; re-raise selection for every tab.
        RaiseTabSelectionChanged();
    }



    public void ShowRepository(string? repoPath, Guid? repositoryId = null)
    {
        // The host's bookkeeping de-selects too (StandaloneRoot = null means "the repository"), so the
        // view root's own state must follow before the repository context publishes below.
        StandaloneRoot = null;
        // The setter order matters. StandaloneRoot is cleared before the repository context is
        // published, and the tab memory is captured before _axisOwnerPath is cleared, or it would
        // be filed under nothing.
        StandaloneSessionEnded = false;
        DetachFolderPreparation(true);
        ShowBranchSwitcher = false;
        CaptureWorkspaceTab();
        _axisOwnerPath = null;
        _repositoryId = repositoryId;
        _repoPath = string.IsNullOrWhiteSpace(repoPath) ? null : repoPath;
        _pendingShowPath = null;
        SelectedWorkspacePath = null;
        GitTabOpened = false;
        SkillsTabOpened = false;
        DocumentTabOpened = false;
        SelectedWorkspaceTab = WorkspaceTab.Ai;
        // The property context is cleared because no workspace is selected until a worktree is
        // chosen.
        Properties.SetContext(null);
        OnPropertyChanged(nameof(HasRepository));
        OnPropertyChanged(nameof(HasNoRepository));
        OnPropertyChanged(nameof(ShowSelectRepoEmptyState));
        OnPropertyChanged(nameof(HasNoWorkspaceOpen));
    }
}
