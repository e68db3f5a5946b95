/*
 * Builds the sidebar row for a folder node: a header button with a context menu, and below it a
 * list of that folder's sessions. Path-less and plain ReflectionBindings resolve against the row's
 * data context, which is the folder node. SidebarBinding walks up to the enclosing Sidebar so that
 * commands come from the sidebar's view model. The node is passed to those commands as the
 * parameter. FolderMenuItem and SidebarBinding are the small helpers BuildFolderRow uses to wire
 * each command this way.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class Sidebar
{
    // ------- AXAML -------

    private static Control BuildFolderRow(SessionNodeViewModel n)
    {
        var header = new Button();
        header.Classes.Add("repo-item");
        header.Classes.Add("folder-item");
        header.BindClass("selected", new ReflectionBinding("IsSelected"), null);
        header.Bind(Button.CommandProperty, SidebarBinding("NewSessionCommand"));
        // A binding with no path targets the data context itself, so the command receives the
        // whole folder node.
        header.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        header.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Name"));

        // Built by hand rather than through FolderMenuItem because its header text is bound from
        // the sidebar view model instead of being a fixed string.
        var revealItem = new MenuItem();
        revealItem.Bind(MenuItem.HeaderProperty, SidebarBinding("RevealInFileManagerLabel"));
        revealItem.Bind(MenuItem.CommandProperty, SidebarBinding("RevealInFileManagerCommand"));
        revealItem.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding());

        header.ContextFlyout = new MenuFlyout
        {
            Items =
            {
                FolderMenuItem("New session", "NewSessionInFolderCommand"),
                revealItem,
                FolderMenuItem("Open in terminal", "OpenSessionInTerminalCommand"),
                FolderMenuItem("Open in external editor", "OpenSessionInExternalEditorCommand"),
                new Separator(),
                FolderMenuItem("Remove from Zensavex…", "RemoveSessionCommand"),
            }
        };

        var glyph = new LucideIcon
        {
            Kind = LucideIconKind.SquareTerminal,
            Size = 16d,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.Classes.Add("folder-glyph");
        // Binding to the resource observable means the brush follows later changes to the
        // TextMutedBrush resource.
        glyph.Bind(LucideIcon.ForegroundProperty, glyph.GetResourceObservable("TextMutedBrush"));

        var attentionDot = new Border();
        attentionDot.Classes.Add("attention-dot");
        attentionDot.Bind(Visual.IsVisibleProperty, new ReflectionBinding("NeedsAttention"));

        // The dot shares this Panel with the glyph, so it overlays the icon rather than taking its
        // own space. Turning off hit testing sends pointer input to the header button instead.
        var glyphPanel = new Panel
        {
            Margin = new Thickness(0d, 0d, 8d, 0d),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Children = { glyph, attentionDot },
        };
        Grid.SetColumn(glyphPanel, 0);

        var name = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));

        // Runs NewSessionInFolderCommand, not the header's NewSessionCommand, with the same node
        // as parameter.
        var newSession = new Button
        {
            IsTabStop = false,
            Content = new LucideIcon { Kind = LucideIconKind.Plus, Size = 12d },
        };
        Grid.SetColumn(newSession, 2);
        newSession.Classes.Add("icon");
        newSession.Classes.Add("folder-add-session");
        newSession.Bind(Button.CommandProperty, SidebarBinding("NewSessionInFolderCommand"));
        newSession.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        AutomationProperties.SetName(newSession, "New session");
        ToolTip.SetTip(newSession, "New session");

        // With columns Auto,*,Auto, the glyph and plus button keep their natural widths. The name
        // fills the remaining space and is trimmed with an ellipsis when it overflows.
        header.Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { glyphPanel, name, newSession },
        };

        var sessions = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<FolderSessionNodeViewModel>((session, _) => BuildFolderSessionRow(session)),
        };
        sessions.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Sessions"));

        return new StackPanel
        {
            Spacing = 0d,
            Children = { header, sessions },
        };
    }

    private static MenuItem FolderMenuItem(string header, string command)
    {
        var item = new MenuItem { Header = header };
        item.Bind(MenuItem.CommandProperty, SidebarBinding(command));
        item.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding());
        return item;
    }

    /// <summary>
    /// For example, "NewSessionCommand" becomes the path "DataContext.NewSessionCommand", read from
    /// the nearest Sidebar ancestor. Outside a Sidebar, the binding finds no source.
    /// </summary>
    private static ReflectionBinding SidebarBinding(string path) => new("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Sidebar) },
    };
}
