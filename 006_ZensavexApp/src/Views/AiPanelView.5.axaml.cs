using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Zensavex.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Zensavex.App.Views;

/// <summary>
/// Displays the Console panel content. The panel has two shapes: with zero live
/// terminals it is the single default tab in its empty state (a centered "Start terminal" prompt,
/// no tab strip at all); as soon as one or more terminals exist the tab strip appears and the
/// terminal session area shows per-tab terminals.
///
/// One WebView2 per workspace terminal TAB (per folder × tab number, keyed by
/// <see cref="WorkspaceTerminalTabViewModel.Key"/>), created on demand and kept alive for the folder's
/// lifetime: switching folders — or between terminals of one folder — SHOWS and HIDES the WebViews
/// rather than disposing them, so each terminal keeps its full xterm.js buffer and its PTY. Only the
/// VISIBLE AI tab receives keyboard focus (hiding a ContentControl child alone does not release
/// WebView2's focus).
/// </summary>
public partial class AiPanelView : UserControl
{
    private AiPanelViewModel? _vm;

    private readonly Dictionary<string, (NativeWebView Web, WebTerminalSession Session)> _sessions =
        new(StringComparer.Ordinal);

    public AiPanelView()
    {
        InitializeComponent();
        HookTypeAndEnterCardFocus();
        DataContextChanged += OnDataContextChanged;
        // Leaving the visual tree disposes every session, ending each terminal's PTY along with
        // its WebView.
        DetachedFromVisualTree += (_, _) => DisposeAllSessions();
        // The handler is registered at Bubble so it sees a Tab key that no inner element has
        // already handled.
        TerminalHost.AddHandler(InputElement.KeyDownEvent, OnTerminalHostKeyDown, RoutingStrategies.Bubble);
        // Dropping an item on the terminal host pastes its shell token(s) into the visible terminal.
        TerminalHost.AddHandler(DragDrop.DragEnterEvent, OnTerminalDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        TerminalHost.AddHandler(DragDrop.DragOverEvent, OnTerminalDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        TerminalHost.AddHandler(DragDrop.DropEvent, OnTerminalDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void OnGitSplitterDragCompleted(object? sender, Avalonia.Input.VectorEventArgs e)
    {
        (DataContext as AiPanelViewModel)?.PersistGitPanelWidthAsync();
    }

    private void OnTerminalHostKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Tab is intercepted here; every other key keeps its normal routing.
        if (e.Key != Key.Tab)
        {
            return;
        }

        var key = _vm?.CurrentSessionKey;
        // With no visible session, Tab is left unhandled and moves focus as usual.
        if (key is not null && _sessions.TryGetValue(key, out var active))
        {
            // Tab stays in the visible terminal instead of moving focus to the next control.
            e.Handled = true;
            active.Web.Focus();
        }
    }

    /// <summary>
    /// The terminal WebView the view currently shows — the single seam for every visible-terminal
    /// interaction (drag-drop). Null when there are no terminals or the panel is suppressed
    /// (Changes tab), so droppable targets can opt out cleanly.
    /// </summary>
    private WebTerminalSession? CurrentSession()
    {
        // While terminals are suppressed, no session counts as current, even though the sessions
        // themselves stay alive.
        if (_vm is null || _vm.AreTerminalsSuppressed)
        {
            return null;
        }
        var key = _vm.CurrentSessionKey;
        return key is not null && _sessions.TryGetValue(key, out var active) ? active.Session : null;
    }

    private void OnTerminalDragOver(object? sender, DragEventArgs e)
    {
        // Whether a live terminal exists is passed in, so the effect can refuse the drop when
        // nothing could receive it.
        var liveTerminal = CurrentSession() is not null;
        e.DragEffects = WebTerminalSession.DecideDropEffects(e.DataTransfer, liveTerminal);
        e.Handled = true; // stop the drag reaching outer targets
        // Only the enter event is logged; logging on every DragOver would repeat the entry many
        // times during a single drag.
        if (ReferenceEquals(e.RoutedEvent, DragDrop.DragEnterEvent))
        {
            Serilog.Log.Information(
                "Terminal drag enter: files={HasFiles}, text={HasText}, liveTerminal={Live} -> {Effect}",
                e.DataTransfer?.Contains(DataFormat.File) ?? false,
                e.DataTransfer?.Contains(DataFormat.Text) ?? false,
                liveTerminal,
                e.DragEffects);
        }
    }

    private void OnTerminalDrop(object? sender, DragEventArgs e)
    {
        // With no current session, the drop stays unhandled and outer targets may still take it.
        var session = CurrentSession();
        if (session is null)
        {
            return; // no live terminal to paste into; leave the drag unhandled
        }
        var paths = DropPayload.ExtractLocalPaths(e.DataTransfer);
        // File paths win over text: a drag that carries both pastes only the paths.
        if (paths.Count > 0)
        {
            // A file, folder, tag label (" path\n"), or comment-header reference → its shell path
            // token(s), bracketed-pasted without submitting — never Enter.
            session.InsertDroppedPaths(paths);
            Serilog.Log.Information("Terminal drop: inserted {Count} dropped file path(s)", paths.Count);
            e.Handled = true;
            return;
        }

        // Plain-text drag — e.g. a sentence dragged out of a terminal drab. Pasted
        // bracketed, never auto-submitted: the operator stays the agent.
        var text = e.DataTransfer?.TryGetText();
        // A null or empty text payload falls through to the log line below and leaves the drop
        // unhandled.
        if (!string.IsNullOrEmpty(text))
        {
            session.InsertDroppedText(text);
            Serilog.Log.Information("Terminal drop: pasted dragged text ({Length} chars)", text.Length);
            e.Handled = true;
            return;
        }

        Serilog.Log.Information(
            "Terminal drop: drag carried no local file paths and no text (files={HasFiles})",
            e.DataTransfer?.Contains(DataFormat.File) ?? false);
    }

    private void OnDataContextChanged(object? _, EventArgs __)
    {
        // Handlers are detached from the old view model first, so a swap never leaves events
        // firing into this view twice.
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
            // Reconcile runs right away, so terminals for tabs that already exist are built
            // without waiting for a change event.
            Reconcile();
        }
        else
        {
            // With no view model there are no tabs to keep, so every session is torn down.
            DisposeAllSessions();
        }
    }

    /// <summary>
    /// Delivers a post-creation startup line into the directory's PRIMARY session on its owner thread.
    /// </summary>
    private void OnStartupDeliveryRequested(object? sender, AiPanelViewModel.StartupDeliveryRequest e)
    {
        var vm = _vm;
        // Only the directory's primary tab takes startup delivery. If the view model is gone, no
        // primary exists, or its session was never built, the request stays undelivered.
        var primary = vm is null ? null : ResolveDeliveryTab(vm.LiveTabs, e.Directory);
        if (vm is null || primary is null || !_sessions.TryGetValue(primary.Key, out var active))
        {
            return;
        }
        // Every creation delivery rides the deferred launch handoff, never a synchronous primary-tab
        // probe; it carries the launch's own command + prompt. The release callback retires the
        // prompt once the deferred delivery has handed it over.
        active.Session.LaunchDeferredAsync(
            e.Command,
            e.Prompt,
            ReleaseLaunchPromptOnStart(vm, e.PromptLaunchId),
            argumentCommand: e.ArgumentCommand,
            submitTypedPrompt: e.SubmitTypedPrompt);
        // The handoff was taken over: the VM's timeout path must not ALSO retire/type the
        // prompt. Marked AFTER the session is actually driven.
        e.Delivered = true;
    }

    /// <summary>
    /// The release seam for a launch prompt's own wired command: retires the prompt when
    /// the deferred delivery (or a synchronous step) has already delivered it early, so neither
    /// Enter-delivery path re-submits it. Null when the launch carries no prompt or its process cannot
    /// be attributed.
    /// </summary>
    private static Action? ReleaseLaunchPromptOnStart(AiPanelViewModel? vm, string? launchId) =>
        vm is not null && launchId is not null
            ? () => vm.ReleaseLaunchPrompt(launchId)
            : null;

    /// <summary>
    /// The shared tab resolution for startup deliveries and the shell-readiness check: the
    /// directory's PRIMARY tab.
    /// </summary>
    internal static WorkspaceTerminalTabViewModel? ResolveDeliveryTab(
        IEnumerable<WorkspaceTerminalTabViewModel> tabs,
        string directory) =>
        tabs.FirstOrDefault(t => t.IsPrimary && string.Equals(t.Directory, directory, StringComparison.Ordinal));

    /// <summary>
    /// The shared tab resolution for harness-owned Enter deliveries (the pending prompt and the
    /// commander command share this path): the tab the view model resolved at request time, verified
    /// still alive — the operator can close it in the window between the request and this handler. A
    /// dead tab resolves to null, never to the directory's primary terminal.
    /// </summary>
    internal static WorkspaceTerminalTabViewModel? ResolveEnterTab(
        IEnumerable<WorkspaceTerminalTabViewModel> tabs,
        string directory,
        string tabKey) =>
        tabs.FirstOrDefault(t => string.Equals(t.Key, tabKey, StringComparison.Ordinal)
            && string.Equals(t.Directory, directory, StringComparison.Ordinal));

    /// <summary>
    /// Delivers the wired prompt's healing Enter into the request-time tab's session on its owner
    /// thread. A dead tab resolves to no session, so Delivered stays false and the view
    /// model's retry-then-drop handles it — no false confirm, and the prompt never wakes a primary
    /// terminal the operator closed.
    /// </summary>
    private void OnEnterDeliveryRequested(object? sender, AiPanelViewModel.EnterDeliveryRequest e)
    {
        // The tab must match both key and directory, so a key reused under another folder does not
        // receive this Enter.
        var tab = _vm is null ? null : ResolveEnterTab(_vm.LiveTabs, e.Directory, e.TabKey);
        if (tab is not null && _sessions.TryGetValue(tab.Key, out var active))
        {
            // Delivered reflects what SubmitEnter reports. When no session is found it keeps its
            // incoming value, and the view model's retry path handles that.
            e.Delivered = active.Session.SubmitEnter();
        }
    }

    /// <summary>
    /// Delivers a commander-issued command's submitting Enter into the request-time tab's session on
    /// its owner thread — same tab resolution and no-false-confirm contract as the prompt
    /// healing Enter. A dead tab resolves to no session and the view model's ask-to-run path takes
    /// over.
    /// </summary>
    private void OnCommandDeliveryRequested(object? sender, AiPanelViewModel.CommandDeliveryRequest e)
    {
        var tab = _vm is null ? null : ResolveEnterTab(_vm.LiveTabs, e.Directory, e.TabKey);
        if (tab is not null && _sessions.TryGetValue(tab.Key, out var active))
        {
            // Delivered reflects what SubmitCommand reports for this one command, and is left
            // untouched when the tab or its session is gone.
            e.Delivered = active.Session.SubmitCommand(e.Command);
        }
    }

    private void OnVmPropertyChanged(object? _, PropertyChangedEventArgs e)
    {
        // Reconcile runs only for properties that change which session is shown, which tabs exist,
        // or whether a terminal may take focus.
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

    private void OnRunningTerminalsChanged(object? _, EventArgs __) => Reconcile();

    /// <summary>
    /// Updates the per-tab session set to match the live tabs — one WebView per
    /// <see cref="WorkspaceTerminalTabViewModel.Key"/> (folder × tab number): creates sessions once for
    /// any new tab, releases ones whose tab is gone, then SHOWS the current tab's session and HIDES the
    /// rest. Nothing is disposed on switch, so a folder's or tab's terminal keeps its full xterm.js
    /// buffer AND its PTY attached while another is showing.
    ///
    /// Only the VISIBLE AI tab's session gets WebView2 keyboard focus. Hiding a
    /// ContentControl child does not release the child's focus — WebView2 keeps the caret and swallows
    /// every key, so the Git and Changes tabs could not take input while a terminal existed. When the
    /// operator returns to the AI tab, the shown terminal is refocused AND refitted.
    /// </summary>
    private void Reconcile()
    {
        if (_vm is null)
        {
            DisposeAllSessions();
            return;
        }

        var tabs = _vm.LiveTabs;

        // Keys are snapshotted with ToList because RemoveSession mutates the dictionary, and
        // removing while enumerating it directly would throw.
        foreach (var key in _sessions.Keys.ToList())
        {
            // A session survives only while some live tab still carries its exact key; keys
            // compare ordinally, so keys differing only in case are separate sessions.
            if (!tabs.Any(t => string.Equals(t.Key, key, StringComparison.Ordinal)))
            {
                RemoveSession(key);
            }
        }

        // Stale sessions are removed before new ones are added, so a tab whose key returns later
        // gets a fresh WebView rather than the disposed one.
        foreach (var tab in tabs)
        {
            if (!_sessions.ContainsKey(tab.Key))
            {
                AddSession(tab);
            }
        }

        // A null or unknown key leaves every WebView hidden, which is the empty state with no
        // terminals.
        var visibleKey = _vm.CurrentSessionKey;
        foreach (var (key, active) in _sessions)
        {
            // Exactly one WebView, at most, is visible after this loop; all the others stay alive
            // but hidden.
            active.Web.IsVisible = string.Equals(key, visibleKey, StringComparison.Ordinal);
        }

        // Focus only when the AI tab is actually visible. Hiding alone did not release WebView2's
        // focus.
        if (_vm.IsTerminalVisible
            && _vm.IsAiTabSelected
            && !_vm.AreTerminalsSuppressed
            && visibleKey is not null
            && _sessions.TryGetValue(visibleKey, out var shown))
        {
            FocusCurrentTerminal();
            var session = shown.Session;
            // The refit is queued at Loaded priority, like the focus request just above, so it
            // measures the WebView only after the show has been laid out.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                session.Refit,
                Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Makes a terminal's WebView click-focusable AND a drag-drop target, so dropping files works
    /// even while a TUI is raw-driven with no buffer selection. Without
    /// these, WebView2 renders its own platform view over the native drop target.
    /// </summary>
    internal static void ConfigureTerminalWebView(InputElement web)
    {
        // Both settings are needed for the WebView to take click focus and to receive drops over
        // its own surface.
        web.Focusable = true;
        DragDrop.SetAllowDrop(web, true);
    }

    private void AddSession(WorkspaceTerminalTabViewModel tab)
    {
        var web = new NativeWebView
        {
            // Paint the dark terminal surface immediately so WebView2's initial white page doesn't flash
            // while xterm loads.
            Background = new global::Avalonia.Media.SolidColorBrush(
                global::Avalonia.Media.Color.Parse("#1e1e1e")),
        };
        ConfigureTerminalWebView(web);
        // A new Common Place tab's per-directory startups were already consumed when the FIRST tab
        // spawned — LaunchStartupForTab returns the default (nothing) for them, so the process cannot
        // boot twice. The directory's one startup (if any) launches in its PRIMARY tab only.
        var vm = _vm;
        // A default startup means this tab launches nothing of its own, which keeps a second tab
        // from booting the directory's process again.
        var startup = vm?.LaunchStartupForTab(tab) ?? default;
        // Each tab owns one session bound to its own WebView and key; the view model may be null
        // here, and then the URL opener and shell are null too.
        var session = new WebTerminalSession(
            web, tab.Directory, startup.Command, startup.Prompt, vm?.WindowsShell,
            // Typing an ASK locator in the live TUI opens it in the internal browser — the same
            // central opener the Git column reads through.
            vm is null ? null : vm.OpenUrlAsync,
            sessionKey: tab.Key,
            // Per-directory Claude Code account override: this directory's resolved config folder
            // (its pinned account, or the shared default) goes into the child env only, both spawn
            // paths. Null when no account is registered — the process stays on the local Claude profile.
            claudeConfigDir: startup.ClaudeConfigDir,
            // One-shot release for the prompt's own wired command: the launch carries the EXACT
            // prompt id its own command's process produced (TerminalStartup.PromptLaunchId), so the
            // verified-past-boot release of THAT process retires THAT prompt — never a queued one's.
            // Null for launches with no harness-bound LLM process (a command-less directory agent).
            onStartDelivered: ReleaseLaunchPromptOnStart(vm, startup.PromptLaunchId),
            // Typed submit fallback: the launch's argument form of the prompt and whether a
            // typed prompt is submitted.
            startup.ArgumentCommand,
            startup.SubmitTypedPrompt);
        // Exit events can arrive off the UI thread; OnSessionExited posts to the dispatcher before
        // it touches the view model.
        session.ProcessExited += (_, _) => OnSessionExited(tab.Key);
        // Torn-CLI demotion: the moment the agent's INTERRUPT key is typed in this terminal,
        // the view model is told at the KEYSTROKE.
        session.InterruptKeyTyped += (_, _) => _vm?.NotifyInterruptKey(tab.Key);
        // The WebView joins the visual tree before it is registered; Reconcile sets its visibility
        // afterwards in the same pass.
        TerminalHost.Children.Add(web);
        _sessions[tab.Key] = (web, session);
    }

    private void RemoveSession(string key)
    {
        // Removing an unknown key does nothing, so a repeated removal is harmless.
        if (!_sessions.Remove(key, out var active))
        {
            return;
        }
        // The WebView leaves the visual tree before its session is disposed.
        TerminalHost.Children.Remove(active.Web);
        active.Session.Dispose();
    }

    /// <summary>
    /// A terminal's program exited on its own: settle on the posting thread by telling
    /// the view model which session exited.
    /// </summary>
    private void OnSessionExited(string key) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        _vm?.NotifySessionExited(key));

    /// <summary>
    /// Gives keyboard focus to the visible terminal. Called when the operator navigates INTO the AI
    /// tab(s) so they can type without clicking into the terminal itself. Typing goes to whichever
    /// terminal is raised; each has its own WebView and PTY. Deferred to the dispatcher (Loaded
    /// priority) so the just-shown WebView2 is laid out before focus is requested.
    /// </summary>
    private void FocusCurrentTerminal() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The key is read again when the posted callback runs, so focus goes to whichever
            // terminal is current by then, not the one current when it was queued.
            var key = _vm?.CurrentSessionKey;
            if (key is not null && _sessions.TryGetValue(key, out var active))
            {
                active.Web.Focus();
            }
        }, Avalonia.Threading.DispatcherPriority.Loaded);

    /// <summary>
    /// Copy-branch icon next to the vertically-oriented branch name: copies the branch name
    /// through the view model.
    /// </summary>
    private async void OnCopyBranchName(object? _, RoutedEventArgs e)
    {
        if (DataContext is AiPanelViewModel vm)
        {
            await vm.CopyBranchNameAsync();
        }
    }

    /// <summary>
    /// Lazy-loads the Git-tab branch picker when its hover flyout opens: the flyout stays in
    /// the visual tree when closed, so <see cref="Visual.IsEffectivelyVisible"/> alone cannot
    /// tell "never opened" from "open"; only the flyout's Opened event deterministically marks an
    /// actual show, and the bounded list keeps the fetch trivial either way.
    /// </summary>
    private void OnBranchSwitcherOpened(object? _, EventArgs e)
    {
        // Loading starts only when the Git detail has a branch switcher; otherwise opening the
        // flyout does nothing.
        if (_vm?.GitDetail is { BranchSwitcher: var switcher })
        {
            switcher.LoadCommand.Execute(null);
        }
    }

    /// <summary>
    /// Plain left-click on a branch-switch row: decide the switch target right here from the row's
    /// branch and dirty state — never from the picker's last-loaded CurrentBranch, which could
    /// be stale or momentarily NULL while a row's flyout is still open (a NULL fallback misroutes a
    /// focus-only switch onto the inherit-mode modal). Runs the picker's own command and closes the
    /// flyout. Modified clicks deliberately keep the row merely focused in the picker, menu-style.
    /// </summary>
    private void OnBranchSwitchRowClick(object? sender, RoutedEventArgs e)
    {
        // The command runs only if it exists, the row has a parameter, and CanExecute agrees;
        // otherwise the click falls through to the flyout hide alone.
        if (sender is Button { Command: { } command, CommandParameter: { } localBranch } button
            && command.CanExecute(button.CommandParameter))
        {
            // Gate on the SAME predicate the command itself uses, so a click can never no-op while
            // still closing the flyout as if it switched.
            command.Execute(button.CommandParameter);
            e.Handled = true; // don't bubble into the column's tab-switch Pressed handler
        }

        // The flyout closes whether or not the switch ran.
        GitBranchSwitcherButton.Flyout?.Hide();
    }

    private void DisposeAllSessions()
    {
        // Every session is disposed before the map and the host children are cleared, so no PTY
        // outlives its WebView.
        foreach (var active in _sessions.Values)
        {
            active.Session.Dispose();
        }
        _sessions.Clear();
        TerminalHost.Children.Clear();
    }

    /// <summary>
    /// Whether the terminal where the harness's LLM runs (the launch directory's PRIMARY session,
    /// found by the deterministic tab key) has a live, idle shell prompt — the Enter fuse
    /// for held prompts and the spawn-time command delivery. False before any session exists, so
    /// harness actions keep waiting pending rather than typing into an unbuilt terminal.
    /// </summary>
    internal bool IsPrimaryAgentInputReady(string directory)
    {
        // When there is no view model, no primary tab, or no built session, the answer is false,
        // so callers keep waiting.
        var primary = _vm is null ? null : ResolveDeliveryTab(_vm.LiveTabs, directory);
        return primary is not null
            && _sessions.TryGetValue(primary.Key, out var active)
            && active.Session.IsHarnessInputReady;
    }

    /// <summary>
    /// Whether the "Type and Press Enter" card's own top-level window is the active window — the
    /// screenshot harness's observable proof the popover truly lives in its own native window:
    /// a programmatic click would leave focus in the terminal; a real OS click brings
    /// the popup's window forward.
    /// </summary>
    internal bool IsTypeAndEnterPopoverActive()
    {
        // This is true only when the popover's child sits in its own PopupRoot and that window is
        // the active one.
        return TypeAndEnterPopover.Child is { } child
            && TopLevel.GetTopLevel(child) is PopupRoot root
            && root.IsActive;
    }

    /// <summary>
    /// The Type and Press Enter card's Got it / Turn off tips button was clicked. The
    /// native bubble dismisses the popover on its own; hand focus back to the terminal so the operator
    /// can type immediately instead of having to click into the WebView (Got it left
    /// keyboard focus on the button).
    /// </summary>
    private void OnTypeAndEnterButtonClick(object? sender, RoutedEventArgs e)
    {
        FocusCurrentTerminal();
    }

    /// <summary>
    /// Intercepts the bubble's own Got it / Turn off tips buttons from outside the popup's visual tree
    /// (tunnel) to restore terminal focus, leaving the bubble's close/persistence behavior untouched.
    /// </summary>
    private void HookTypeAndEnterCardFocus()
    {
        // The handler is added at Tunnel so it sees the click before the bubble's own buttons
        // handle it, without changing what those buttons do.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // Buttons are matched by name, so renaming either one in the markup silently drops the
            // focus restore.
            if (e.Source is Button { Name: "TypeAndEnterInlineGotIt" or "TypeAndEnterInlineTurnOffTips" })
            {
                FocusCurrentTerminal();
            }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Mirrors the bubble's dismissal (Got it, Turn off tips, or a click outside it) into the
    /// onboarding view model's persistent flag.
    /// </summary>
    private void OnTypeAndEnterPopoverClosed(object? _, EventArgs e)
    {
        (DataContext as AiPanelViewModel)?.Properties.Onboarding.CloseTypeAndEnter();
    }
}
