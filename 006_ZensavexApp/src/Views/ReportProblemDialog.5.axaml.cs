/*
 * Fits the dialog to the primary screen's working area when it opens, then focuses the description
 * box and starts the view model's async work.
 */
using Avalonia.Platform;
using Zensavex.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;

namespace Zensavex.App.Views;

public partial class ReportProblemDialog : Window
{
    public ReportProblemDialog()
    {
        InitializeComponent();
    }

    protected async override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Runs before the DataContext check, so the size is capped whatever view model is
        // attached.
        KeepOnScreen();
        if (DataContext is ReportProblemDialogViewModel vm)
        {
            DescriptionBox.Focus();
            await vm.StartAsync();
        }
    }

    private void KeepOnScreen()
    {
        var screen = Screens?.Primary;
        if (screen == null) return;
        var scale = screen.Scaling;
        // WorkingArea is in physical pixels and Width is in scaled units; for example, 2880 pixels
        // at scaling 2.0 gives 1440.
        var availW = screen.WorkingArea.Width / scale;
        var availH = screen.WorkingArea.Height / scale;
        // The maximums limit later resizing, and the lines below shrink a size that is already too
        // large.
        if (availW > 0) MaxWidth = availW;
        if (availH > 0) MaxHeight = availH;
        if (availW > 0 && Width > availW) Width = availW;
        if (availH > 0 && Height > availH) Height = availH;
    }
}
