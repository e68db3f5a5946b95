/*
 * Code-behind for the copy-name window: once shown it focuses and selects the name box, and a
 * matching view model gets a callback to close the window with a result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// The "Save as copy" name prompt.
/// </summary>
public partial class WorkflowSaveCopyDialog : Window
{
    public WorkflowSaveCopyDialog()
    {
        InitializeComponent();
        // Runs after the window is shown, so typing replaces the box's text.
        Opened += (_, _) =>
        {
            WorkflowCopyNameBox.Focus();
            WorkflowCopyNameBox.SelectAll();
        };
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is WorkflowSaveCopyDialogViewModel viewModel)
        {
            // Passes saved to Close as the dialog result.
            viewModel.RequestClose = saved => Close(saved);
        }
    }
}
