/*
 * Code-behind that links the init dialog to its view model: once the DataContext is an
 * InitRepoDialogViewModel, that model gets a callback that closes the window with its boolean
 * result.
 */
using System;
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>The new-repository dialog: closes with the view model's Init/Cancel result.</summary>
public partial class InitRepoDialog : Window
{
    public InitRepoDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is InitRepoDialogViewModel vm)
        {
            vm.RequestClose = confirmed => Close(confirmed);
        }
    }
}
