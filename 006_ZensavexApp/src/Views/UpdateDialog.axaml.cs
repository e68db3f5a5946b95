/*
 * Connects this window to an UpdateDialogViewModel: the view model can close the window through
 * RequestClose, opening the window starts its load, and every close notifies it of dismissal.
 */
using System;
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class UpdateDialog : Window
{
    public UpdateDialog()
    {
        InitializeComponent();
        // Closed fires whichever way the window closes, including through RequestClose.
        Closed += (_, _) =>
        {
            (DataContext as ViewModels.UpdateDialogViewModel)?.NotifyDismissed();
        };
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Start loading once the window is visible.
        if (DataContext is ViewModels.UpdateDialogViewModel viewModel)
        {
            await viewModel.StartLoadAsync();
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ViewModels.UpdateDialogViewModel viewModel)
        {
            viewModel.RequestClose = () => Close();
        }
    }
}
