using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Zensavex.App.ViewModels;
using Zensavex.App.ViewModels.Onboarding;
using Serilog;

namespace Zensavex.App.Views;

/// <summary>The Folders tray's right-hand canvas: the selected folder's header (glyph, name, Open folder and New folder session), its
/// standalone-session cards, its folder-session cards with their state chip, recovery card and first-launch line, and the footer note.
/// It just renders <see cref="FolderPageViewModel"/>.</summary>
public partial class FolderPageView : UserControl
{
    public FolderPageView()
    {
        InitializeComponent();
    }

    /// <summary>Copies the first-launch task of the folder session whose card was clicked to the clipboard. The VM holds the actual text.
    /// Confirms via a toast.</summary>
    private async void OnCopyFirstLaunchTask(object? sender, RoutedEventArgs e)
    {
        // The sender's DataContext is the card's FolderSessionNodeViewModel, so this copies the
        // task of the clicked card. No line or no task means there is nothing to copy.
        if (((sender as Control)?.DataContext as FolderSessionNodeViewModel)?.FirstLaunchLine is not { HasTask: true } line) return;
        var top = TopLevel.GetTopLevel(this);
        // A detached view or a platform without a clipboard gives no clipboard; skip silently.
        if (top?.Clipboard is not { } clipboard) return;
        try
        {
            // async void: an unhandled throw here would reach the dispatcher, so failures are
            // logged instead. The toast shows only after the copy succeeds.
            await clipboard.SetTextAsync(line.TaskText);
            if (top.DataContext is MainWindowViewModel shell)
                shell.Toasts.Show("Task copied");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Copying the first launch's task failed");
        }
    }
}
