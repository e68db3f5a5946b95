/*
 * Drives the sidebar's account menu. The constructor binds the control to the shared
 * ShellViewModel instance and installs tunnelling handlers: any pointer movement or press clears
 * keyboard mode, while arrow, Home and End keys move focus among the menu's visible, focusable
 * buttons and arm keyboard mode. Each click handler calls OnDismiss first, then hands off to the
 * account service, the update service or a new account window.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Zensavex.App.Controls;
using System.Linq;
using System.Windows.Input;
using Zensavex.App.ViewModels;
using Zensavex.App.Windows;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class Sidebar : UserControl
{
    public Sidebar()
    {
        InitializeComponent();
        DataContext = ShellViewModel.Instance;
        // Tunnel routing makes this run before child controls handle the event, so any mouse
        // activity ends keyboard mode.
        AddHandler(InputElement.PointerMovedEvent, (_, _) => ClearKeyboardArmed(), RoutingStrategies.Tunnel);
        AddHandler(InputElement.PointerPressedEvent, (_, _) => ClearKeyboardArmed(), RoutingStrategies.Tunnel);
        // Tunnelling lets the menu see arrow keys before the focused button does.
        AddHandler(InputElement.KeyDownEvent, OnMenuKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Arrow keys move across the rows; Space and Enter are left to the focused button,
    /// which activates itself.
    /// </summary>
    private void OnMenuKeyDown(object? sender, KeyEventArgs e)
    {
        // The list is rebuilt on every key press in visual-tree order, so hidden or non-focusable
        // rows are skipped.
        var buttons = AccountMenu.GetVisualDescendants().OfType<Button>()
            .Where(b => b.IsVisible && b.Focusable).ToList();
        if (buttons.Count == 0)
        {
            return;
        }
        // IndexOf gives -1 when focus is not on one of the listed buttons.
        var i = buttons.IndexOf(FocusManager?.GetFocusedElement() as Button);

        if (e.Key is Key.Down or Key.Right)
        {
            if (i < buttons.Count - 1)
            {
                ArmKeyboardSelection();
                // With three buttons and no focused row (i = -1), Down focuses buttons[0]. With i
                // = 1 it focuses buttons[2]. At i = 2 focus stays put, but the key is still marked
                // handled.
                buttons[i < 0 ? 0 : i + 1].Focus();
            }
            e.Handled = true;
        }
        else if (e.Key is Key.Up or Key.Left)
        {
            // At the first row, or with no focused row, focus is unchanged.
            if (i > 0)
            {
                ArmKeyboardSelection();
                buttons[i - 1].Focus();
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Home)
        {
            ArmKeyboardSelection();
            buttons[0].Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.End)
        {
            ArmKeyboardSelection();
            buttons[^1].Focus();
            e.Handled = true;
        }
    }

    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (ErrorIcon.IsVisible)
        {
            e.Handled = false;
        }

        OnDismiss();

        // When the user is already signed in, no account window is opened.
        if (AccountMenuService.Instance.State.IsSignedIn)
        {
            return;
        }
        new ZensavexAccountWindow().Show();
    }

    private void ManageAccount_Click(object sender, RoutedEventArgs e)
    {
        OnDismiss();
        AccountMenuService.Instance.ManageOnWeb();
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        OnDismiss();
        // The returned task is discarded, so the click does not wait for sign-out to finish.
        _ = AccountMenuService.Instance.SignOutAsync();
    }

    private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        OnDismiss();
        _ = VelopackUpdateService.Instance.CheckAsync();
    }

    private void ClearKeyboardArmed()
    {
        _keyboardArmed = false;
        if (FocusManager?.GetFocusedElement() is Button b)
        {
            DataGridFocusedByKeyboardElement.SetIsActive(b, false);
        }
    }

    private void ArmKeyboardSelection()
    {
        _keyboardArmed = true;
        foreach (var b in AccountMenu.GetVisualDescendants().OfType<Button>())
        {
            // Only the currently focused button keeps its keyboard-focus marker.
            if (!ReferenceEquals(b, FocusManager?.GetFocusedElement()) && DataGridFocusedByKeyboardElement.GetIsActive(b))
            {
                DataGridFocusedByKeyboardElement.SetIsActive(b, false);
            }
        }
    }
}
