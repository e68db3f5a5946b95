/*
 * Builds the visual for one workspace row in code: a button whose plain bindings resolve against
 * the row's workspace item, with a context menu, a mark, a trimmed title and trailing badges. Row
 * actions don't live on the item; SidebarCommand binds to commands on the enclosing Sidebar's data
 * context, and an empty Binding passes the item itself as the command parameter.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zensavex.App.Util;
using Zensavex.App.ViewModels;
using Zensavex.App.ViewModels.Models;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class Sidebar : UserControl
{
	private const double FolderSessionBadgeHoverDelayMilliseconds = 300;

	private Button BuildWorkspaceItem()
	{
		var item = new Button();
		item.Classes.Add("workspace-item");
		// Toggles the "selected" style class whenever the item's IsSelected changes.
		item.BindClass("selected", new Binding("IsSelected"), null);
		item.Bind(Button.CommandProperty, SidebarCommand("SelectWorkspaceCommand"));
		// A Binding with no path yields the data context itself, so the command receives this
		// row's workspace item.
		item.Bind(Button.CommandParameterProperty, new Binding());
		item.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

		var flyout = new MenuFlyout();
		// Each entry is shown only while its flag path is true, so remote rows get the first two
		// entries.
		flyout.Items.Add(CreateWorkspaceMenuItem("Open in claude.ai", "IsRemote", "OpenInClaudeAiCommand"));
		flyout.Items.Add(CreateWorkspaceMenuItem("Continue locally", "IsRemote", "ContinueLocallyCommand"));
		// Reuses the same command as clicking the row.
		flyout.Items.Add(CreateWorkspaceMenuItem("Open folder session", "IsFolderSession", "SelectWorkspaceCommand"));
		// The "!" prefix negates the flag, so folder sessions never offer deletion here or through
		// the delete button.
		flyout.Items.Add(CreateWorkspaceMenuItem("Delete workspace…", "!IsFolderSession", "DeleteWorkspaceCommand"));
		item.ContextFlyout = flyout;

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
		mark.Bind(ContentControl.ContentProperty, new Binding("RowMark"));
		// The "as" cast leaves the template null if the key is missing or holds something other
		// than a data template.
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
		title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
		grid.Children.Add(title);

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
		folderMarker.Bind(Visual.IsVisibleProperty, new Binding("IsFolderSession"));
		trailing.Children.Add(folderMarker);

		var changedFilesBadge = new Border();
		changedFilesBadge.Classes.Add("mono-badge");
		changedFilesBadge.Bind(Visual.IsVisibleProperty, new Binding("HasChangedFiles"));
		ToolTip.SetTip(changedFilesBadge, "Files changed from the base branch");
		var changedFilesText = new TextBlock();
		changedFilesText.Bind(TextBlock.TextProperty, new Binding("ChangedFilesText"));
		changedFilesBadge.Child = changedFilesText;
		trailing.Children.Add(changedFilesBadge);

		var deleteButton = new Button
		{
			IsTabStop = false,
			Content = new LucideIcon
			{
				Kind = LucideIconKind.X,
				Size = 12,
			},
		};
		deleteButton.Classes.Add("icon");
		deleteButton.Classes.Add("workspace-delete");
		// Hidden for folder sessions, matching the context menu.
		deleteButton.Bind(Visual.IsVisibleProperty, new Binding("!IsFolderSession"));
		deleteButton.Bind(Button.CommandProperty, SidebarCommand("DeleteWorkspaceCommand"));
		deleteButton.Bind(Button.CommandParameterProperty, new Binding());
		ToolTip.SetTip(deleteButton, "Delete workspace");
		trailing.Children.Add(deleteButton);

		return item;
	}

	/// <summary>
	/// Binds visibility, command and parameter together so every menu entry follows the same
	/// pattern.
	/// </summary>
	private static MenuItem CreateWorkspaceMenuItem(string header, string visibilityPath, string commandName)
	{
		var menuItem = new MenuItem { Header = header };
		menuItem.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
		menuItem.Bind(MenuItem.CommandProperty, SidebarCommand(commandName));
		menuItem.Bind(MenuItem.CommandParameterProperty, new Binding());
		return menuItem;
	}

	/// <summary>
	/// Walks up to the nearest Sidebar ancestor and reads its DataContext, so
	/// SidebarCommand("DeleteWorkspaceCommand") binds to the sidebar view model's
	/// DeleteWorkspaceCommand rather than to a member of the row item.
	/// </summary>
	private static Binding SidebarCommand(string commandName) =>
		new Binding($"DataContext.{commandName}")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
			{
				AncestorType = typeof(Sidebar),
			},
		};
}
