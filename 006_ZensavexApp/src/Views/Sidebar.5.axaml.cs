/*
 * Builds, in code, the controls for the sidebar's session rows: an empty placeholder and a row for
 * a standalone session. Each row's data context is its session item, so the row's own bindings
 * read item members. Commands come through FromSidebar, which looks up the enclosing Sidebar's
 * data context, while each command parameter is the row item itself. A row must therefore sit
 * inside a Sidebar for its commands to resolve.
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

/// <summary>
/// Code-behind for the workspace picker sidebar.
/// </summary>
public partial class Sidebar : UserControl
{
    /// <summary>
    /// Builds the empty placeholder panel used where no session row is shown.
    /// </summary>
    private static Control BuildEmptySessionItem()
    {
        return new Panel();
    }

    /// <summary>
    /// Builds the sidebar row for a standalone session: a selectable button with
    /// the session mark, its title and an inline delete button, plus a context
    /// menu for rename, the toggle action and delete.
    /// </summary>
    private Control BuildStandaloneSessionItem()
    {
        var item = new Button
        {
            Classes = { "workspace-item", "standalone-session-item" },
        };
        // The "selected" style class follows the item's IsSelected, so selection styling needs no
        // code.
        item.BindClass("selected", new Binding("IsSelected"), null);
        item.Bind(Button.CommandProperty, FromSidebar("SelectSessionCommand"));
        // An empty Binding passes the row's own data context, telling the shared sidebar command
        // which session to act on.
        item.Bind(Button.CommandParameterProperty, new Binding());
        item.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

        var menu = new MenuFlyout();

        var rename = new MenuItem { Header = "Rename…" };
        rename.Bind(MenuItem.CommandProperty, FromSidebar("RenameSessionCommand"));
        rename.Bind(MenuItem.CommandParameterProperty, new Binding());
        menu.Items.Add(rename);

        var toggle = new MenuItem();
        // The header comes from the sidebar viewmodel rather than the row item, so every row's
        // menu shows the same text here.
        toggle.Bind(MenuItem.HeaderProperty, FromSidebar("ToggleSessionPinHeader"));
        toggle.Bind(MenuItem.CommandProperty, FromSidebar("ToggleSessionPinCommand"));
        toggle.Bind(MenuItem.CommandParameterProperty, new Binding());
        menu.Items.Add(toggle);

        menu.Items.Add(new Separator());

        var delete = new MenuItem { Header = "Delete session…" };
        delete.Bind(MenuItem.CommandProperty, FromSidebar("DeleteSessionCommand"));
        delete.Bind(MenuItem.CommandParameterProperty, new Binding());
        menu.Items.Add(delete);

        item.ContextFlyout = menu;

        // Mark and delete button keep their natural widths, and the title fills the middle column,
        // trimming with an ellipsis.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        item.Content = grid;

        var mark = new ContentControl
        {
            Margin = new Thickness(0, 1, 8, 1),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        Grid.SetColumn(mark, 0);
        mark.Bind(ContentControl.ContentProperty, new Binding());
        // The "as" cast leaves the template null when the resource is missing or is not an
        // IDataTemplate.
        mark.ContentTemplate = this.FindResource("WorkspaceRowMark") as IDataTemplate;
        grid.Children.Add(mark);

        var title = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(title);

        var deleteButton = new Button
        {
            Classes = { "icon", "workspace-delete" },
            IsTabStop = false,
            Content = new LucideIcon { Kind = LucideIconKind.X, Size = 12 },
        };
        Grid.SetColumn(deleteButton, 2);
        // The inline button and the menu's delete item share one command and parameter.
        deleteButton.Bind(Button.CommandProperty, FromSidebar("DeleteSessionCommand"));
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        AutomationProperties.SetName(deleteButton, "Delete session");
        ToolTip.SetTip(deleteButton, "Delete session");
        grid.Children.Add(deleteButton);

        return item;
    }

    /// <summary>
    /// Binds to a member of the sidebar's main window viewmodel from inside a row.
    /// </summary>
    private static Binding FromSidebar(string member)
    {
        // FindAncestor walks up to the nearest Sidebar, and the "DataContext." prefix reads the
        // member from that Sidebar's viewmodel; without such an ancestor the binding stays
        // unresolved.
        return new Binding("DataContext." + member)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Sidebar),
            },
        };
    }
}
