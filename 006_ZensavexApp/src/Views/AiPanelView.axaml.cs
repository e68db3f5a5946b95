using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Zensavex.App.ViewModels;
using Zensavex.App.Converters;
using Zensavex.App.Services;
using Lucide.Avalonia;
using Serilog;

namespace Zensavex.App.Views;

/// <summary>
/// The right-side panel: one live terminal per workspace tab, each a
/// <see cref="WebTerminalSession"/> (an embedded xterm.js bridged to a PTY).
/// Running sessions survive switching tabs and toggling the panel.
/// </summary>
public partial class AiPanelView : UserControl
{
    internal const string CatalogMenuItemClass = "catalog-agent";

    private MenuFlyout? _followedMenu;
    private AiPanelViewModel? _followedOffers;
    private AiPanelViewModel? _vm;
    // One web view + xterm.js bridge per workspace tab, keyed by the tab's
    // stable Key. Sessions live here, parented into TerminalHost, for as long
    // as their tab exists.
    private readonly Dictionary<string, (NativeWebView Web, WebTerminalSession Session)> _sessions = new(StringComparer.Ordinal);

    public AiPanelView()
    {
        InitializeComponent();

        HookTypeAndEnterCardFocus();

        DataContextChanged += OnDataContextChanged;

        // Add-a-tab menu: refresh the options and follow the catalog-offer
        // collection while the menu is open so offers live-render inside it.
        if (AddTabButton.Flyout is MenuFlyout addTabMenu)
        {
            addTabMenu.Opening += (_, _) =>
            {
                FollowCatalogOffers(addTabMenu);
                _vm?.RefreshAddTabOptionsAsync();
            };
            addTabMenu.Closed += (_, _) => StopFollowingCatalogOffers();
        }

        // Backstop for the interop / host-teardown paths that don't dispose via
        // DataContextChanged (e.g. opposite-side restart, window close).
        DetachedFromVisualTree += (_, _) => DisposeAllSessions();

        // Key handling for the terminal host; see OnTerminalHostKeyDown.
        TerminalHost.AddHandler<KeyEventArgs>(
            InputElement.KeyDownEvent,
            OnTerminalHostKeyDown,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);

        Avalonia.Input.DragDrop.SetAllowDrop(TerminalHost, true);
        TerminalHost.AddHandler<DragEventArgs>(
            Avalonia.Input.DragDrop.DragEnterEvent,
            OnTerminalDragOver,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);
        TerminalHost.AddHandler<DragEventArgs>(
            Avalonia.Input.DragDrop.DragOverEvent,
            OnTerminalDragOver,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);
        TerminalHost.AddHandler<DragEventArgs>(
            Avalonia.Input.DragDrop.DropEvent,
            OnTerminalDrop,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);
    }

    /// <summary>
    /// Follow <see cref="AiPanelViewModel.CatalogTabOffers"/> while the
    /// add-a-tab menu is open so offers that resolve late still render. The
    /// subscription lives only while the menu is open, so an idle view does
    /// not keep a long-lived view-model attached.
    /// </summary>
    private void FollowCatalogOffers(MenuFlyout menu)
    {
        // Drop any earlier subscription first so that reopening the menu never leaves two handlers
        // on the same view-model.
        StopFollowingCatalogOffers();
        // Prefer the view-model of the menu's target control. Fall back to the panel's own
        // view-model when the target has none.
        var vm = (menu.Target as Control)?.DataContext as AiPanelViewModel ?? _vm;
        _followedMenu = menu;
        _followedOffers = vm;
        if (vm is not null) vm.PropertyChanged += OnCatalogOffersChanged;
        // The open itself also rebuilds: an offer that resolved while the menu
        // was closed fired its event while nothing was subscribed.
        ShowCatalogMenuItems(menu, vm);
    }

    private void StopFollowingCatalogOffers()
    {
        if (_followedOffers is not null)
            _followedOffers.PropertyChanged -= OnCatalogOffersChanged;
        _followedOffers = null;
        _followedMenu = null;
    }

