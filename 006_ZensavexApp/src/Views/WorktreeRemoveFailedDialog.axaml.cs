using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Shows the path of a folder that removal could not delete, with the reason.
/// </summary>
public partial class WorktreeRemoveFailedDialog : Window
{
    /// <summary>
    /// Buttons bind to view model commands; this class only links closing.
    /// </summary>
    public WorktreeRemoveFailedDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Rewires RequestClose on each DataContext change so the view model closes this window,
    /// passing its result to ShowDialog.
    /// </summary>
    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is WorktreeRemoveFailedDialogViewModel vm)
            vm.RequestClose = confirmed => Close(confirmed);
    }
}
