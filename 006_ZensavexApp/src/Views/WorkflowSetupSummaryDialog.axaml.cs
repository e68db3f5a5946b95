using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Peek at the exact local history evidence a workflow summary would send,
/// together with who analyzes it. Closing sends nothing; the chosen action is
/// returned as the dialog result.
/// </summary>
public partial class WorkflowSetupSummaryDialog : Window
{
    public WorkflowSetupSummaryDialog()
    {
        InitializeComponent();
        // Focus starts on Close, not Send, so pressing Enter on open can't send the history; Close
        // sends nothing.
        Opened += (_, _) => InputModality.FocusOnOpen(CloseButton);
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // RequestClose is wired on each data-context change, so a replacement view model still
        // closes this window with its choice as result.
        if (DataContext is WorkflowSetupSummaryDialogViewModel vm)
            vm.RequestClose = choice => Close(choice);
    }
}
