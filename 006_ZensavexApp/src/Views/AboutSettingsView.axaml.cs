/*
 * Code-behind for a settings view whose handler copies the view model's version line to the system
 * clipboard.
 */
using Avalonia.Input.Platform;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class AboutSettingsView : UserControl
{
    public AboutSettingsView()
    {
        InitializeComponent();
    }

    private async void OnCopyVersion(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the view is bound to an AboutSettingsViewModel.
        if (DataContext is not AboutSettingsViewModel vm)
            return;
        // Errors are swallowed because an async void handler would otherwise rethrow them
        // unobserved.
        try
        {
            // The clipboard comes from the enclosing top-level window, so it is null while the
            // control is detached.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(vm.Diagnostics.VersionLine);
        }
        catch
        {
        }
    }
}
