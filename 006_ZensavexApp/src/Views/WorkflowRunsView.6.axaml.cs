/*
 * Ties the start button's flyout to the current runs view model: opening the flyout clears the
 * start error, and an open request from the view model closes the flyout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowRunsView : UserControl
{
    private WorkflowRunsViewModel? _runs;

    public WorkflowRunsView()
    {
        InitializeComponent();

        // Clear any stale start error every time the starter opens.
        var startFlyout = WorkflowRunsStartButton.Flyout;
        if (startFlyout is not null)
        {
            // Reads the field at open time, so it reaches whichever view model is current.
            startFlyout.Opened += (_, _) => _runs?.ClearStartError();
        }
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        // Unsubscribe the previous view model first so a replaced one stops closing this flyout.
        if (_runs is not null)
        {
            _runs.OpenRequested -= OnOpenRequested;
        }

        _runs = DataContext as WorkflowRunsViewModel;

        if (_runs is not null)
        {
            _runs.OpenRequested += OnOpenRequested;
        }

        base.OnDataContextChanged(e);
    }

    private void OnOpenRequested(object? sender, string runId)
    {
        WorkflowRunsStartButton.Flyout?.Hide();
    }
}
