/*
 * Builds, in code, the button that represents one workspace in the sidebar list. Display state on
 * the row and its children is bound to the row's own data context, the workspace item, while every
 * command is bound through FromSidebar to the DataContext of the enclosing Sidebar. The item view
 * model therefore supplies what is shown, and the sidebar's view model supplies the actions. The
 * item itself is passed as the command parameter, so each handler receives the workspace it acts
 * on. CreateRowMenuItem applies the same pattern to the context-menu entries.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class Sidebar : UserControl
{
    /// <summary>
    /// Builds one workspace row: mark, name, folder-session marker, changed-files badge
    /// and delete button, with a context menu for the workspace actions.
    /// </summary>
    private Button BuildWorkspaceRow()
    {
        var row = new Button();
        row.Classes.Add("workspace-item");
        row.BindClass("selected", new Binding("IsSelected"), null);
        // The leading "!" negates IsHidden in the Avalonia binding path, so hidden workspaces
        // collapse out of the list.
        row.Bind(Visual.IsVisibleProperty, new Binding("!IsHidden"));
        row.Bind(Button.CommandProperty, FromSidebar(nameof(MainWindowViewModel.SelectWorkspaceCommand)));
        // A Binding with no path binds to the DataContext itself, passing the workspace item to
        // SelectWorkspaceCommand.
        row.Bind(Button.CommandParameterProperty, new Binding());
        row.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var menu = new MenuFlyout();
        // Each entry's visibility depends on a flag of the item, so the menu shows only the
        // entries that fit the row. Cloud sessions get the first two entries, and folder sessions
        // get "Open folder session" in place of "Delete workspace…".
        menu.Items.Add(CreateRowMenuItem("Open in claude.ai", "IsCloudSession", nameof(MainWindowViewModel.OpenInClaudeWebCommand)));
        menu.Items.Add(CreateRowMenuItem("Continue locally", "IsCloudSession", nameof(MainWindowViewModel.ContinueLocallyCommand)));
        menu.Items.Add(CreateRowMenuItem("Open folder session", "IsFolderSession", nameof(MainWindowViewModel.SelectWorkspaceCommand)));
        menu.Items.Add(CreateRowMenuItem("Delete workspace…", "!IsFolderSession", nameof(MainWindowViewModel.DeleteWorkspaceCommand)));
        row.ContextFlyout = menu;

        // The mark and trailing columns take their natural width, and the name gets whatever
        // remains, which is why its ellipsis trimming takes effect.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Content = grid;

        var mark = new ContentControl
        {
            Margin = new Thickness(0, 1, 8, 1),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        Grid.SetColumn(mark, 0);
        mark.Bind(ContentControl.ContentProperty, new Binding("Mark"));
        // The "as" cast yields null if the resource is missing or is not a data template.
        mark.ContentTemplate = this.FindResource("WorkspaceRowMark") as IDataTemplate;
        grid.Children.Add(mark);

        var name = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        grid.Children.Add(name);

        var trailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
        };
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);

        var folderMarker = new LucideIcon
        {
            Kind = LucideIconKind.Folder,
            Size = 11,
            IsHitTestVisible = false,
        };
        folderMarker.Classes.Add("folder-session-marker");
        // The folder marker and the delete button use opposite conditions on IsFolderSession, so a
        // row shows at most one of them.
        folderMarker.Bind(Visual.IsVisibleProperty, new Binding("IsFolderSession"));
        trailing.Children.Add(folderMarker);

        var changesBadge = new Border();
        changesBadge.Classes.Add("mono-badge");
        changesBadge.Bind(Visual.IsVisibleProperty, new Binding("HasChangedFiles"));
        ToolTip.SetTip(changesBadge, "Files changed from the base branch");
        var changesText = new TextBlock();
        changesText.Bind(TextBlock.TextProperty, new Binding("ChangedFilesText"));
        changesBadge.Child = changesText;
        trailing.Children.Add(changesBadge);

        var deleteButton = new Button
        {
            IsTabStop = false,
        };
        deleteButton.Classes.Add("icon");
        deleteButton.Classes.Add("workspace-delete");
        deleteButton.Bind(Visual.IsVisibleProperty, new Binding("!IsFolderSession"));
        // The delete button sits inside the row button but carries its own command, targeting the
        // same sidebar view model and receiving the same item.
        deleteButton.Bind(Button.CommandProperty, FromSidebar(nameof(MainWindowViewModel.DeleteWorkspaceCommand)));
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(deleteButton, "Delete workspace");
        deleteButton.Content = new LucideIcon
        {
            Kind = LucideIconKind.X,
            Size = 12,
        };
        trailing.Children.Add(deleteButton);

        return row;
    }

    /// <summary>
    /// Creates a context-menu entry that is shown while visibilityPath is true, which may be a "!"
    /// path. It runs the named sidebar command with the row's item as parameter.
    /// </summary>
    private static MenuItem CreateRowMenuItem(string header, string visibilityPath, string commandName)
    {
        var item = new MenuItem { Header = header };
        item.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        item.Bind(MenuItem.CommandProperty, FromSidebar(commandName));
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }

    /// <summary>Binds to a command on the view model of the enclosing sidebar.</summary>
    private static Binding FromSidebar(string commandName) =>
        new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Sidebar),
            },
        };
}