    private void OnCatalogOffersChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AiPanelViewModel.CatalogTabOffers)) return;
        // PropertyChanged can arrive on any thread, but menu items may only be touched on the UI
        // thread.
        if (Dispatcher.UIThread.CheckAccess()) RebuildIfFollowed();
        else Dispatcher.UIThread.Post(RebuildIfFollowed);
    }

    private void RebuildIfFollowed()
    {
        // A posted rebuild can run after the menu has closed. By then both fields have been
        // cleared, so it does nothing.
        var menu = _followedMenu;
        var vm = _followedOffers;
        if (menu is not null && vm is not null) ShowCatalogMenuItems(menu, vm);
    }

    /// <summary>
    /// Rebuilds the generated catalog rows in the Add-a-tab menu from the
    /// view-model's offers, inserted before the Custom item. `vm` is the AI
    /// panel view-model the menu was opened for.
    /// </summary>
    internal static void ShowCatalogMenuItems(MenuFlyout menu, AiPanelViewModel? vm)
    {
        // Always drop whatever a previous attach left behind — including
        // when the new source is empty — so the catalog rows are removed
        // rather than linger.
        foreach (var stale in menu.Items.OfType<MenuItem>()
            .Where(item => item.Classes.Contains(CatalogMenuItemClass))
            .ToList())
            menu.Items.Remove(stale);
        // With no offers, the stale rows have already been removed, so the menu simply ends up
        // without catalog rows.
        if (vm is null || vm.CatalogTabOffers.Count == 0) return;

        // Insert before Custom so harnesses read above it; without Custom,
        // append at the end.
        var anchor = menu.Items.OfType<MenuItem>()
            .FirstOrDefault(item => item.CommandParameter as string == "custom");
        // The index moves forward with each insert, so offers keep their order. For example, with
        // Custom at index 3, two offers land at 3 and 4, and Custom shifts to 5.
        var index = anchor is not null ? menu.Items.IndexOf(anchor) : menu.Items.Count;
        foreach (var offer in vm.CatalogTabOffers)
        {
            menu.Items.Insert(index++, CatalogMenuItem(vm, offer));
        }
    }

    private static MenuItem CatalogMenuItem(AiPanelViewModel vm, CatalogTabOffer offer)
    {
        var item = new MenuItem
        {
            Header = offer.Header,
            Command = vm.OpenHarnessTabCommand,
            CommandParameter = offer.Kind,
            Icon = CatalogIcon(offer.Kind)
        };
        // This class is the only marker the next rebuild uses to find and remove generated rows.
        // Untagged items are never removed.
        item.Classes.Add(CatalogMenuItemClass);
        return item;
    }

    /// <summary>
    /// A vendor's official SVG path when it has one, otherwise the plain
    /// Lucide glyph.
    /// </summary>
    private static Control CatalogIcon(string kind)
    {
        var path = HarnessIcons.BrandFor(kind);
        if (path is not null)
        {
            return new Avalonia.Controls.Shapes.Path
            {
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform,
                Data = path,
                Fill = new Converters.BrandBrushConverter()
                    .Convert(kind, typeof(IBrush), null, System.Globalization.CultureInfo.InvariantCulture) as IBrush
            };
        }

        var icon = new LucideIcon
        {
            Kind = HarnessIcons.GlyphFor(kind),
            Size = 13,
            StrokeWidth = 1.8
        };
        // Bound to the resource rather than read once, so a theme change
        // repaints this code-built icon too.
        icon.Bind(LucideIcon.ForegroundProperty, icon.GetResourceObservable("TextDimBrush"));
        return icon;
    }

    private void OnGitSplitterDragCompleted(object? sender, VectorEventArgs e)
    {
        if (DataContext is AiPanelViewModel vm)
        {
            vm.PersistGitPanelWidthAsync();
        }
    }

    /// <summary>
    /// Keep panel-level key combos on the user terminal. Once we take it we
    /// restore keyboard focus to the terminal session so the bridge sees the
    /// keystroke, and mark the routed event handled so the outer Avalonia key
    /// routing stops early.
    /// </summary>
    private void OnTerminalHostKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a bare Ctrl+C is matched. Ctrl+Shift+C and other combos pass through untouched.
        if (e.Key != Key.C || e.KeyModifiers != KeyModifiers.Control) return;
        // Only intercept when the active session exists; otherwise let the
        // event continue to the panel's other handlers.
        var activeKey = _vm?.CurrentSessionKey;
        // With no live session for the current key, the event stays unhandled.
        if (activeKey is not null && _sessions.TryGetValue(activeKey, out var session))
        {
            e.Handled = true;
            session.Web.Focus();
        }
    }

    /// <summary>The session backing the active workspace tab, or null when
    /// there's no terminal to talk to — none live yet, or the live terminals
    /// are suppressed by a standalone session.</summary>
    private WebTerminalSession? CurrentSession()
    {
        if (_vm is null || _vm.AreTerminalsSuppressed) return null;

        var key = _vm.CurrentSessionKey;
        return key is not null && _sessions.TryGetValue(key, out var s) ? s.Session : null;
    }

    /// <summary>
    /// Accept file drags landing anywhere on a live terminal session; the
    /// drop itself is routed to <see cref="OnTerminalDrop"/>.
    /// </summary>
    private void OnTerminalDragOver(object? sender, DragEventArgs e)
    {
        var ready = CurrentSession() is not null;
        // DecideDropEffects receives readiness, so it decides what a not-ready terminal accepts.
        // The event is marked handled either way.
        e.DragEffects = WebTerminalSession.DecideDropEffects(e.DataTransfer, ready);
        e.Handled = true;

        // DragEnter fires once at the drag's start, so this is the one line
        // that shows what the drag carried.
        if (e.RoutedEvent == Avalonia.Input.DragDrop.DragEnterEvent)
        {
            Serilog.Log.Information(
                "Terminal drag enter: files={HasFiles}, text={HasText}, liveTerminal={Live} -> {Effect}",
                e.DataTransfer?.Contains(DataFormat.File) ?? false,
                e.DataTransfer?.Contains(DataFormat.Text) ?? false,
                ready,
                e.DragEffects);
        }
    }

    /// <summary>Route a dropped file onto the current tab's live terminal.
    /// A drop with no local paths falls back to its plain-text content.</summary>
    private void OnTerminalDrop(object? sender, DragEventArgs e)
    {
        var session = CurrentSession();
        // With no terminal to receive it, the drop is left unhandled.
        if (session is null) return;
        var paths = DropPayload.ExtractLocalPaths(e.DataTransfer);
        // When a drag carries both files and text, the file paths win and the text is ignored.
        if (paths.Count > 0)
        {
            session.InsertDroppedPaths(paths);
            Serilog.Log.Information(
                "Terminal drop: inserted {Count} dropped file path(s)",
                paths.Count);
            e.Handled = true;
            return;
        }

        if (e.DataTransfer?.TryGetText() is { Length: > 0 } text)
        {
            session.InsertDroppedText(text);
            Serilog.Log.Information(
                "Terminal drop: pasted dragged text ({Length} chars)",
                text.Length);
            e.Handled = true;
            return;
        }

        Serilog.Log.Information(
            "Terminal drop: drag carried no local file paths and no text (files={HasFiles})",
            e.DataTransfer?.Contains(DataFormat.File) ?? false);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhook the previous view-model before switching, so its events no longer drive this view
        // or keep it alive.
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.RunningTerminalsChanged -= OnRunningTerminalsChanged;
            _vm.StartupDeliveryRequested -= OnStartupDeliveryRequested;
            _vm.EnterDeliveryRequested -= OnEnterDeliveryRequested;
            _vm.CommandDeliveryRequested -= OnCommandDeliveryRequested;
        }

        _vm = DataContext as AiPanelViewModel;

        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.RunningTerminalsChanged += OnRunningTerminalsChanged;
            _vm.StartupDeliveryRequested += OnStartupDeliveryRequested;
            _vm.EnterDeliveryRequested += OnEnterDeliveryRequested;
            _vm.CommandDeliveryRequested += OnCommandDeliveryRequested;
            // The new view-model may already hold live tabs, so sessions are brought in line at
            // once instead of waiting for the next change.
            Reconcile();
        }
        else
        {
            // A null or foreign DataContext tears every terminal down.
            DisposeAllSessions();
        }
    }

    /// <summary>
    /// Startup delivery: launch the requested command into the workspace's
    /// primary terminal tab, seeded with the prompt and the argument command.
    /// </summary>
    private void OnStartupDeliveryRequested(object? sender, AiPanelViewModel.StartupDeliveryRequest e)
    {
        var vm = _vm;
        var pending = vm is null ? null : ResolveDeliveryTab(vm.LiveTabs, e.Directory);
        // When there is no primary tab or no session for it, Delivered is not set.
        if (pending is null || !_sessions.TryGetValue(pending.Key, out var session))
            return;

        // The launch is not awaited. Delivered means the launch was handed to the session, not
        // that it finished.
        session.Session.LaunchDeferredAsync(e.Command, e.Prompt, ReleaseLaunchPromptOnStart(vm, e.PromptLaunchId), e.ArgumentCommand, e.SubmitTypedPrompt);
        e.Delivered = true;
    }

    /// <summary>
    /// Returns null when there is no view-model or no launch id, so nothing is released on start.
    /// </summary>
    private static Action? ReleaseLaunchPromptOnStart(AiPanelViewModel? vm, string? launchId) =>
        vm is not null && launchId is not null
            ? () => vm.ReleaseLaunchPrompt(launchId)
            : null;

    /// <summary>
    /// Resolve the workspace's primary terminal tab from a list — the one
    /// delivery target when that workspace has live tabs. Pure for unit tests
    /// over terminal tab state.
    /// </summary>
    internal static WorkspaceTerminalTabViewModel? ResolveDeliveryTab(
        IEnumerable<WorkspaceTerminalTabViewModel> tabs, string directory)
    {
        // Only the first primary tab for the directory is used. The comparison is ordinal, so
        // paths differing only in case do not match.
        return tabs.FirstOrDefault(t => t.IsPrimary && string.Equals(t.Directory, directory, StringComparison.Ordinal));
    }

    /// <summary>Resolve the tab by stable key within its workspace.
    /// Pure for unit tests.</summary>
    internal static WorkspaceTerminalTabViewModel? ResolveEnterTab(
        IEnumerable<WorkspaceTerminalTabViewModel> tabs, string directory, string tabKey)
    {
        // Both key and directory must match, so a key from another workspace resolves to nothing.
        return tabs.FirstOrDefault(
            t => string.Equals(t.Key, tabKey, StringComparison.Ordinal) &&
                 string.Equals(t.Directory, directory, StringComparison.Ordinal));
    }

    private void OnEnterDeliveryRequested(object? sender, AiPanelViewModel.EnterDeliveryRequest e)
    {
        var tab = _vm is null
            ? null
            : ResolveEnterTab(_vm.LiveTabs, e.Directory, e.TabKey);
        if (tab is not null && _sessions.TryGetValue(tab.Key, out var session))
        {
            // Delivered carries SubmitEnter's own result, so a session that refuses the Enter
            // reports false.
            e.Delivered = session.Session.SubmitEnter();
        }
    }

    /// <summary>Submit a command line on the requested terminal tab. A tab
    /// that no longer exists delivers nothing.</summary>
    private void OnCommandDeliveryRequested(object? sender, AiPanelViewModel.CommandDeliveryRequest e)
    {
        var tab = _vm is null
            ? null
            : ResolveEnterTab(_vm.LiveTabs, e.Directory, e.TabKey);
        if (tab is not null && _sessions.TryGetValue(tab.Key, out var session))
        {
            e.Delivered = session.Session.SubmitCommand(e.Command);
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only properties that change which tabs exist, which one is current, or whether terminals
        // may show trigger a reconcile. Everything else is ignored.
        if (e.PropertyName is nameof(AiPanelViewModel.SelectedWorkspacePath)
            or nameof(AiPanelViewModel.CurrentTerminalDirectory)
            or nameof(AiPanelViewModel.CurrentSessionKey)
            or nameof(AiPanelViewModel.IsTerminalVisible)
            or nameof(AiPanelViewModel.SelectedWorkspaceTab)
            or nameof(AiPanelViewModel.AreTerminalsSuppressed))
        {
            Reconcile();
        }
    }

    private void OnRunningTerminalsChanged(object? sender, EventArgs e) => Reconcile();

    /// <summary>
    /// Bring the embedded terminals in line with the live workspace tabs: drop
    /// sessions whose tab is gone, spawn a session for each new tab, and show
    /// only the current tab's session.
    /// </summary>
    private void Reconcile()
    {
        if (_vm is null)
        {
            DisposeAllSessions();
            return;
        }

        var tabs = _vm.LiveTabs;

        // Drop the sessions whose tab is gone.
        foreach (var key in _sessions.Keys.ToList())
        {
            if (!tabs.Any(t => string.Equals(t.Key, key, StringComparison.Ordinal)))
            {
                RemoveSession(key);
            }
        }

        // Start a session for each tab that doesn't have one yet.
        foreach (var tab in tabs)
        {
            // Existing sessions are kept as they are, so a running process survives tab switches
            // and panel toggles.
            if (!_sessions.ContainsKey(tab.Key))
            {
                AddSession(tab);
            }
        }

        // Only the current tab's session is shown; the rest stay parented but hidden.
        var currentKey = _vm.CurrentSessionKey;
        foreach (var (key, (web, _)) in _sessions)
        {
            // A null current key hides every session.
            web.IsVisible = string.Equals(key, currentKey, StringComparison.Ordinal);
        }

        // Give the visible session input focus and refit it once the panel is
        // open with a live tab and the terminals aren't suppressed.
        if (_vm.IsTerminalVisible
            && _vm.IsAiTabSelected
            && !_vm.AreTerminalsSuppressed
            && currentKey is not null
            && _sessions.TryGetValue(currentKey, out var visible))
        {
            // Focus and refit only while the panel is open on the AI tab. Otherwise a hidden
            // terminal would take keyboard focus.
            FocusCurrentTerminal();
            var current = visible.Session;
            // Loaded priority lets layout settle first, so the refit measures the session's final
            // size.
            Dispatcher.UIThread.Post(current.Refit, DispatcherPriority.Loaded);
        }
    }

    internal static void ConfigureTerminalWebView(InputElement web)
    {
        web.Focusable = true;
        Avalonia.Input.DragDrop.SetAllowDrop(web, true);
    }

    private void AddSession(WorkspaceTerminalTabViewModel tab)
    {
        // The dark background shows until xterm.js paints, so a new tab does not flash a
        // default-colored view.
        var web = new NativeWebView { Background = new SolidColorBrush(Color.Parse("#1e1e1e")) };
        ConfigureTerminalWebView(web);

        var vm = _vm;
        // Without a view-model this falls back to default, which gives a startup with no command
        // or prompt.
        var startup = vm?.LaunchStartupForTab(tab) ?? default;
        var directory = tab.Directory;
        var session = new WebTerminalSession(
            web,
            directory,
            startup.Command,
            startup.Prompt,
            vm?.WindowsShell,
            openUrl: vm is not null ? vm.OpenUrlAsync : null,
            tabId: tab.Key,
            claudeConfigDir: startup.ClaudeConfigDir,
            harnessStarted: ReleaseLaunchPromptOnStart(vm, startup.PromptLaunchId),
            argumentCommand: startup.ArgumentCommand,
            submitTypedPrompt: startup.SubmitTypedPrompt,
            openDocument: vm is not null ? path => vm.OpenMarkdownDocument(directory, path) : null);
        // The exit handler only captures the key. OnSessionExited posts to the UI thread, because
        // the exit may be reported from elsewhere.
        session.ProcessExited += (_, _) => OnSessionExited(tab.Key);

        // These handlers read _vm when they fire, not when they were attached. After a view-model
        // swap, events go to the new one, or nowhere if none is set.
        session.InterruptKeyTyped += (_, _) => _vm?.NotifyInterruptKey(tab.Key);
        session.AgentStatusReported += (_, r) =>
        {
            if (r.IsAntigravity)
                _vm?.NotifyAntigravityTerminalStatus(tab.Key, tab.Directory, r.State, r.Kind, r.MessageBase64);
            else
                _vm?.NotifyCatalogProgramStatus(tab.Key, tab.Directory, tab.HarnessKind, r.App, r.State, r.Kind, r.MessageBase64);
        };
        session.TerminalSignalReported += (_, s) =>
            _vm?.NotifyTerminalSignal(tab.Key, tab.Directory, tab.HarnessKind, s);

        // Every session stays parented in TerminalHost. Visibility alone decides which one shows.
        TerminalHost.Children.Add(web);
        _sessions[tab.Key] = (web, session);
    }

    private void RemoveSession(string key)
    {
        // An unknown key is a no-op, so a repeated remove is harmless.
        if (!_sessions.Remove(key, out var entry)) return;

        // The view leaves the visual tree before its session is disposed.
        TerminalHost.Children.Remove(entry.Web);
        entry.Session.Dispose();
        // Status tracked for the tab's terminal goes with the session.
        _vm?.ForgetAntigravityTerminalStatus(key);
        _vm?.ForgetCatalogTerminalStatus(key);
    }

    private void OnSessionExited(string key) =>
        Dispatcher.UIThread.Post(() => _vm?.NotifySessionExited(key));

    private void FocusCurrentTerminal()
    {
        // Posted at Loaded priority, so focus lands after visibility changes are applied. The key
        // is read again at run time, in case the current tab changed meanwhile.
        Dispatcher.UIThread.Post(() =>
        {
            var key = _vm?.CurrentSessionKey;
            if (key is not null && _sessions.TryGetValue(key, out var s))
            {
                s.Web.Focus();
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Click on the git-section copy button: read the current branch and
    /// write its name to the system clipboard.
    /// </summary>
    private async void OnCopyBranchName(object? sender, RoutedEventArgs e)
    {
        var vm = _vm;
        // Only a classic desktop lifetime with a main window yields a clipboard. Any other
        // lifetime makes the copy a no-op.
        var clipboard = Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desk
            && desk.MainWindow is not null
                ? TopLevel.GetTopLevel(desk.MainWindow)?.Clipboard
                : null;
        if (vm is null || clipboard is null) return;

        var branch = await vm.ReadCurrentGitBranchAsync();
        // An empty result or the detached-head marker is not copied, so the clipboard keeps its
        // old content.
        if (string.IsNullOrEmpty(branch)) return;
        try
        {
            // Captured up top: the vm can be replaced across the await
            // (a workspace switch).
            await clipboard.SetTextAsync(branch);
            Serilog.Log.Information("Branch name copied: {Branch}", branch);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Clipboard write failed for branch name");
        }
    }

    /// <summary>
    /// Load the repo's branch list the moment its flyout opens, so the list
    /// reflects the current branch layout.
    /// </summary>
    private void OnBranchSwitcherOpened(object? sender, EventArgs e)
    {
        var gitDetail = _vm?.GitDetail;
        if (gitDetail is null) return;
        gitDetail.BranchSwitcher.LoadCommand.Execute(null);
    }

    /// <summary>
    /// Branch-switch click: run the row's command and close the flyout.
    /// </summary>
    private void OnBranchSwitchRowClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            // Fire the bound Command ourselves rather than relying on the
            // Click→Command wiring.
            var command = btn.Command;
            // If the command cannot run, the event stays unhandled, but the flyout below still
            // closes.
            if (command is not null && command.CanExecute(btn.CommandParameter))
            {
                command.Execute(btn.CommandParameter);
                e.Handled = true;
            }
        }
        // The flyout closes on every row click, whether or not a command ran.
        GitBranchSwitcherButton.Flyout?.Hide();
    }

    private void DisposeAllSessions()
    {
        // Unlike RemoveSession, this does not forget per-tab status in the view-model. It only
        // disposes the sessions and clears the host.
        foreach (var (_, session) in _sessions.Values)
        {
            session.Dispose();
        }
        _sessions.Clear();
        TerminalHost.Children.Clear();
    }

    /// <summary>
    /// Move keyboard focus to the visible terminal. Called after a workspace
    /// path strip click so the user's next keystroke lands on the terminal.
    /// </summary>
    internal void FocusTerminalAfterStripClick() => FocusCurrentTerminal();

    /// <summary>True once the primary tab of the workspace has a live session
    /// whose harness input is ready. False when there's no vm, no tab, or no
    /// session yet.</summary>
    internal bool IsPrimaryAgentInputReady(string directory)
    {
        if (_vm is null) return false;
        var pending = ResolveDeliveryTab(_vm.LiveTabs, directory);
        // A tab that exists but has no session yet, or whose harness isn't ready, reports false.
        return pending is not null && _sessions.TryGetValue(pending.Key, out var entry) && entry.Session.IsHarnessInputReady;
    }
}
