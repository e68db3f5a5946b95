using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Zensavex.App.ViewModels;
using Serilog;

namespace Zensavex.App.Views;

/// <summary>
/// The Preferences → Agents section. An accordion of Claude / Codex rows. The footer ⟳
/// re-probes detection (so an agent installed outside this app is picked up); the copy button
/// copies the install command the user runs themselves (Zensavex never fetches a binary).
/// </summary>
public partial class AgentsSettingsView : UserControl
{
    /// <summary>
    /// The handler returns early when the button's row has no selected install command.
    /// </summary>
    private async void OnCopyCommandClick(object? sender, RoutedEventArgs e)
    {
        // The install command the button sits next to is its row's selected remedy (the
        // multi-shape picker).
        if (sender is not Button { DataContext: AgentRowViewModel row } ||
            row.SelectedInstallCommand is not { } command)
            return;

        try
        {
            // The clipboard hangs off the hosting top level. While the view is detached there is
            // none, so the copy does nothing.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(command);
        }
        catch (Exception ex)
        {
            // Clipboard failures are only logged at Debug level and never shown to the user.
            // Swallowing the exception also keeps it from escaping the async void handler.
            Log.Debug(ex, "Could not copy the install command");
        }
    }
}
