using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Zensavex.App.Views;

/// <summary>
/// Shown when a workflow can't be saved over its backing file. Offers four escapes:
/// keep editing, save as a copy, reload from disk, or overwrite. The view model's
/// choice is returned through <see cref="Window.Close(object)"/>'s result.
/// </summary>
public partial class WorkflowSaveConflictDialog : Window
{
    public WorkflowSaveConflictDialog()
    {
        InitializeComponent();
        // Focus starts on Keep editing, the cancel button, not Overwrite.
        Opened += (_, _) => InputModality.FocusOnOpen(KeepEditingButton);
    }

    protected override void OnDataContextChanged(EventArgs e) {
        base.OnDataContextChanged(e);
        if (DataContext is Zensavex.App.ViewModels.WorkflowSaveConflictDialogViewModel viewModel) {
            // The view model closes the dialog through this, and its choice becomes the dialog
            // result.
            viewModel.RequestClose = chosen => Close(chosen);
        }
    }
}
