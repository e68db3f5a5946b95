/*
 * Window whose view model, once set as data context, is handed a callback that closes the window
 * with its confirmation result.
 */
using Avalonia.Controls;
using System;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class ConflictResolverWindow : Window
{
    public ConflictResolverWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Close(confirmed) passes the flag as the dialog result returned to a ShowDialog caller.
        if (DataContext is ConflictResolverWindowViewModel viewModel)
            viewModel.RequestClose = confirmed => Close(confirmed);
    }
}
