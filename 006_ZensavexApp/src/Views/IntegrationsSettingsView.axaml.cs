/*
 * Defines the Integrations settings control plus an attached boolean that, when switched on for an
 * input element, queues a focus request on the UI thread.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Zensavex.App.Views;

/// <summary>
/// Code-behind for the Settings > Integrations section view.
/// </summary>
public partial class IntegrationsSettingsView : UserControl
{
    /// <summary>Attached property; when set to true the element takes focus once it is visible and enabled.</summary>
    public static readonly AttachedProperty<bool> TakeFocusProperty =
        AvaloniaProperty.RegisterAttached<IntegrationsSettingsView, InputElement, bool>(
            "TakeFocus");

    static IntegrationsSettingsView()
    {
        // Registered once per type, so the handler applies to every InputElement that sets the
        // property, not only elements inside this view.
        TakeFocusProperty.Changed.AddClassHandler<InputElement>((element, change) =>
        {
            // Only a change to true queues work; a change to false posts nothing.
            if (change.NewValue is true)
                Dispatcher.UIThread.Post(() =>
                {
                    // The check is repeated when the posted call runs, because the flag may have
                    // been cleared, or the element hidden or disabled, after the post.
                    if (GetTakeFocus(element) && element.IsEffectivelyVisible && element.IsEffectivelyEnabled)
                        element.Focus();
                }, DispatcherPriority.Loaded);
        });
    }

    public IntegrationsSettingsView()
    {
        InitializeComponent();
    }

    public static bool GetTakeFocus(InputElement element) =>
        element.GetValue(TakeFocusProperty);

    public static void SetTakeFocus(InputElement element, bool value) =>
        element.SetValue(TakeFocusProperty, value);
}
