/*
 * Dialog window whose view model closes it by calling a delegate; the confirmed flag becomes the
 * result returned to whoever awaited the dialog.
 */
using System;
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class MigrateToWorktreeDialog : Window
{
    public MigrateToWorktreeDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Wiring happens on each DataContext change, since the view model may be set after
        // construction.
        if (DataContext is MigrateToWorktreeDialogViewModel vm)
            vm.RequestClose = confirmed => Close(confirmed);
    }
}
