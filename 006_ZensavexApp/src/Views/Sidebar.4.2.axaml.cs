/*
 * Builds a collapsible sidebar group in code: a header button showing a title, an optional count
 * and a chevron, above a panel that lists child items. Every binding is a path on the inherited
 * data context, so the view works with any object exposing those property names. Clicking the
 * header runs the bound toggle command. The children panel's visibility follows the expanded flag,
 * and each child is drawn by a template chosen from its runtime type.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Controls;
using Zensavex.App.Controls.Treeview;
using Zensavex.App.Controls.Treeview.Nodes.Collection;
using Zensavex.App.Controls.Treeview.Nodes.Filesystem;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;
using System;
using File = Zensavex.Domain.File;

namespace Zensavex.App.Views;

public partial class Sidebar : UserControl
{
    private static partial class SidebarXamlLoader
    {
        /// <summary>
        /// The service provider is only passed on to the builders of the child templates.
        /// </summary>
        public static object BuildViewTree(IServiceProvider serviceProvider)
        {
            var root = new StackPanel();

            var toggleButton = new Button();
            root.Children.Add(toggleButton);
            toggleButton.Classes.Add("org-toggle");
            // Hiding the header does not hide the children, since the children panel has its own
            // visibility binding.
            toggleButton.Bind(Visual.IsVisibleProperty, new Binding("IsHeaderVisible"));
            toggleButton.Bind(Layoutable.MarginProperty, new Binding("HeaderMargin"));
            toggleButton.Bind(Button.CommandProperty, new Binding("ToggleExpandedCommand"));

            var headerGrid = new Grid();
            toggleButton.Content = headerGrid;
            // The star column takes the remaining width, which pushes the count and the chevron,
            // both sized to their content, to the right edge.
            headerGrid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            };

            var titleText = new TextBlock();
            headerGrid.Children.Add(titleText);
            Grid.SetColumn(titleText, 0);
            titleText.Classes.Add("sub-section-header");
            titleText.Bind(TextBlock.TextProperty, new Binding("Name"));

            var countText = new TextBlock();
            headerGrid.Children.Add(countText);
            Grid.SetColumn(countText, 1);
            countText.Classes.Add("group-count");
            countText.Bind(TextBlock.TextProperty, new Binding("RepositoryCount"));
            // The count is laid out in its column but shown only while ShowCount is true.
            countText.Bind(Visual.IsVisibleProperty, new Binding("ShowCount"));

            var chevronIcon = new LucideIcon();
            headerGrid.Children.Add(chevronIcon);
            Grid.SetColumn(chevronIcon, 2);
            chevronIcon.Bind(LucideIcon.KindProperty, new Binding("ChevronIcon"));
            chevronIcon.Size = 10;
            chevronIcon.Margin = new Thickness(0, 0, 5, 0);
            chevronIcon.VerticalAlignment = VerticalAlignment.Center;

            var childrenPanel = new StackPanel();
            root.Children.Add(childrenPanel);
            childrenPanel.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));

            var childrenList = new ItemsControl();
            childrenPanel.Children.Add(childrenList);
            childrenList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
            // Each template matches items by type, and its lambda ignores both arguments, so it
            // builds a fresh control for every matching item.
            childrenList.DataTemplates.Add(
                new FuncDataTemplate<RepositoryNodeViewModel>((_, _) => (Control)Build_7(serviceProvider)));
            childrenList.DataTemplates.Add(
                new FuncDataTemplate<FolderNodeViewModel>((_, _) => (Control)Build_9(serviceProvider)));

            return root;
        }
    }
}
