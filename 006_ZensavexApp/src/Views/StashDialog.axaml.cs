/*
 * Wires the window to its view model so that a close request from the view model closes the dialog
 * with a result.
 */
using System;
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class StashDialog : Window
{
    public StashDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is StashDialogViewModel vm)
        {
            // The confirmed flag becomes the dialog result returned to whoever awaited ShowDialog.
            vm.RequestClose = confirmed => Close(confirmed);
        }
    }
}
