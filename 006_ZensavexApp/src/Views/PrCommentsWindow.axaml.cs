/*
 * Loads and displays review comments: opening the window subscribes to its view model's
 * fix-completed event and starts loading, and closing it unsubscribes. Each completed fix reads
 * its suggestion file on the UI thread and shows it in a child window owned by this one, reporting
 * failures through the view model's error message.
 */
namespace Zensavex.App.Views;

using Avalonia.Controls;
using Avalonia.Threading;
using Zensavex.App.ViewModels;
using Zensavex.Application.Dto;
using System.IO;

public partial class PrCommentsWindow : Window
{
    public PrCommentsWindow()
    {
        this.InitializeComponent();
        this.Opened += this.OnOpened;
        this.Closed += this.OnClosed;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // If the data context is not this view model when the window opens, nothing is loaded or
        // subscribed.
        if (this.DataContext is not PrCommentsWindowViewModel vm)
        {
            return;
        }

        vm.FixCompleted += this.OnFixCompleted;
        // The load task is discarded, so its completion and exceptions are not observed here.
        _ = vm.LoadCommand.ExecuteAsync(null);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        if (this.DataContext is PrCommentsWindowViewModel vm)
        {
            vm.FixCompleted -= this.OnFixCompleted;
        }
    }

    private void OnFixCompleted(object? sender, CommentFixCompletedEventArgs args)
    {
        // Post queues the work onto the UI thread and returns at once, whichever thread raised the
        // event.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (!File.Exists(args.SuggestionPath))
                {
                    if (this.DataContext is PrCommentsWindowViewModel curVm)
                    {
                        curVm.ErrorMessage = $"Suggestion file missing: {args.SuggestionPath}";
                    }

                    return;
                }

                var content = File.ReadAllText(args.SuggestionPath);
                var suggestionVm = new CommentFixSuggestionWindowViewModel(
                    $"Fix suggestion for PR #{args.PrExternalId}",
                    content,
                    args.SuggestionPath);
                var suggestionWindow = new CommentFixSuggestionWindow { DataContext = suggestionVm };
                suggestionWindow.Show(this);
            }
            catch (Exception ex)
            {
                // The data context is read again when the error happens rather than captured
                // earlier.
                if (this.DataContext is PrCommentsWindowViewModel curVm)
                {
                    curVm.ErrorMessage = $"Failed to open suggestion: {ex.Message}";
                }
            }
        });
    }
}
