/*
 * Code-behind that connects the worktree detail view's lists to its WorktreeDetailViewModel. Row
 * selection in the changes list is passed to the view model, and Space toggles staging. Ctrl or
 * Cmd+C in the history list copies the selected commit's SHA. A tap on a diff expander word asks
 * for the hidden lines, and opening the pull-requests section starts their load. The view model
 * can also ask the view to select every change row through an event, and that subscription follows
 * each DataContext change.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorktreeDetailView : UserControl
{
    /// <summary>
    /// The view model currently subscribed for select-all requests, kept so the handler can be
    /// detached later; null when DataContext is not a WorktreeDetailViewModel.
    /// </summary>
    private WorktreeDetailViewModel? _wiredVm;

    public WorktreeDetailView()
    {
        InitializeComponent();

        // Bind to the SelectionChanged event on the ListBox
        ChangesListBox.SelectionChanged += OnChangesSelectionChanged;
        ChangesListBox.KeyDown += OnChangesListBoxKeyDown;
        HistoryListBox.KeyDown += OnHistoryListBoxKeyDown;

        // Select all of the pending-changes rows when this view's VM requests it.
        DataContextChanged += OnDataContextChanged;
    }

    private async void OnHistoryListBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // Outside the history tab, the key is left unhandled for normal routing.
        if (DataContext is not WorktreeDetailViewModel vm || !vm.IsHistoryTabSelected) return;

        // Cmd+C or Ctrl+C copies the selected commit's SHA.
        if ((e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control))
            && e.Key == Key.C)
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null) return;

            var sha = vm.SelectedHistoryItem?.Sha;
            // With no selected commit or an empty SHA, the clipboard keeps its contents and the
            // key stays unhandled.
            if (string.IsNullOrEmpty(sha)) return;

            await clipboard.SetTextAsync(sha);
            e.Handled = true;
        }
    }

    private void OnChangesSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is WorktreeDetailViewModel vm)
        {
            // Every selected item that is a FileStatusRowViewModel is passed on, and items of
            // other types are skipped.
            vm.SetSelectedFiles(ChangesListBox.SelectedItems.OfType<FileStatusRowViewModel>());
        }
    }

    private void OnChangesListBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space) return;

        if (DataContext is not WorktreeDetailViewModel vm) return;

        var items = ChangesListBox.SelectedItems;
        // With no rows selected, Space falls through to the list box's own handling.
        if (items is null || items.Count == 0) return;

        if (!vm.ToggleStageSelectionCommand.CanExecute(null)) return;

        vm.ToggleStageSelectionCommand.Execute(null);
        e.Handled = true;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Detaching first means only the current view model can drive this view: switching from A
        // to B leaves just B subscribed.
        if (_wiredVm is not null)
        {
            _wiredVm.SelectAllChangesRequested -= OnSelectAllChangesRequested;
            _wiredVm = null;
        }
        if (DataContext is WorktreeDetailViewModel vm)
        {
            vm.SelectAllChangesRequested += OnSelectAllChangesRequested;
            _wiredVm = vm;
        }
    }

    private void OnSelectAllChangesRequested(object? sender, System.EventArgs e)
    {
        ChangesListBox.SelectAll();
    }

    private void OnDiffRowTapped(object? sender, TappedEventArgs e)
    {
        // A word of an expander row asks for the hidden lines it names.
        if (sender is TextBlock { DataContext: DiffLine line } row && DataContext is WorktreeDetailViewModel vm
            && DiffExpanderRowRenderer.HitTest(row.TextLayout, e.GetPosition(row), [line]) is { } request)
            vm.ExpandDiffGapCommand.Execute(request);
    }

    private void OnPullRequestsExpanded(object? sender, RoutedEventArgs e)
    {
        // The repository's pull requests load when their list opens.
        if (DataContext is WorktreeDetailViewModel vm)
            _ = vm.LoadPrAccountsAndPrsCommand.ExecuteAsync(null);
    }
}
