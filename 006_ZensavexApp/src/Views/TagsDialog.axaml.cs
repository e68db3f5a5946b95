/*
 * Avalonia dialog window that gives its view model a close callback, so the view model's confirmed
 * flag becomes the dialog result.
 */
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class TagsDialog : Window
{
    public TagsDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is TagsDialogViewModel vm)
        {
            // Rebound on every data context change, so only the current view model's callback is
            // set by this window.
            vm.RequestClose = confirmed => Close(confirmed);
        }
    }
}
