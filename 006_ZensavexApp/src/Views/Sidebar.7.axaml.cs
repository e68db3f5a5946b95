/*
 * Picks the sidebar tree's templates by node view model type, hooks drag-and-drop and double-tap
 * handling onto the recent list and the vault explorer, and builds an organization node's visuals
 * in code. A double-tap hit-tests the pointer position, then climbs from the nearest
 * ContentPresenter through its parents until a DataContext matches. It then runs the view model's
 * NavigateToFileCommand. The organization builder binds each control by property name to its
 * DataContext, so that context must expose every bound name.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Domain.Models;
using Zensavex.Domain.Services;
using Lucide.Avalonia;
using Serilog;

namespace Zensavex.App.Views;

/// <summary>
/// Data template selector that chooses the appropriate template based on node type
/// </summary>
public class WorkspaceTreeTemplateSelector : IDataTemplate
{
    public IDataTemplate? OrganizationTemplate { get; set; }
    public IDataTemplate? RepositoryTemplate { get; set; }
    public IDataTemplate? SubRepositoryTemplate { get; set; }
    public IDataTemplate? FolderTemplate { get; set; }
    public IDataTemplate? FileTemplate { get; set; }

    public Control? Build(object? param)
    {
        // Each node type maps to its own template property. An unset property, or an object of any
        // other type, yields null rather than throwing.
        return param switch
        {
            OrganizationNodeViewModel => OrganizationTemplate?.Build(param),
            RepositoryNodeViewModel => RepositoryTemplate?.Build(param),
            SubRepositoryNodeViewModel => SubRepositoryTemplate?.Build(param),
            FolderNodeViewModel => FolderTemplate?.Build(param),
            FileNodeViewModel => FileTemplate?.Build(param),
            _ => null
        };
    }

    public bool Match(object? data)
    {
        // Accepts the same five types Build handles, so a node whose template property was left
        // null still matches and Build then returns null for it.
        return data is OrganizationNodeViewModel or RepositoryNodeViewModel or SubRepositoryNodeViewModel or FolderNodeViewModel or FileNodeViewModel;
    }
}

/// <summary>
/// Sidebar code-behind with drag-and-drop file management support
/// </summary>
public partial class Sidebar : UserControl
{
    private void WireDragDropEvents()
    {
        // Enable drag-and-drop on internal ItemsControls
        RecentView.AddHandler(DragDrop.DragOverEvent, OnDragOver);
        // Both lists share the OnDragOver and OnDrop handlers, so those handlers must tell the
        // source apart through the sender or the event data.
        RecentView.AddHandler(DragDrop.DropEvent, OnDrop);
        RecentView.DoubleTapped += OnRecentViewDoubleTapped;

        VaultExplorerView.AddHandler(DragDrop.DragOverEvent, OnDragOver);
        VaultExplorerView.AddHandler(DragDrop.DropEvent, OnDrop);
        VaultExplorerView.DoubleTapped += OnVaultExplorerDoubleTapped;
    }

    private void OnRecentViewDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The hit test returns the deepest visual under the pointer. A tap on empty space yields
        // no visual and does nothing.
        if (sender is ItemsControl ic && ic.InputHitTest(e.GetPosition(ic)) is Visual hit)
        {
            var container = hit.FindAncestorOfType<ContentPresenter>() as Avalonia.Visual;
            // The walk keeps climbing past the first presenter because inner presenters may carry
            // other contexts. It stops at the first RecentItem or when Parent runs out.
            while (container != null)
            {
                if (container.DataContext is RecentItem tag)
                {
                    ViewModel.NavigateToFileCommand.Execute(tag);
                    // Marking the event handled stops the double-tap from bubbling further once a
                    // file was opened.
                    e.Handled = true;
                    break;
                }
                container = container.Parent as Avalonia.Visual;
            }
        }
    }

    private void OnVaultExplorerDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Find which directory item was tapped
        if (sender is VaultExplorerView view && view.InputHitTest(e.GetPosition(view)) is Visual hit)
        {
            var container = hit.FindAncestorOfType<ContentPresenter>() as Avalonia.Visual;
            while (container != null)
            {
                // Directories fail this test, so the loop keeps climbing. A double-tap on a folder
                // opens nothing unless an ancestor holds a file item.
                if (container.DataContext is DirectoryItemViewModel item && !item.IsDirectory)
                {
                    // Trigger navigation through existing OpenFile command
                    ViewModel.NavigateToFileCommand.Execute(new RecentItem(item.FullPath, item.Name, DateTime.Now));
                    e.Handled = true;
                    break;
                }
                container = container.Parent as Avalonia.Visual;
            }
        }
    }

    /// <summary>
    /// Organization group: a toggle header followed by its repositories and folders
    /// </summary>
    private static Control BuildOrganizationNodeContent()
    {
        // Header first, child panel second, so expanded children render below the toggle.
        var root = new StackPanel();

        var toggle = new Button();
        toggle.Classes.Add("org-toggle");
        // ShowHeader can hide the toggle while the children still show, since their visibility
        // depends only on IsExpanded.
        toggle.Bind(Visual.IsVisibleProperty, new Binding("ShowHeader"));
        toggle.Bind(Layoutable.MarginProperty, new Binding("HeaderMargin"));
        toggle.Bind(Button.CommandProperty, new Binding("ToggleExpandedCommand"));
        root.Children.Add(toggle);

        // The star column gives the title the remaining width, which pushes the count and chevron
        // to the right edge.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
        };
        toggle.Content = headerGrid;

        var title = new TextBlock();
        Grid.SetColumn(title, 0);
        title.Classes.Add("sub-section-header");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        headerGrid.Children.Add(title);

        var count = new TextBlock();
        Grid.SetColumn(count, 1);
        count.Classes.Add("group-count");
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        count.Bind(Visual.IsVisibleProperty, new Binding("HasCount"));
        headerGrid.Children.Add(count);

        var chevron = new LucideIcon
        {
            Size = 10,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(chevron, 2);
        // The chevron glyph comes from ExpandIcon, so it tracks expansion only as far as the view
        // model updates that property.
        chevron.Bind(LucideIcon.KindProperty, new Binding("ExpandIcon"));
        headerGrid.Children.Add(chevron);

        var childPanel = new StackPanel();
        // Collapsing only hides the children; they stay in the visual tree.
        childPanel.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        root.Children.Add(childPanel);

        var children = new ItemsControl();
        children.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
        // Only repositories and folders get templates from this list, each built fresh per item by
        // the shared static builders.
        children.DataTemplates.Add(new FuncDataTemplate<RepositoryNodeViewModel>((_, _) => BuildRepositoryNodeContent()));
        children.DataTemplates.Add(new FuncDataTemplate<FolderNodeViewModel>((_, _) => BuildFolderNodeContent()));
        childPanel.Children.Add(children);

        return root;
    }
}
