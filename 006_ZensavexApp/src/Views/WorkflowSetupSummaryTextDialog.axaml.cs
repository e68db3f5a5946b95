/*
 * Avalonia window that, whenever its DataContext becomes a
 * WorkflowSetupSummaryTextDialogViewModel, gives that view model its Close method so the view
 * model can close the window.
 */
using Avalonia.Controls;
using Zensavex.App.ViewModels;
using System;

namespace Zensavex.App.Views;

public partial class WorkflowSetupSummaryTextDialog : Window
{
    public WorkflowSetupSummaryTextDialog()
    {
        InitializeComponent(true);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other DataContext type leaves RequestClose unset.
        if (DataContext is WorkflowSetupSummaryTextDialogViewModel viewModel)
        {
            viewModel.RequestClose = Close;
        }
    }
}
