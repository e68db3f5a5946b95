using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Zensavex.Application;
using Zensavex.App.Services;
using Zensavex.App.Settings;
using Zensavex.App.ViewModels;
using Zensavex.Domain.Sessions;

namespace Zensavex.App.Views;

public partial class FolderSessionReviewView : UserControl
{
    private bool _disposed;

    public FolderSessionReviewView()
    {
        InitializeComponent();
        VoidEvidence.LensRegistry.StampUiTestId(this);
        this.AttachedToVisualTree += OnAttached;
        this.DetachedFromVisualTree += OnDetached;
    }

    private void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        VoidEvidence.LensRegistry.StampUiTestId(this);
        // The view model lives until the owning window closes, so detach and re-attach keep it usable.
        if (e.Root is Window window)
        {
            window.Closed -= OnWindowClosed;
            window.Closed += OnWindowClosed;
        }
    }

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
    }

    private void OnWindowClosed(object? sender, System.EventArgs e)
    {
        if (sender is Window window)
            window.Closed -= OnWindowClosed;
        OnClose();
    }

    /// <summary>
    /// Runs at most once per view, when the owning window closes; any later call returns early.
    /// </summary>
    private void OnClose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Only a FolderSessionReviewViewModel is disposed; any other DataContext is left alone.
        if (DataContext is FolderSessionReviewViewModel vm)
            vm.Dispose();
    }
}
