/*
 * Lets the view model close this dialog by invoking RequestClose, whose argument becomes the
 * window's dialog result.
 */
using System;
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class RenameBranchDialog : Window
{
    public RenameBranchDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // A DataContext of any other type leaves RequestClose unset.
        if (DataContext is RenameBranchDialogViewModel vm)
            vm.RequestClose = confirmed => Close(confirmed);
    }
}
