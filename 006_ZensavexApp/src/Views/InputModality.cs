using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Zensavex.App.Views;

/// <summary>
/// Tracks whether the last interaction was keyboard or pointer, so transient
/// popups (dropdowns, context menus, command palette) can focus their content
/// according to how they were opened.
/// </summary>
public static class InputModality
{
    private static bool _registered;

    /// <summary>
    /// Starts false, so before any input the app behaves as pointer-driven.
    /// </summary>
    public static bool LastInputWasKeyboard { get; private set; }

    /// <summary>
    /// Watches window-level input once for the whole app: any key-down marks
    /// the last input keyboard-driven, any pointer-down marks it pointer.
    /// Handlers run for handled events too, so children that swallow the
    /// input (focusable buttons mark clicks Handled) are still observed.
    /// </summary>
    public static void Register()
    {
        // Class handlers are app-wide, so a second call would add a duplicate pair of handlers;
        // the flag makes repeat calls no-ops.
        if (_registered) return;
        _registered = true;
        // Tunnel routing on TopLevel sees the event before any child can handle it, so the flag is
        // set before the popup's Opened handler reads it.
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>(
            (_, _) => LastInputWasKeyboard = true, RoutingStrategies.Tunnel, handledEventsToo: true);
        InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(
            (_, _) => LastInputWasKeyboard = false, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// Focuses <paramref name="element"/>. Called from a popup's Opened event.
    /// When the last input was the keyboard the focus is flagged as Tab
    /// navigation; otherwise the navigation method is left unspecified.
    /// Returns whether focus was taken.
    /// </summary>
    public static bool FocusOnOpen(IInputElement element)
    {
        // Tab lets the focused element show its keyboard focus adorner; Unspecified keeps
        // pointer-opened popups from showing it.
        var method = LastInputWasKeyboard ? NavigationMethod.Tab : NavigationMethod.Unspecified;
        return element.Focus(method);
    }
}
