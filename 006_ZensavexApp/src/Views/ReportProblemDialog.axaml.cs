using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// The report-problem dialog. The user describes the problem, sends it and gets a reference id back.
/// The report work itself lives in <see cref="Zensavex.App.ViewModels.ReportProblemDialogViewModel"/>.
///
/// Height: the window's maximum height is fitted to the smallest attached screen's working area, with
/// room left for the window chrome, but never below <see cref="SmallestMaxHeight"/>. After a
/// layout-driven resize the window is lifted back up if its bottom edge ends up below the working area.
/// </summary>
public partial class ReportProblemDialog : Window
{
    /// <summary>
    /// Room kept free for the window's own chrome (title bar and border) beyond its client area when the
    /// maximum height is fitted to a screen.
    /// </summary>
    private const double ScreenChrome = 64;

    /// <summary>
    /// The floor under the fitted maximum height.
    /// </summary>
    private const double SmallestMaxHeight = 480;

    public ReportProblemDialog()
    {
        InitializeComponent();
        // Cap the height at what the smallest screen's working area can show.
        try
        {
            var wanted = MaxHeight;                                   // Avalonia's unbounded default here
            // Working-area heights are in device pixels; dividing by Scaling turns them into
            // logical units like MaxHeight. Without screens, an empty list leaves only the floor
            // and the wanted height.
            var areas = Screens?.All.Select(s => s.WorkingArea.Height / s.Scaling) ?? [];
            MaxHeight = FitMaxHeight(wanted, areas);
        }
        catch { /* keep Avalonia's MaxHeight */ }
        Opened += OnOpened;
        Resized += OnWindowResized;
        // The view model learns of every close, including one through the title bar rather than
        // its own RequestClose.
        Closed += (_, _) => (DataContext as ReportProblemDialogViewModel)?.NotifyDismissed();
    }

    /// <summary>
    /// The maximum height for a dialog that wants <paramref name="wanted"/>: no taller than the smallest
    /// usable working area minus <see cref="ScreenChrome"/>, and never below <see cref="SmallestMaxHeight"/>.
    /// <paramref name="workingAreaHeights"/> is every attached screen's working-area height in logical
    /// units; when none is usable, only <paramref name="wanted"/> and the floor apply.
    /// </summary>
    internal static double FitMaxHeight(double wanted, IEnumerable<double> workingAreaHeights)
    {
        // Heights of zero or less are dropped as unusable; with none left, infinity stands in so
        // only the wanted height and the floor decide. Example: areas 1040 and 760 give 760, so
        // min(infinity, 696) is 696.
        var smallest = workingAreaHeights.Where(h => h > 0).DefaultIfEmpty(double.PositiveInfinity).Min();
        // The floor wins over the screen: on a 400-high working area the result is still 480, even
        // though that exceeds the area.
        return Math.Max(SmallestMaxHeight, Math.Min(wanted, smallest - ScreenChrome));
    }

    /// <summary>
    /// Where the window's top should sit: its current top if the window fits above
    /// <paramref name="areaBottom"/>, otherwise pulled up just enough, but never above <paramref name="areaTop"/>.
    /// </summary>
    internal static int FitTop(int top, int height, int areaTop, int areaBottom)
    {
        // When the window is taller than the whole area, areaTop wins, so the top edge stays
        // visible and the bottom overhangs. Example: top 700, height 500, area 0..1000 gives 500.
        return top + height > areaBottom
            ? Math.Max(areaTop, areaBottom - height)
            : top;
    }

    /// <summary>
    /// After a layout-driven resize, re-checks on the UI thread that the window still fits on its screen.
    /// </summary>
    private void OnWindowResized(object? sender, WindowResizedEventArgs e)
    {
        // Only layout-driven resizes are handled, so a size the user drags is left where the user
        // put it. Posting lets the new size settle before it is measured.
        if (e.Reason == WindowResizeReason.Layout)
            Dispatcher.UIThread.Post(KeepOnScreen);
    }

    /// <summary>
    /// Lifts this window back onto its screen when its bottom edge lies below the working area.
    /// </summary>
    private void KeepOnScreen() => KeepOnScreen(this);

    /// <summary>
    /// Lifts <paramref name="window"/> back onto its screen when its bottom edge lies below the working
    /// area. Does nothing for a hidden window or one that is not on any screen.
    /// </summary>
    internal static void KeepOnScreen(Window window)
    {
        if (!window.IsVisible)
            return;
        try
        {
            var screen = window.Screens.ScreenFromWindow(window);
            if (screen is not { } on)
                return;
            var area = on.WorkingArea;
            // Use the frame size where it is known, the client size otherwise.
            var size = window.FrameSize ?? window.ClientSize;
            // Take the taller of that size and the client height.
            var frameHeight = (int)PixelSize.FromSize(
                new Size(size.Width, Math.Max(size.Height, window.ClientSize.Height)),
                window.DesktopScaling).Height;
            // FitTop works in device pixels, so the height is converted with DesktopScaling to
            // match Position and WorkingArea.
            var top = FitTop(window.Position.Y, frameHeight, area.Y, area.Bottom);
            // Position is only set when it changes, so an unchanged window gets no extra move.
            if (top != window.Position.Y)
                window.Position = window.Position.WithY(top);
        }
        catch { /* no screen to measure on; the manager's own placement stands */ }
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The close callback is wired whenever a matching view model is assigned, so a replaced
        // DataContext gets its own.
        if (DataContext is ReportProblemDialogViewModel vm)
            vm.RequestClose = () => Close();
    }

    private async void OnOpened(object? sender, System.EventArgs e)
    {
        // Push the window back onto its screen if it opened partly below it.
        KeepOnScreen();
        // Focus lands in the description box so the user can type straight away.
        if (DataContext is not ReportProblemDialogViewModel vm) return;
        DescriptionBox.Focus();
        // Report preparation starts only after focus is set; an exception here surfaces from an
        // async void handler.
        await vm.StartAsync();
    }

    /// <summary>Copies the reference id to the clipboard.</summary>
    private async void OnCopyId(object? sender, RoutedEventArgs e)
    {
        // An empty or missing reference leaves the clipboard untouched.
        if (DataContext is not ReportProblemDialogViewModel vm || vm.SentReference is not { Length: > 0 } reference)
            return;
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(reference);
        }
        catch { /* no clipboard on this platform — the selectable reference still works */ }
    }
}
