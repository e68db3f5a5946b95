using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Wires a hosting <see cref="Window"/> up to an <see cref="IClosableViewModel"/>'s
/// <see cref="IClosableViewModel.RequestClose"/> hook. This keeps the dumb-host
/// XAML pattern intact — the VM never references the view — while still letting
/// the VM close its own host (e.g. after a successful import completes).
/// </summary>
internal static class CloseableDialogExtensions
{
    /// <summary>
    /// Tracks the <see cref="Window.DataContextChanged"/> event so the host gets
    /// a working <see cref="IClosableViewModel.RequestClose"/> bound to
    /// <see cref="Window.Close()"/> whenever the DataContext changes.
    /// </summary>
    public static void WireRequestClose(this Window window)
    {
        window.DataContextChanged += (_, _) =>
        {
            if (window.DataContext is IClosableViewModel closable)
            {
                // Assigned on every DataContext change, so the hook always follows the current VM;
                // a VM swapped out keeps its old delegate.
                closable.RequestClose = () => window.Close();
            }
        };
    }

    /// <summary>
    /// Vetoes user-initiated close while the hosted
    /// <see cref="ViewModelBase.IsBusy"/> is true. X-attempt while busy is a
    /// no-op.
    /// </summary>
    public static void KeepOpenWhileBusy(this Window window)
    {
        window.Closing += (_, e) =>
        {
            // A DataContext that is not a ViewModelBase counts as not busy, so the window closes
            // normally.
            var isBusy = window.DataContext is ViewModelBase { IsBusy: true };
            if (RefusesClose(e.CloseReason, e.IsProgrammatic, isBusy))
            {
                e.Cancel = true;
            }
        };
    }

    /// <summary>
    /// True when a close should be refused: the host is busy and the close
    /// was started by the user on this window rather than by code.
    /// </summary>
    internal static bool RefusesClose(WindowCloseReason reason, bool isProgrammatic, bool isBusy)
    {
        // Only a user close of this window itself is refused; a close caused by application or OS
        // shutdown, or by an owner window closing, has a different reason and still goes through,
        // as does any Close() call from code.
        return isBusy && !isProgrammatic && reason == WindowCloseReason.WindowClosing;
    }
}
