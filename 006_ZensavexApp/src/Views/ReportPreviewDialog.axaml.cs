/*
 * Shows a report preview window and lets a matching view model close it by giving that model a
 * callback each time the data context changes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class ReportPreviewDialog : Window
{
    public ReportPreviewDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ReportPreviewDialogViewModel vm)
        {
            // A context of any other type leaves the callback unset, so that context cannot close
            // this window.
            vm.RequestClose = () => Close();
        }
    }
}
