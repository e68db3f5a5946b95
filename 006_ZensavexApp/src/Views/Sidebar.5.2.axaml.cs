/*
 * Builds the visual tree for one repository entry of the sidebar in code: a header button holding
 * an icon, the repository name and an add button, a context menu on that header, and the
 * repository's worktrees listed beneath it. Commands are not taken from the repository item but
 * from the Sidebar's own DataContext, found by walking up to the nearest Sidebar. Each control
 * passes the item's own DataContext as the command parameter, so every command learns which
 * repository it acts on.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using static Lucide.Avalonia.LucideIconKind;

namespace Zensavex.App.Views;

/// <summary>
/// The left sidebar. Each repository gets a row with its name and a button that starts a new
/// workspace; right-clicking the row opens the per-repository context menu. The repository's
/// workspaces are listed beneath its row.
/// </summary>
public partial class Sidebar : UserControl
{
    public Sidebar()
    {
        // Loads the markup half of this partial class; it must run before the control is used.
        InitializeComponent();
    }

    private Control BuildRepositoryItem()
    {
        // Zero spacing keeps the worktree list flush under its header.
        var panel = new StackPanel { Spacing = 0 };

        var header = new Button();
        header.Classes.Add("repo-item");
        // Adds or removes the selected style class as the item's IsSelected value changes.
        header.BindClass("selected", new Binding("IsSelected"), null);
        header.Bind(Button.CommandProperty, ViewModelBinding("SelectRepositoryCommand"));
        // A path-less Binding yields the current DataContext itself, here the repository item, as
        // the command parameter.
        header.Bind(Button.CommandParameterProperty, new Binding());
        header.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        var menu = new MenuFlyout();
        menu.Items.Add(MenuEntry("New workspace", "NewWorkspaceCommand"));
        // Passing null leaves the header unset, so the binding below supplies a label that can
        // change with the view model.
        var toggle = MenuEntry(null, "ToggleRepositoryCommand");
        toggle.Bind(MenuItem.HeaderProperty, ViewModelBinding("RepositoryToggleHeader"));
        menu.Items.Add(toggle);
        menu.Items.Add(MenuEntry("Open in terminal", "OpenRepositoryInTerminalCommand"));
        menu.Items.Add(MenuEntry("Open in external editor", "OpenRepositoryInEditorCommand"));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("Remove…", "RemoveRepositoryCommand"));
        header.ContextFlyout = menu;

        // The icon and add button size to content and the star column gives the name the rest,
        // which is where ellipsis trimming applies.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var icon = new LucideIcon
        {
            Kind = FolderGit2,
            Size = 16,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        Grid.SetColumn(icon, 0);
        // The resource observable updates the brush whenever the resource lookup result changes.
        icon.Bind(LucideIcon.ForegroundProperty, icon.GetResourceObservable("TextMutedBrush"));
        row.Children.Add(icon);

        var name = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);

        var addWorkspace = new Button
        {
            IsTabStop = false,
            Content = new LucideIcon { Kind = Plus, Size = 12 },
        };
        Grid.SetColumn(addWorkspace, 2);
        addWorkspace.Classes.Add("icon");
        addWorkspace.Classes.Add("repo-add-workspace");
        addWorkspace.Bind(Button.CommandProperty, ViewModelBinding("NewWorkspaceCommand"));
        addWorkspace.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(addWorkspace, "New workspace");
        row.Children.Add(addWorkspace);

        header.Content = row;
        panel.Children.Add(header);

        var worktrees = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<WorktreeNodeViewModel>((_, _) => BuildWorktreeItem()),
        };
        worktrees.Bind(ItemsControl.ItemsSourceProperty, new Binding("Worktrees"));
        panel.Children.Add(worktrees);

        return panel;
    }

    private static MenuItem MenuEntry(string? header, string commandPath)
    {
        var item = new MenuItem();
        // Without a header the item keeps whatever header a caller binds later.
        if (header != null)
            item.Header = header;
        item.Bind(MenuItem.CommandProperty, ViewModelBinding(commandPath));
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }

    /// <summary>
    /// Turns a path such as "NewWorkspaceCommand" into "DataContext.NewWorkspaceCommand" on the
    /// nearest Sidebar ancestor.
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Sidebar) },
        };
}
