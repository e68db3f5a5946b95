/*
 * Dialog window that hands its view model a callback for closing it and returning a result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Zensavex.App.ViewModels;
using System;

namespace Zensavex.App.Views;

public partial class IssueStatusPromptDialog : Window
{
    public IssueStatusPromptDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is IssueStatusPromptDialogViewModel vm)
        {
            // Close(changed) ends the dialog and returns changed to whoever awaits ShowDialog.
            vm.RequestClose = (changed) => Close(changed);
        }
    }
}
