/*
 * Dialog window for renaming a standalone session, which selects the current name on open and lets
 * its view model close it with a result.
 */
using System;
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class RenameStandaloneSessionDialog : Window
{
    public RenameStandaloneSessionDialog()
    {
        InitializeComponent();
        Opened += (_, _) =>
        {
            StandaloneSessionNameBox.Focus();
            StandaloneSessionNameBox.SelectAll();
        };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is RenameStandaloneSessionDialogViewModel vm)
        {
            // The view model's close request becomes Close, so the value it passes becomes the
            // dialog result.
            vm.RequestClose = renamed => Close(renamed);
        }
    }
}
