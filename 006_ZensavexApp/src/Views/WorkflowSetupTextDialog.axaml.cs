using Avalonia.Controls;
using Zensavex.App.ViewModels;
using System;

namespace Zensavex.App.Views;

/// <summary>
/// Dialog showing the plain-text setup instructions of a workflow.
/// </summary>
public partial class WorkflowSetupTextDialog : Window
{
    /// <inheritdoc />
    public WorkflowSetupTextDialog()
    {
        InitializeComponent();
    }

    /// <inheritdoc />
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The view model closes the window through RequestClose; it is set here because the view
        // model can be replaced after construction.
        if (DataContext is WorkflowSetupTextDialogViewModel dialog)
        {
            // The lambda captures this window, so the view model keeps it reachable until
            // RequestClose is reassigned.
            dialog.RequestClose = () => Close();
        }
    }
}
