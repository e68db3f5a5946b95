using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Modal "save conflict" dialog in the Workflow-tab save flow. Bound to a
/// <see cref="WorkflowSaveConflictDialogViewModel"/>; closes with the result the
/// view-model reports through its <c>RequestClose</c> hook.
/// </summary>
public partial class WorkflowSaveConflictDialog : Window
{
    public WorkflowSaveConflictDialog()
    {
        InitializeComponent();

        // Default focus on the safe button — "Keep editing" returns to the edit.
        Opened += (_, _) => KeepEditingButton.Focus();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is WorkflowSaveConflictDialogViewModel vm)
        {
            // Replacing RequestClose on each DataContext change means only the latest view-model
            // can close this window; the chosen value becomes the ShowDialog result.
            vm.RequestClose = chosen => Close(chosen);
        }
    }
}
