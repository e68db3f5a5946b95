/*
 * Avalonia settings view whose code-behind copies the diagnostics version line from its bound view
 * model to the clipboard of the hosting window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>General settings: external editor, experiments, break reminders, diagnostics and crash-report offers.</summary>
public partial class GeneralSettingsView : UserControl
{
    public GeneralSettingsView()
    {
        InitializeComponent();
    }

    private async void OnCopyVersion(object? sender, RoutedEventArgs e)
    {
        // Does nothing while the DataContext is null or another type, so the copy never runs
        // before binding.
        if (DataContext is not GeneralSettingsViewModel vm)
        {
            return;
        }

        try
        {
            // The top level is null until the control is attached to a window, and then nothing is
            // copied.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(vm.Diagnostics.VersionLine);
            }
        }
        catch
        {
            // Clipboard unavailable; nothing to do.
        }
    }
}
