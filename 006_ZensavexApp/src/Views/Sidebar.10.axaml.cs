/*
 * Builds, in code, one clickable sidebar row for a session linked under a folder, along with its
 * context menu and trailing delete button. Bindings with no path pick up the row's own data
 * context, which is the session item. Bindings made through SidebarBinding instead reach up to the
 * enclosing Sidebar's view model. So each command lives on the sidebar's view model and receives
 * the row item as its parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class Sidebar : UserControl
{
    // Row for a session linked under a folder: selects the session on click,
    // offers rename / workspace / delete actions in its context menu and a
    // trailing delete button.
    private Control BuildFolderLinkSessionItem()
    {
        var item = new Button();
        item.Classes.Add("workspace-item");
        item.Classes.Add("folder-link-session-item");
        // Adds or removes the "selected" style class as the item's Selected value changes.
        item.BindClass("selected", new Binding("Selected"), null);
        item.Bind(Button.CommandProperty, SidebarBinding("SelectSessionCommand"));
        // A path-less Binding passes the row's own data context as the parameter, telling the
        // shared sidebar command which session to act on; every command here repeats this.
        item.Bind(Button.CommandParameterProperty, new Binding());
        item.Bind(AutomationProperties.NameProperty, new Binding("WorkspaceForm"));

        var menu = new MenuFlyout();

        var rename = new MenuItem { Header = "Rename…" };
        rename.Bind(MenuItem.CommandProperty, SidebarBinding("RequestRenameWorkspaceCommand"));
        rename.Bind(MenuItem.CommandParameterProperty, new Binding());
        menu.Items.Add(rename);

        var newWorkspace = new MenuItem();
        // The header text comes from the sidebar view model rather than a fixed string.
        newWorkspace.Bind(MenuItem.HeaderProperty, SidebarBinding("NewWorkspaceCommandText"));
        newWorkspace.Bind(MenuItem.CommandProperty, SidebarBinding("NewWorkspaceCommand"));
        newWorkspace.Bind(MenuItem.CommandParameterProperty, new Binding());
        menu.Items.Add(newWorkspace);

        menu.Items.Add(new Separator());

        var deleteSession = new MenuItem { Header = "Delete session…" };
        deleteSession.Bind(MenuItem.CommandProperty, SidebarBinding("DeleteSessionCommand"));
        deleteSession.Bind(MenuItem.CommandParameterProperty, new Binding());
        menu.Items.Add(deleteSession);

        item.ContextFlyout = menu;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        item.Content = grid;

        var mark = new ContentControl
        {
            Margin = new Thickness(0, 1, 8, 1),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            ContentTemplate = this.FindResource("WorkspaceRowMark") as IDataTemplate
        };
        Grid.SetColumn(mark, 0);
        mark.Bind(ContentControl.ContentProperty, new Binding());
        grid.Children.Add(mark);

        var name = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("WorkspaceName"));
        grid.Children.Add(name);

        var delete = new Button
        {
            IsTabStop = false,
            Content = new LucideIcon { Kind = LucideIconKind.Trash2, Size = 12 }
        };
        Grid.SetColumn(delete, 2);
        delete.Classes.Add("icon");
        delete.Classes.Add("workspace-delete");
        delete.Bind(Button.CommandProperty, SidebarBinding("DeleteSessionCommand"));
        delete.Bind(Button.CommandParameterProperty, new Binding());
        AutomationProperties.SetName(delete, "Delete session");
        ToolTip.SetTip(delete, "Delete session");
        grid.Children.Add(delete);

        return item;
    }

    // Binds to a member of the view model that is the data context of the enclosing sidebar.
    private static Binding SidebarBinding(string path) => new($"DataContext.{path}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Sidebar) }
    };
}
