using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia;
using Zensavex.App.ViewModels;
using Zensavex.Domain.Infrastructure;

namespace Zensavex.App.Views;

/// <summary>
/// Problem-report dialog.
/// </summary>
public partial class ReportProblemDialog : Window
{
    public ReportProblemDialog()
    {
        AvaloniaXamlLoader.Load(this);

        // Cap the window height at 90% of the maximum Screen.WorkingArea height across
        // all screens. Screen.Bounds is in physical pixels on Windows while Width/Height
        // are in DIPs, so divide by per-screen DPI scaling before comparing — otherwise
        // MaxHeight ends up too tall on scaled monitors and the window opens off-screen.
        var screens = Screens;
        if (screens is not null)
        {
            var heights = screens.All
                .Select(s => s.WorkingArea.Height / s.Scaling)
                .Where(h => h > 0)
                .ToList();
            // If no screen reports a positive height, MaxHeight keeps its default.
            if (heights.Count > 0)
            {
                // For example, a 1040-pixel working area at 1.5 scaling gives about 693 DIPs, so
                // MaxHeight is about 624.
                MaxHeight = heights.Max() * 0.9;
            }
        }
    }

    /// <summary>Raised when the user submits; bool = true on success.</summary>
    public event EventHandler<bool>? Completed;

    private void OnSubmit(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ReportProblemViewModel vm) return;
        _ = vm.SubmitAsync().ContinueWith(t =>
        {
            // Handlers and Close run on the UI thread via Post, whatever thread the continuation
            // lands on.
            Dispatcher.UIThread.Post(() =>
            {
                // A faulted submit reports false even when vm.Submitted is true.
                bool success = !t.IsFaulted && vm.Submitted;
                Completed?.Invoke(this, success);
                Close();
            });
        }, TaskScheduler.Current);
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Completed?.Invoke(this, false);
        Close();
    }
}
