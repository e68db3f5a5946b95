/*
 * Rename dialog window that selects all text in the id box once opened and gives its view model a
 * callback for closing with a result.
 */
using System;
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class RenameWorkflowNodeDialog : Window
{
    public RenameWorkflowNodeDialog()
    {
        InitializeComponent();

        Opened += (_, _) =>
        {
            WorkflowNodeIdBox.Focus();
            WorkflowNodeIdBox.SelectAll();
        };
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is RenameWorkflowNodeDialogViewModel viewModel)
        {
            // Passing renamed to Close makes it the value returned to the code awaiting
            // ShowDialog.
            viewModel.RequestClose = renamed => Close(renamed);
        }
    }
}
