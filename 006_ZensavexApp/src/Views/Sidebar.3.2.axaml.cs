/*
 * Builds a collapsible sidebar section in code: a header button over a content panel that lists
 * repository organization groups. No binding sets a source, so each one resolves against the
 * inherited DataContext using member names taken from ProjectListService. Clicking the header runs
 * the toggle command, and the list shows only while IsExpanded is true. Build_6 builds each group
 * row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class Sidebar : UserControl
{
	private partial class XamlClosure_46
	{
		public static object Build_5(IServiceProvider serviceProvider)
		{
			var root = new StackPanel();
			root.Bind(Visual.IsVisibleProperty, new Binding(nameof(ProjectListService.ShowGroupSection)));

			var toggleButton = new Button();
			root.Children.Add(toggleButton);
			toggleButton.Classes.Add("section-toggle");
			// This flag hides only the header, separately from the content panel, so the list can
			// still appear without a header when HasRepos is false and IsExpanded is true.
			toggleButton.Bind(Visual.IsVisibleProperty, new Binding(nameof(ProjectListService.HasRepos)));
			toggleButton.Bind(Button.CommandProperty, new Binding(nameof(ProjectListService.ToggleGroupCommand)));

			var headerGrid = new Grid();
			toggleButton.Content = headerGrid;
			var columnDefinitions = new ColumnDefinitions();
			columnDefinitions.Capacity = 3;
			// The label takes the remaining width, and the count and chevron size to their
			// content, which keeps them at the right edge.
			columnDefinitions.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
			columnDefinitions.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
			columnDefinitions.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
			headerGrid.ColumnDefinitions = columnDefinitions;

			var headerText = new TextBlock();
			headerGrid.Children.Add(headerText);
			Grid.SetColumn(headerText, 0);
			headerText.Classes.Add("section-header");
			headerText.Bind(TextBlock.TextProperty, new Binding(nameof(ProjectListService.GroupLabel)));
			headerText.VerticalAlignment = VerticalAlignment.Center;

			var countText = new TextBlock();
			headerGrid.Children.Add(countText);
			Grid.SetColumn(countText, 1);
			countText.Classes.Add("group-count");
			countText.Bind(TextBlock.TextProperty, new Binding(nameof(ProjectListService.GroupCountLabel)));
			// The count shows only while the group is collapsed, in place of the hidden list.
			countText.Bind(Visual.IsVisibleProperty, new Binding(nameof(ProjectListService.IsGroupCollapsed)));

			var chevron = new LucideIcon();
			headerGrid.Children.Add(chevron);
			Grid.SetColumn(chevron, 2);
			chevron.Bind(LucideIcon.KindProperty, new Binding(nameof(ProjectListService.GroupChevronKind)));
			chevron.Size = 9.0;
			chevron.Margin = new Thickness(0.0, 0.0, 5.0, 0.0);
			chevron.VerticalAlignment = VerticalAlignment.Center;

			var contentPanel = new StackPanel();
			root.Children.Add(contentPanel);
			contentPanel.Bind(Visual.IsVisibleProperty, new Binding(nameof(ProjectListService.IsExpanded)));

			var groupsList = new ItemsControl();
			contentPanel.Children.Add(groupsList);
			groupsList.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(ProjectListService.RepoOrgGroups)));
			// The lambda captures serviceProvider, so every group item is built by Build_6 with
			// the same provider.
			groupsList.ItemTemplate = new FuncDataTemplate<RepositoryOrgGroupViewModel>((_, _) => (Control)Build_6(serviceProvider));

			return root;
		}
	}
}
