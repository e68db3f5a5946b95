/*
 * Runs the AI panel's type-and-enter tip: it reports whether the tip's popover window is active,
 * returns keyboard focus to the terminal after the tip's buttons are clicked, and tells the
 * view-model when the popover closes. It also forwards catalog and detach events to cleanup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class AiPanelView : UserControl
{
    /// <summary>
    /// True when the type-and-enter popover's window is open and active.
    /// </summary>
    internal bool IsTypeAndEnterPopoverActive()
    {
        // Gives false if the popover has no child, or the child is not hosted in a popup window
        // yet.
        if (TypeAndEnterPopover.Child is { } child
            && TopLevel.GetTopLevel(child) is PopupRoot popupRoot)
        {
            return popupRoot.IsActive;
        }
        return false;
    }

    private void OnTypeAndEnterButtonClick(object? sender, RoutedEventArgs e)
    {
        // After Got it / Turn off tips, restore keystroke focus to the terminal.
        FocusCurrentTerminal();
    }

    private void HookTypeAndEnterCardFocus()
    {
        // The handler is on the panel itself, so it sees clicks that bubble up from buttons
        // anywhere inside it.
        AddHandler(
            Button.ClickEvent,
            (_, e) =>
            {
                // Only the two tip buttons are matched by name, so other buttons keep their focus.
                if (e.Source is Button { Name: "TypeAndEnterInlineGotIt" or "TypeAndEnterInlineTurnOffTips" })
                {
                    FocusCurrentTerminal();
                }
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// With no AiPanelViewModel as DataContext, nothing is told.
    /// </summary>
    private void OnTypeAndEnterPopoverClosed(object? sender, System.EventArgs e)
    {
        // The popover closed: tell the view-model so it stops being "showing".
        (DataContext as AiPanelViewModel)?.Properties.Onboarding.CloseTypeAndEnter();
    }

    private void OnStopFollowingCatalogOffers(object? sender, System.EventArgs e)
    {
        StopFollowingCatalogOffers();
    }

    private void OnDetachedDisposeSessions(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Sessions are disposed once the panel leaves the visual tree.
        DisposeAllSessions();
    }

    private void FocusActiveSessionWebView()
    {
        var key = _vm?.CurrentSessionKey;
        // Nothing is focused when there is no current key or no session stored under it.
        if (key is not null && _sessions.TryGetValue(key, out var entry))
        {
            entry.Web.Focus();
        }
    }

    private void OnTypeAndEnterInlineButtonClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is Button { Name: "TypeAndEnterInlineGotIt" or "TypeAndEnterInlineTurnOffTips" })
        {
            FocusCurrentTerminal();
        }
    }
}
