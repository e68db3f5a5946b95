using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class MainWindow : Window
{
    private bool _closeConfirmed;
    private bool _closeQuestionOpen;
    private AiPanelView? _aiPanelView;

    // Fires on every health tick while the window is alive so the vitals,
    // the break overlay and the session clocks keep ticking.
    private readonly DispatcherTimer _healthTimer = new() { Interval = HealthViewModel.TickInterval };
    private readonly List<KeyBinding> _suspendedKeyBindings = new();

    public MainWindow()
    {
        InitializeComponent();
        Opened += OnOpened;
        Activated += OnWindowActivated;
        Deactivated += OnWindowDeactivated;
        PositionChanged += OnWindowPositionChanged;
        Resized += OnWindowResized;
        Closed += OnClosed;
        _healthTimer.Tick += OnHealthTick;
        // While a break is active, keyboard and text input are swallowed on the
        // window's tunnel path, except for input aimed at the break overlay itself.
        AddHandler(KeyDownEvent, OnBreakKeyGuard, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(TextInputEvent, OnBreakTextGuard, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void OnHealthTick(object? sender, EventArgs e)
    {
        // Ticks before a view model is attached do nothing.
        if (DataContext is not MainWindowViewModel vm) return;
        vm.TickHealth();
        vm.TickScheduledEnter();
        // The active flag is passed so the view model can treat focused and background windows
        // differently.
        vm.TickGitViewRefresh(IsActive);
        vm.TickAutomationProbe(IsActive);

        // The type-and-Enter step needs to know whether the agent input is
        // visible and ready before it can go on.
        if (vm.Onboarding.IsTypeAndEnterPending)
            vm.TickOnboardingAsync(IsActive, IsAgentInputReady(vm));
    }

    private bool IsAgentInputReady(MainWindowViewModel vm)
    {
        var cwd = vm.AiPanel?.CurrentTerminalDirectory;
        // With no terminal directory the agent input is treated as not ready.
        if (cwd == null) return false;
        // The panel view is looked up once and cached; a null result is retried on the next tick.
        _aiPanelView ??= this.GetVisualDescendants().OfType<AiPanelView>().FirstOrDefault();
        return _aiPanelView?.IsPrimaryAgentInputReady(cwd) ?? false;
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        vm.NotifyWindowDeactivated();

        if (!vm.Onboarding.IsTypeAndEnterOpen) return;

        // Retire the type-and-Enter tip when clicking away — unless the window
        // became active again or the tip's own popover holds focus.
        Dispatcher.UIThread.Post(() =>
        {
            if (IsActive
                || (_aiPanelView?.IsTypeAndEnterPopoverActive() ?? false)) return;
            vm.Onboarding.CloseTypeAndEnter();
        }, DispatcherPriority.Background);
    }

    // The tip's arrow is laid out at open time; moving or resizing the window
    // would leave it pointing at empty space, so those retire the tip.
    private void OnWindowPositionChanged(object? sender, PixelPointEventArgs e) =>
        CloseTypeAndEnterTip();

    private void OnWindowResized(object? sender, WindowResizedEventArgs e)
    {
        // Layout-only passes don't retire the tip (see ResizeRetiresTip).
        if (ResizeRetiresTip(e.Reason))
            CloseTypeAndEnterTip();
    }

    // Every resize except a `Layout` pass retires the tip.
    internal static bool ResizeRetiresTip(WindowResizeReason reason) =>
        reason != WindowResizeReason.Layout;

    private void CloseTypeAndEnterTip()
    {
        if (DataContext is MainWindowViewModel vm)
            vm.Onboarding.CloseTypeAndEnter();
    }

    // Break-pane input lock (see ctor).
    private void OnBreakKeyGuard(object? sender, KeyEventArgs e) =>
        GuardInputDuringBreak(e);

    private void OnBreakTextGuard(object? sender, TextInputEventArgs e) =>
        GuardInputDuringBreak(e);

    private void GuardInputDuringBreak(RoutedEventArgs e)
    {
        // Outside a break, or before a view model is attached, input passes untouched.
        if (DataContext is not MainWindowViewModel vm || !vm.Health.IsBreakActive) return;
        // Input whose source sits inside the break overlay still reaches it, so the overlay's own
        // controls keep working.
        if (e.Source is Visual v && v.FindAncestorOfType<HealthBreakOverlay>() is not null) return;
        e.Handled = true;
    }

    private void OnBreakStarted(object? sender, EventArgs e)
    {
        ToolTipDismisser.CloseOpenToolTips(this);

        // Close every open popup, including button flyouts, context flyouts
        // and context menus anywhere in the window's visual tree.
        OnAnyActionCloseFlyouts(this, new RoutedEventArgs());
        // ToList snapshots the tree, because hiding a popup can change the visual tree while it is
        // being walked.
        foreach (var control in this.GetSelfAndVisualDescendants().OfType<Control>().ToList())
        {
            if (control is Button { Flyout: { } buttonFlyout } && buttonFlyout.IsOpen)
                buttonFlyout.Hide();
            var contextFlyout = control.ContextFlyout;
            if (contextFlyout is not null && contextFlyout.IsOpen)
                contextFlyout.Hide();
            var contextMenu = control.ContextMenu;
            if (contextMenu is not null && contextMenu.IsOpen)
                contextMenu.Close();
        }

        // Suspend window key bindings for the duration of the break; they are
        // restored when the break ends or the window closes.
        if (_suspendedKeyBindings.Count == 0 && KeyBindings.Count > 0)
        {
            _suspendedKeyBindings.AddRange(KeyBindings);
            KeyBindings.Clear();
        }
    }

    private void OnBreakEnded(object? sender, EventArgs e)
    {
        RestoreKeyBindings();
    }

    private void RestoreKeyBindings()
    {
        // Safe to call when no break is active, as happens on close.
        if (_suspendedKeyBindings.Count == 0) return;
        foreach (var binding in _suspendedKeyBindings)
            KeyBindings.Add(binding);
        _suspendedKeyBindings.Clear();
    }

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
            vm.NotifyWindowActivated();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Once a close has been confirmed, the second Close() call must pass straight through, or
        // the question would be asked again.
        if (_closeConfirmed) return;
        if (DataContext is not MainWindowViewModel { NeedsCloseConfirmation: true } vm) return;

        // Hold the close until the user answers.
        e.Cancel = true;
        // Further close attempts while the question is showing are cancelled without stacking a
        // second dialog.
        if (_closeQuestionOpen) return;
        _closeQuestionOpen = true;
        // The dialog runs after OnClosing returns, because the close has to be cancelled
        // synchronously before any await.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                if (await vm.ConfirmCloseAsync())
                {
                    _closeConfirmed = true;
                    Close();
                }
            }
            catch
            {
                // A dialog failure must not trap the window open.
                _closeConfirmed = true;
                Close();
            }
            finally
            {
                // Reset even on success so that a close which somehow does not complete can ask
                // again.
                _closeQuestionOpen = false;
            }
        });
    }

    /// <summary>
    /// async void because this is an event handler; an exception from InitializeAsync is not caught
    /// here.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            vm.ClaudeCodePluginPromptRequested += OnClaudeCodePluginPromptRequested;
            vm.ClaudeCodePluginUpdatePromptRequested += OnClaudeCodePluginUpdatePromptRequested;
            vm.OpenCodePluginUpdatePromptRequested += OnOpenCodePluginUpdatePromptRequested;
            vm.BreakStarted += OnBreakStarted;
            vm.BreakEnded += OnBreakEnded;
            // Handlers are attached before initialization so prompts or breaks raised during it
            // are not missed.
            await vm.InitializeAsync();
            // Start the vitals clock once the session is up.
            _healthTimer.Start();
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Opened is left subscribed; the window does not reopen after Closed.
        Activated -= OnWindowActivated;
        Deactivated -= OnWindowDeactivated;
        PositionChanged -= OnWindowPositionChanged;
        Resized -= OnWindowResized;
        _healthTimer.Stop();
        _healthTimer.Tick -= OnHealthTick;
        if (DataContext is MainWindowViewModel vm)
        {
            vm.ClaudeCodePluginPromptRequested -= OnClaudeCodePluginPromptRequested;
            vm.ClaudeCodePluginUpdatePromptRequested -= OnClaudeCodePluginUpdatePromptRequested;
            vm.OpenCodePluginUpdatePromptRequested -= OnOpenCodePluginUpdatePromptRequested;
            vm.BreakStarted -= OnBreakStarted;
            vm.BreakEnded -= OnBreakEnded;
            // Unsubscribe runs after this window's handlers are removed, so no prompt or break
            // event reaches a closed window.
            vm.Unsubscribe();
        }
        // Bindings suspended by a break still running at close are put back so the collection is
        // left whole.
        RestoreKeyBindings();
    }

    private void OnClaudeCodePluginPromptRequested(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        ShowPluginPromptDialog(vm, vm.CreateClaudeCodePluginPromptViewModel());
    }

    private void OnClaudeCodePluginUpdatePromptRequested(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        ShowPluginPromptDialog(vm, vm.CreateClaudeCodePluginUpdatePromptViewModel());
    }

    private void OnOpenCodePluginUpdatePromptRequested(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        ShowPluginPromptDialog(vm, vm.CreateOpenCodePluginUpdatePromptViewModel());
    }

    private static void ShowPluginPromptDialog(MainWindowViewModel vm, Zensavex.App.ViewModels.ViewModelBase? promptVm)
    {
        // A null prompt view model means there is nothing to show.
        if (promptVm is null) return;
        // Posted so the dialog opens outside the event that requested it.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await vm.ShowPluginPromptAsync(promptVm);
            }
            catch
            {
                // Non-critical UI — don't let a dialog failure crash the app.
            }
        });
    }

    private void OnSidebarSplitterDragCompleted(object? sender, VectorEventArgs e)
    {
        // The returned task is not awaited, so the drag handler returns at once.
        if (DataContext is MainWindowViewModel vm)
            vm.PersistSidebarWidthAsync();
    }

    /// <summary>
    /// Hides the open flyouts — wired to every action in the top-bar control strip, so
    /// an action never leaves a dropdown hovering.
    /// </summary>
    private void OnAnyActionCloseFlyouts(object? sender, RoutedEventArgs e)
    {
        // Posted: a hidden flyout's buttons lose their data context, and with it the command the
        // clicked button runs right after this handler.
        Dispatcher.UIThread.Post(() =>
        {
            RepositoryPickerButton?.Flyout?.Hide();
            BranchPickerButton?.Flyout?.Hide();
        });
    }

    private void OnAddRepositoryMenuRequested(object? sender, RoutedEventArgs e)
    {
        // The attached flyout opens on the control that raised the event, so each menu button
        // shows its own flyout.
        if (sender is Control c)
        {
            FlyoutBase.ShowAttachedFlyout(c);
            e.Handled = true;
        }
    }

    private void OnRepositoryPicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: RepositoryNodeViewModel repo } &&
            DataContext is MainWindowViewModel vm)
        {
            vm.SelectRepositoryCommand.Execute(repo);
        }
        OnAnyActionCloseFlyouts(sender, e);
    }

    private void OnWorktreePicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: WorktreeNodeViewModel worktree } &&
            DataContext is MainWindowViewModel vm)
        {
            vm.SelectWorktreeCommand.Execute(worktree);
        }
        OnAnyActionCloseFlyouts(sender, e);
    }

    private void OnBranchItemPicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: BranchPickerItemViewModel item } &&
            DataContext is MainWindowViewModel vm)
        {
            // The flyouts are closed before the command runs so the picker is not left open during
            // the switch.
            OnAnyActionCloseFlyouts(sender, e);
            // A branch that already has a worktree is switched to; any other branch opens worktree
            // creation for that branch name.
            if (item.Worktree is { } wt)
                vm.SelectWorktreeCommand.Execute(wt);
            else
                vm.OpenCreateWorktreeForBranchCommand.Execute(item.BranchName);
            return;
        }
        // Clicks that do not match still close the flyouts, as the other pickers do.
        OnAnyActionCloseFlyouts(sender, e);
    }

    private void OnPrSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Deselection alone raises this event with nothing added, and that case is ignored.
        if (e.AddedItems.Count == 0) return;
        // Close the flyout, then switch the current worktree to its changes tab.
        BranchPickerButton?.Flyout?.Hide();
        if (DataContext is MainWindowViewModel vm)
            vm.CurrentWorktreeDetail?.SwitchToChangesTab();
    }

    private void OnRowContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // The row's own context flyout is shown at the row; rows without one leave the event
        // unhandled so it keeps routing.
        if (sender is Control c && c.ContextFlyout is { } flyout)
        {
            flyout.ShowAt(c);
            e.Handled = true;
        }
    }
}
