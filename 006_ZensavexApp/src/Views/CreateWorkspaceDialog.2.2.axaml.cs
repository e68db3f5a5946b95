/*
 * Adds flyout helpers and a copy handler to a dialog: the helpers check or open a button's
 * attached flyout, and the handler puts an install command's text on the clipboard.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Zensavex.App.Services;

namespace Zensavex.App.Views;

public partial class CreateWorkspaceDialog : Window
{
    /// <summary>
    /// A button with no flyout counts as closed.
    /// </summary>
    private static bool IsFlyoutOpen(Button button)
    {
        var flyout = button.Flyout;
        return flyout is not null && flyout.IsOpen;
    }

    private static void OpenRenameFlyout(Button chip)
    {
        var flyout = chip.Flyout;
        // Opens only when closed and the chip is effectively visible, so it is never shown twice
        // or at a hidden anchor.
        if (flyout is not null && !flyout.IsOpen && chip.IsEffectivelyVisible)
        {
            flyout.ShowAt(chip);
        }
    }

    private async void CopyInstallCommand_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Buttons bound to anything other than an AgentInstallCommand are ignored.
        if (sender is not Button { DataContext: AgentInstallCommand command })
        {
            return;
        }

        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(command.Text);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so nothing escapes this async void handler.
            Serilog.Log.Debug(ex, "Could not copy the install command");
        }
    }
}
