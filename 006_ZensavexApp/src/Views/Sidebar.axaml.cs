using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Zensavex.App.Views;

public partial class Sidebar : UserControl
{
    // The bottom-left identity control opens a Flyout-hosted menu. The rows are
    // plain Buttons carrying the AccountMenuRowClass class; a row click runs the
    // row's command and hides the flyout (OnAccountMenuRowClick).
    private const string AccountMenuRowClass = "account-menu-row";
    private const string AccountMenuByKeyboardClass = "account-menu-by-keyboard";

    private bool _accountMenuByKeyboard;
    private static void OnAccountMenuRowClick(FlyoutBase flyout, RoutedEventArgs e)
    {
        // Clicks from other buttons inside the menu are ignored and leave the flyout open.
        if (e.Source is not Button { Classes: { } classes } row || !classes.Contains(AccountMenuRowClass))
        {
            return;
        }

        var command = row.Command;
        if (command?.CanExecute(row.CommandParameter) == true)
        {
            command.Execute(row.CommandParameter);
        }

        // Marked handled so the row click does not bubble past the menu.
        e.Handled = true;
        flyout.Hide();
    }

    /// <summary>
    /// Keyboard navigation for an open account menu flyout. Up/Down move between the
    /// visible, enabled <see cref="AccountMenuRowClass"/> rows; Home/End jump to the
    /// first/last row. Only unmodified keys are handled, and only when there is at
    /// least one row.
    /// </summary>
    private static void OnAccountMenuKeyDown(Control menu, KeyEventArgs e)
    {
        if (e.KeyModifiers != KeyModifiers.None
            || (e.Key != Key.Down && e.Key != Key.Up
                && e.Key != Key.Home && e.Key != Key.End))
        {
            return;
        }

        var rows = AccountMenuRows(menu);
        if (rows.Count == 0)
        {
            return;
        }

        // Marked handled only when there is a row to move to, so these keys pass through an empty
        // menu.
        e.Handled = true;
        // -1 when focus is on no row. Up and Down then both land on the first row.
        var current = e.Source is Button source ? rows.IndexOf(source) : -1;
        var target = e.Key == Key.End
            ? rows.Count - 1 // jump to the last row regardless of where focus sits
            : e.Key == Key.Home
                ? 0 // jump to the first row regardless of where focus sits
                : e.Key == Key.Down
                    ? current < 0 ? 0 : Math.Min(current + 1, rows.Count - 1)
                    : current < 0 ? 0 : Math.Max(current - 1, 0);
        rows[target].Focus(NavigationMethod.Directional);
    }

    private void OnAccountButtonClick(object? sender, RoutedEventArgs e)
    {
        // Read and clear the keyboard flag on every click, so a later pointer click never inherits
        // keyboard mode. It is set again only when the menu actually opens.
        var byKeyboard = _accountMenuByKeyboard;
        _accountMenuByKeyboard = false;

        if (sender is not Button button
            || DataContext is not Zensavex.App.ViewModels.MainWindowViewModel { ZensavexAccount: { IsLoaded: true } account })
        {
            return;
        }

        if (account.HasMenu)
        {
            _accountMenuByKeyboard = byKeyboard;
            FlyoutBase.ShowAttachedFlyout(button);
        }
        else if (account.OpenZensavexAccountSettingsCommand.CanExecute(null))
        {
            account.OpenZensavexAccountSettingsCommand.Execute(null);
        }
    }

    private void WireAccountMenu(Button button)
    {
        // Tunnel routing records keyboard intent before the button or its children handle the key.
        // The next click then opens the menu with focus on its first row.
        button.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.KeyModifiers == KeyModifiers.None
                && (e.Key == Key.Down || e.Key == Key.Up || e.Key == Key.Right || e.Key == Key.Left
                    || e.Key == Key.Home || e.Key == Key.End))
            {
                _accountMenuByKeyboard = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        if (FlyoutBase.GetAttachedFlyout(button) is not Flyout flyout || flyout.Content is not Control menu)
        {
            return;
        }

        // A row's Button.Click runs its command and hides the flyout.
        menu.AddHandler(Button.ClickEvent, (_, e) => OnAccountMenuRowClick(flyout, e));
        // Tunnel routing lets the menu see the navigation keys before the focused row does.
        menu.AddHandler(InputElement.KeyDownEvent, (_, e) => OnAccountMenuKeyDown(menu, e), RoutingStrategies.Tunnel);
        flyout.Opened += (_, _) =>
        {
            if (_accountMenuByKeyboard)
            {
                // Focus is queued on the dispatcher rather than set inside Opened.
                _ = Dispatcher.UIThread.InvokeAsync(() => AccountMenuRows(menu)[0].Focus(NavigationMethod.Directional));
            }
        };
    }

    private static System.Collections.Generic.List<Button> AccountMenuRows(Control menu)
    {
        // Rows are collected again on each call, so rows hidden or disabled since the last call
        // are skipped.
        return menu.GetVisualDescendants()
            .OfType<Button>()
            .Where(b => b.Classes.Contains(AccountMenuRowClass) && b.IsEffectivelyVisible && b.IsEffectivelyEnabled)
            .ToList();
    }

    public Sidebar()
    {
        InitializeComponent();

        if (this.FindControl<GettingStartedChecklistView>("GettingStartedChecklist") is { } checklist)
        {
            // Closing the checklist from the keyboard returns focus to the guide row.
            if (this.FindControl<Button>("GettingStartedRow") is { } guideRow)
            {
                checklist.KeyboardCloseRequested += (_, _) =>
                    guideRow.Focus();
            }
        }

        // Both account buttons get the same wiring and share one keyboard flag.
        WireAccountMenu(AccountButton);
        WireAccountMenu(RailAccountButton);
    }
}
