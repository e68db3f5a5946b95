/*
 * Dialog window whose view model closes it and reports whether the user confirmed.
 */
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class PickRepositoryDialog : Window
{
    public PickRepositoryDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is PickRepositoryDialogViewModel vm)
        {
            // Passing confirmed to Close makes it the result the ShowDialog caller awaits.
            vm.RequestClose = confirmed => Close(confirmed);
        }
    }
}
