using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Zensavex.App.Views;

public partial class Sidebar : UserControl
{
    // The interactive rows of an open account menu, in document order.
    private static global::System.Collections.Generic.IEnumerable<Button> AccountMenuRows(Control menu) =>
        menu.GetVisualDescendants().OfType<Button>()
            .Where(b => b.Classes.Contains(AccountMenuRowClass) && b.IsEffectivelyVisible && b.IsEffectivelyEnabled);

    private void OnFooterKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Space)
        {
            _accountMenuByKeyboard = true;
        }
    }

    private void OnAccountFlyoutOpened(object? sender, EventArgs e)
    {
        // Only flyouts whose content is a Control have rows to mark and focus; anything else is
        // ignored.
        if (sender is not Flyout { Content: Control menu })
        {
            return;
        }

        var byKeyboard = _accountMenuByKeyboard;
        // The flag is consumed here so a later pointer opening isn't treated as keyboard; it is
        // set only by Enter or Space on the footer.
        _accountMenuByKeyboard = false;

        menu.Classes.Set(AccountMenuByKeyboardClass, byKeyboard);

        // Focus after the popup's own open-time focus so it can't clobber it; keyboard openings
        // use directional navigation so the focus cue shows.
        var method = byKeyboard ? NavigationMethod.Directional : NavigationMethod.Unspecified;
        // Input priority runs the focus call after the flyout's own open-time focus has settled.
        Dispatcher.UIThread.Post(() =>
        {
            AccountMenuRows(menu).FirstOrDefault()?.Focus(method);
        }, DispatcherPriority.Input);
    }
}
