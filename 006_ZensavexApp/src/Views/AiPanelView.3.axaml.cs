/*
 * Connects a terminal tab's session to the panel's view model: it fills in a default agent command
 * and subtitle, then forwards link, exit, interrupt, status and signal events tagged with the
 * tab's key. It also rebuilds the followed catalog menu on the UI thread when its offers change,
 * and copies the current Git branch name to the clipboard.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Zensavex.App.ViewModels;
using System.Collections.Specialized;

namespace Zensavex.App.Views;

public partial class AiPanelView : UserControl
{
    private void AttachTerminalSession(WorkspaceTerminalTabViewModel terminal)
    {
        // The link handler uses these values as captured here, while the other handlers read _vm
        // and terminal.Directory when the event fires.
        var vm = _vm;
        var directory = terminal.Directory;
        // Only fills an empty command; with no view model it stays null.
        terminal.InitialAgentCommand ??= vm?.BuildTerminalAgentCommand(terminal.Directory, terminal.HarnessKind);
        terminal.InitialAgentSubtitle ??= AiPanelViewModel.TerminalAgentSubtitle(terminal.HarnessKind);
        terminal.Session.EnsureCreated();
        terminal.Session.EnableMarkdownLinks = true;
        terminal.Session.MarkdownLinkRequested += path => vm?.OpenMarkdownDocument(directory, path);
        terminal.Session.SessionExited += (_, _) => OnSessionExited(terminal.Key);
        terminal.Session.InterruptInjected += (_, _) => _vm?.NotifyInterruptKey(terminal.Key);
        terminal.Session.AgentStatusReceived += (_, r) =>
        {
            // Antigravity reports are routed without harness kind or app name; every other report
            // is treated as catalog program status.
            if (r.IsAntigravity)
            {
                _vm?.NotifyAntigravityTerminalStatus(
                    terminal.Key,
                    terminal.Directory,
                    r.State,
                    r.Kind,
                    r.MessageBase64);
            }
            else
            {
                _vm?.NotifyCatalogProgramStatus(
                    terminal.Key,
                    terminal.Directory,
                    terminal.HarnessKind,
                    r.App,
                    r.State,
                    r.Kind,
                    r.MessageBase64);
            }
        };
        terminal.Session.TerminalSignalReceived += (_, sig) =>
            _vm?.NotifyTerminalSignal(terminal.Key, terminal.Directory, terminal.HarnessKind, sig);
    }

    private void OnFollowedCatalogOffersChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Ignores changes from a collection that is no longer the followed one, or when no menu
        // exists.
        if (_followedMenu == null || sender != _followedOffers) return;
        _ = Dispatcher.UIThread.InvokeAsync(() =>
        {
            var menu = _followedMenu;
            // Checked again because the menu or collection may change before the dispatched
            // callback runs.
            if (menu != null && sender == _followedOffers)
            {
                ShowCatalogMenuItems(menu, _followedOffers);
            }
        });
    }

    private async void CopyBranchToClipboard()
    {
        var branch = _vm?.GitDetail?.Node.BranchName;
        // A null or empty branch copies nothing and shows no toast.
        if (string.IsNullOrEmpty(branch)) return;

        try
        {
            var clipboard = Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(branch);
                _vm?.Toasts?.Show("Branch name copied");
            }
        }
        catch
        {
            // Clipboard unavailable — ignore silently.
        }
    }
}
