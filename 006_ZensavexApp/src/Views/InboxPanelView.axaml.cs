using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// The app-level Inbox panel.
/// </summary>
public partial class InboxPanelView : UserControl
{
    public InboxPanelView()
    {
        this.InitializeComponent();
    }

    // The grip between the list and the detail pane: persist the width once the drag ends, not on every drag delta.
    private void OnListSplitterDragCompleted(object? sender, Avalonia.Input.VectorEventArgs e)
    {
        if (DataContext is InboxPanelViewModel vm)
        {
            // The returned task is not awaited, so the drag handler returns before the width is
            // saved.
            vm.PersistListWidthAsync();
        }
    }

    // Double-click a row to open its source.
    private void OnEventDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not InboxPanelViewModel vm || e.Source is not Visual visual)
        {
            return;
        }
        // The tap can land on a child inside the row template, so walk up to the ListBoxItem;
        // includeSelf covers a tap on the item itself.
        if (visual.FindAncestorOfType<ListBoxItem>(includeSelf: true)?.DataContext is not InboxRowViewModel row)
        {
            return;
        }
        // Marking handled stops the double-tap from bubbling to ancestor handlers after the row is
        // opened.
        e.Handled = true;
        vm.OpenEventSourceCommand.Execute(row);
    }
}
