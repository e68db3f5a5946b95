using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Zensavex.App.Models;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Domain.Entities;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// The left sidebar with the folder/repository section.
/// </summary>
public partial class Sidebar : UserControl
{
    /// <summary>
    /// Header of the folder/repository section: the full row while the sidebar
    /// is expanded, a centred icon while it is collapsed.
    /// </summary>
    internal static readonly IDataTemplate WorkspacesHeaderTemplate =
        new FuncDataTemplate<MainWindowViewModel>((_, _) => BuildWorkspacesHeader());

    /// <summary>
    /// The behaviour object is not stored; its subscriptions are expected to keep it reachable.
    /// </summary>
    public Sidebar()
    {
        InitializeComponent();

        // Folder/repo reveal, one-shot repo prompt, pinned-markaside rendering,
        // and the pinned-section handoff live in SidebarBehavior — they
        // subscribe to window/VM/service events, so this XAML control holds
        // none of that logic.
        _ = new SidebarBehavior(this);
    }

    private static Control BuildWorkspacesHeader()
    {
        // A Panel stacks its children in the same cell, so the expanded row and the collapsed icon
        // occupy the same space and visibility decides which one shows.
        var root = new Panel();

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(15, 0, 8, 0),
        };
        // Bindings resolve against the inherited DataContext, which the template expects to be a
        // MainWindowViewModel.
        header.Bind(Visual.IsVisibleProperty,
            new Binding(nameof(MainWindowViewModel.IsSidebarExpanded)));

        header.Children.Add(new LucideIcon
        {
            Kind = LucideIconKind.BookMarked,
            Size = 16,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // The label sits in the star column 1 beside the icon; the add button is moved to
        // column 2.
        var label = new TextBlock { Text = "Folders & repositories" };
        Grid.SetColumn(label, 1);
        label.Classes.Add("nav-label");
        header.Children.Add(label);

        var addButton = new Button();
        Grid.SetColumn(addButton, 2);
        addButton.Classes.Add("icon-flat");
        addButton.Classes.Add("mini");
        addButton.Classes.Add("repo-add");
        // Kept out of keyboard tab order; the accessible name below still exposes it to screen
        // readers.
        addButton.IsTabStop = false;
        AutomationProperties.SetName(addButton, "Add a folder or repository");
        addButton.Bind(Button.CommandProperty,
            new Binding(nameof(MainWindowViewModel.AddWorkspaceCommand)));
        ToolTip.SetTip(addButton, "Add a folder or repository");
        addButton.Content = new LucideIcon
        {
            Kind = LucideIconKind.Plus,
            Size = 13,
        };
        header.Children.Add(addButton);

        root.Children.Add(header);

        var collapsed = new Panel();
        // The "!" prefix negates the bound value, so exactly one of the two panels is visible for
        // any value of IsSidebarExpanded.
        collapsed.Bind(Visual.IsVisibleProperty,
            new Binding("!" + nameof(MainWindowViewModel.IsSidebarExpanded)));
        collapsed.Children.Add(new LucideIcon
        {
            Kind = LucideIconKind.BookMarked,
            Size = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        root.Children.Add(collapsed);

        return root;
    }
}
