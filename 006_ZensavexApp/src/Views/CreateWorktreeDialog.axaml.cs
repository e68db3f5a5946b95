/*
 * Avalonia dialog window that, once its data context is the create-worktree view model, gives that
 * model a callback for closing the dialog.
 */
using System;
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class CreateWorktreeDialog : Window
{
    public CreateWorktreeDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is CreateWorktreeDialogViewModel vm)
        {
            // The confirmed value passed to Close becomes the result of the awaited ShowDialog
            // call.
            vm.RequestClose = confirmed =>
            {
                Close(confirmed);
                return;
            };
        }
    }
}
