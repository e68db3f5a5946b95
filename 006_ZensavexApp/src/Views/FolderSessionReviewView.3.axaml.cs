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
        // Detaching can set _disposed, so a view re-attached afterwards holds a disposed view
        // model; OnClose returns early here because _disposed is already true, so this call does
        // nothing.
        if (_disposed) OnClose();
    }

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        OnClose();
    }

    /// <summary>
    /// Runs at most once per view; any later detach or attach returns early.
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
