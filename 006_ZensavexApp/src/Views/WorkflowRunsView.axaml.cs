using Zensavex.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

using System.ComponentModel;

namespace Zensavex.App.Views;

/// <summary>
/// The WorkflowRunsView shows a project's durable design workflow runs — the
/// background work run off the open chat. Non-modal: the user reads progress
/// here while chatting freely.
/// </summary>
public partial class WorkflowRunsView : UserControl
{
    /// <summary>
    /// Tracked separately from DataContext so the old instance can still be unsubscribed after
    /// DataContext has already changed.
    /// </summary>
    private WorkflowRunsViewModel? _runs;

    public WorkflowRunsView()
    {
        InitializeComponent();

        if (WorkflowRunsStartButton.Flyout is { } flyout)
        {
            // The form stays mounted between openings, so a typed issue
            // number or an inline error must clear when it is reopened
            // (or a failed launch stays unrecoverable).
            flyout.Opened += (_, _) => _runs?.ClearStartError();
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Detach from the previous view model first, so a replaced DataContext no longer closes
        // this view's popups or keeps this view alive through its events.
        if (_runs is not null)
        {
            _runs.OpenRequested -= OnOpenRequested;
            _runs.PropertyChanged -= OnRunsPropertyChanged;
        }

        // Anything other than a WorkflowRunsViewModel leaves _runs null, and no handlers are
        // attached.
        _runs = DataContext as WorkflowRunsViewModel;

        if (_runs is not null)
        {
            _runs.OpenRequested += OnOpenRequested;
            _runs.PropertyChanged += OnRunsPropertyChanged;
        }

        base.OnDataContextChanged(e);
    }

    /// <summary>
    /// Opening the new run's checkpoint document makes the new run the point of
    /// attention, so the launch popup closes itself rather than lingering over
    /// the document the user was just taken to.
    /// </summary>
    private void OnOpenRequested(object? sender, string runId)
        => WorkflowRunsStartButton.Flyout?.Hide();

    /// <summary>
    /// Choosing a filter closes the popup that offered it; the popup remains
    /// reopenable from the chip, which carries the same choice inline.
    /// </summary>
    private void OnRunsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the filter closes the filter popup; other property changes on the view
        // model leave it open.
        if (e.PropertyName == nameof(WorkflowRunsViewModel.FilterWorkflowId))
        {
            WorkflowRunsFilterChip.Flyout?.Hide();
        }
    }
}
