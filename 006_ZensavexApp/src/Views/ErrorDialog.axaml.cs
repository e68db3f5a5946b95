using Zensavex.App.ViewModels;
using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// Modal error prompt. Closes with the confirmation result the view model reports
/// through its close request.
/// </summary>
public partial class ErrorDialog : Window
{
    public ErrorDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // The close hook is attached only when the context is the error view model; any other
        // context leaves the dialog closable only by the window itself.
        if (DataContext is ErrorDialogViewModel vm)
        {
            // Bind ViewModel result back to window close
            vm.RequestClose = confirmed => Close(confirmed);
        }
    }
}
