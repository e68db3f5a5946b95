namespace Zensavex.App.Views;

using Avalonia.Interactivity;
using Avalonia.Media;

/// <summary>
/// Code-behind for the <see cref="WorkflowLibraryView"/> AXAML.
/// </summary>
public partial class WorkflowLibraryView : Avalonia.Controls.UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="WorkflowLibraryView"/> class.
    /// </summary>
    public WorkflowLibraryView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Handle the click on the row-level Launch glyph in the table-shaped
    /// library. The button's <c>DataContext</c> is the enclosing
    /// <c>DataGridRow</c>'s item — i.e. one <see cref="Zensavex.App.ViewModels.Home.WorkflowCardViewModel"/>.
    /// Execute the card's <c>LaunchCommand</c> when present, and mark the
    /// event as handled so the surrounding row DataGrid doesn't interpret
    /// the click as a row selection.
    /// </summary>
    /// <param name="sender">The button that was clicked.</param>
    /// <param name="e">The routed event arguments.</param>
    private void OnRowLaunchClicked(object? sender, RoutedEventArgs e)
    {
        // Only a Button sender carries the row item as its DataContext; any other sender leaves
        // the event unhandled so normal routing continues.
        if (sender is not Avalonia.Controls.Button button)
        {
            return;
        }

        var vm = button.DataContext as Zensavex.App.ViewModels.Home.WorkflowCardViewModel;
        // A DataContext that is not a card view model, or is null, skips launching but still falls
        // through to mark the click handled.
        vm?.LaunchCommand.Execute(null);
        // Without this the click would also reach the DataGrid and select the row.
        e.Handled = true;
    }
}
