/*
 * Builds the visual tree for one account row of the integrations settings in code, and binds every
 * control by property path to whatever data context the row receives at runtime. BuildAccountRow
 * stacks the sections in a fixed order, and each section sets its own visibility from view-model
 * flags, so showing or hiding a section takes only a property change. Small helpers share the
 * binding conventions. An error line appears only while its path is non-null, and a retry button
 * appears only while its operation's CanRetry is true. Controls that callers look up later are
 * named and registered in the INameScope passed down to each builder that registers names.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// Account row of the integrations settings. Each row holds an inline
/// remove-confirm panel, the account summary (avatar, login and host, an actions
/// menu with Sync now / Replace token… / Remove…, problem lines, an optional scope
/// warning, the Inbox filters and Task status links, and the sync and
/// verification lines with their retryable errors), the replace-token form
/// (an email field that only shows when the account needs one, plus the token
/// field), the two panel hosts and their load-error lines.
/// </summary>
public partial class IntegrationsSettingsView : UserControl
{
	/// <summary>
	/// The order of the children is the order on screen: the remove confirm sits above the summary,
	/// then come the replace form, the two panel hosts and their load errors. All of them read the
	/// same data context. Registering a name twice in one scope fails, so two rows cannot share one
	/// scope.
	/// </summary>
	private static Control BuildAccountRow(INameScope nameScope)
	{
		var row = new StackPanel();
		row.Children.Add(BuildRemoveConfirm(nameScope));
		row.Children.Add(BuildSummary(nameScope));
		row.Children.Add(BuildReplaceTokenPanel(nameScope));
		row.Children.Add(BuildPanelHost("InboxFiltersPanel"));
		row.Children.Add(BuildPanelHost("TaskStatusPanel"));
		row.Children.Add(BuildLoadErrorPanel("InboxFiltersLoadError"));
		row.Children.Add(BuildLoadErrorPanel("TaskStatusLoadError"));
		return row;
	}

	private static Border BuildRemoveConfirm(INameScope nameScope)
	{
		var confirm = new Border();
		confirm.Classes.Add("remove-confirm");
		// The automation name uses the same title text as the heading, so assistive tools announce
		// the question the panel asks.
		confirm.Bind(Visual.IsVisibleProperty, Path("IsConfirmingRemoval"));
		confirm.Bind(AutomationProperties.NameProperty, Path("RemoveConfirmTitle"));
		confirm.Bind(SettingsEditActionsView.DraftGroupProperty, Path("RemoveDraftGroup"));

		var content = new StackPanel();
		confirm.Child = content;

		var heading = new DockPanel();
		// The notice and the actions row below use a left margin of 34, the same indent as the
		// replace form, the panel hosts and the load-error panels.
		var avatar = Avatar(new Thickness(0, 0, 10, 0));
		avatar.VerticalAlignment = VerticalAlignment.Center;
		heading.Children.Add(avatar);
		var title = new TextBlock
		{
			FontSize = 13,
			FontWeight = FontWeight.SemiBold,
			TextWrapping = TextWrapping.Wrap,
			VerticalAlignment = VerticalAlignment.Center,
		};
		title.Bind(TextBlock.TextProperty, Path("RemoveConfirmTitle"));
		// A resource observable keeps the brush in step when the theme resources change, which a
		// one-time lookup would not.
		title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextHeadingBrush"));
		heading.Children.Add(title);
		content.Children.Add(heading);

		var notice = new TextBlock
		{
			Text = "Its pull requests and issues leave your Inbox, its Inbox filters are forgotten and its token is deleted from the keychain. Your repositories and workspaces stay as they are.",
			Margin = new Thickness(34, 6, 0, 0),
			FontSize = 12,
			LineHeight = 18,
			TextWrapping = TextWrapping.Wrap,
		};
		notice.Bind(TextBlock.ForegroundProperty, notice.GetResourceObservable("TextSecondaryBrush"));
		content.Children.Add(notice);

		var actions = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(34, 10, 0, 0),
		};

		var cancel = new Button { Name = "CancelRemovalButton", Content = "Cancel" };
		// The button is registered in the scope as well as named, so a lookup through that scope
		// finds it.
		nameScope.Register("CancelRemovalButton", cancel);
		cancel.Classes.AddRange(["outline", "row-button"]);
		cancel.Bind(Button.CommandProperty, Path("CancelRemoveCommand"));
		// TakeFocus is bound to the same flag that shows the panel, so it turns true exactly when
		// the confirm appears.
		cancel.Bind(TakeFocusProperty, Path("IsConfirmingRemoval"));
		actions.Children.Add(cancel);

		var remove = new Button { Name = "RemoveAccountButton", Content = "Remove account" };
		nameScope.Register("RemoveAccountButton", remove);
		remove.Classes.AddRange(["dialog-action", "danger", "row-button"]);
		remove.Bind(Button.CommandProperty, Path("RemoveCommand"));
		actions.Children.Add(remove);

		content.Children.Add(actions);
		return confirm;
	}

	private static DockPanel BuildSummary(INameScope nameScope)
	{
		var summary = new DockPanel { Margin = new Thickness(0, 10, 0, 2) };
		summary.Bind(Visual.IsVisibleProperty, Path("ShowsSummary"));

		summary.Children.Add(Avatar(new Thickness(0, 1, 10, 0)));

		var more = new Button
		{
			VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(6, 0, 0, 0),
		};
		// DockPanel lays out children in the order they are added. The avatar docks left, this
		// button docks outermost on the right, and the Replace button docks just inside it. The
		// details panel comes last and fills what remains.
		DockPanel.SetDock(more, Dock.Right);
		more.Classes.Add("icon-flat");
		more.Bind(AutomationProperties.NameProperty, Path("ActionsMenuName"));
		// Opens below the button with the right edges aligned, so the menu grows leftward from the
		// row's right side.
		var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
		menu.Items.Add(MenuAction("Sync now", "SyncNowCommand"));
		menu.Items.Add(MenuAction("Replace token…", "BeginReplaceTokenCommand"));
		// This item only starts the confirmation. Nothing is removed until RemoveCommand runs from
		// the confirm panel's button.
		var removeItem = MenuAction("Remove…", "BeginRemoveCommand");
		removeItem.Classes.Add("danger");
		menu.Items.Add(removeItem);
		more.Flyout = menu;
		more.Content = new LucideIcon { Kind = LucideIconKind.Ellipsis, Size = 14 };
		summary.Children.Add(more);

		// A visible shortcut for the same command as the menu item, shown only while
		// ShowsReplaceTokenButton is true.
		var replace = new Button
		{
			Content = "Replace token…",
			VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(8, 0, 0, 0),
			Padding = new Thickness(11, 0, 11, 0),
		};
		DockPanel.SetDock(replace, Dock.Right);
		replace.Classes.AddRange(["outline", "row-button"]);
		replace.Bind(Visual.IsVisibleProperty, Path("ShowsReplaceTokenButton"));
		replace.Bind(Button.CommandProperty, Path("BeginReplaceTokenCommand"));
		replace.Bind(AutomationProperties.NameProperty, Path("ReplaceTokenName"));
		summary.Children.Add(replace);

		var details = new StackPanel();

		var title = new TextBlock
		{
			TextTrimming = TextTrimming.CharacterEllipsis,
			Margin = new Thickness(0, 3, 0, 0),
		};
		// Login and host are runs inside one TextBlock, so the ellipsis trims the combined line.
		// The two-space run is the only gap between them.
		var login = new Run { FontSize = 12.5, FontWeight = FontWeight.SemiBold };
		login.Bind(Run.TextProperty, Path("Login"));
		login.Bind(TextElement.ForegroundProperty, title.GetResourceObservable("TextPrimaryBrush"));
		title.Inlines!.Add(login);
		title.Inlines.Add(new Run { Text = "  " });
		var host = new Run { FontSize = 12 };
		host.Bind(Run.TextProperty, Path("Host"));
		host.Bind(TextElement.ForegroundProperty, title.GetResourceObservable("TextDimBrush"));
		title.Inlines.Add(host);
		details.Children.Add(title);

		// Each AccountProblemLine item is built by BuildAccountProblemLine, which receives the
		// name scope that the template supplies.
		var problems = new ItemsControl
		{
			Margin = new Thickness(0, 4, 0, 0),
			ItemTemplate = new FuncDataTemplate<AccountProblemLine>((_, scope) => BuildAccountProblemLine(scope)),
		};
		problems.Bind(ItemsControl.ItemsSourceProperty, Path("ProblemLines"));
		problems.Bind(Visual.IsVisibleProperty, Path("HasProblemLines"));
		details.Children.Add(problems);

		var scopeWarning = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
		scopeWarning.Bind(TextBlock.TextProperty, Path("ScopeWarning"));
		scopeWarning.Classes.Add("scope-warning");
		// The line shows whenever ScopeWarning is non-null. An empty string still counts as
		// present and leaves an empty line.
		scopeWarning.Bind(Visual.IsVisibleProperty, NotNull("ScopeWarning"));
		details.Children.Add(scopeWarning);

		var links = new WrapPanel { Margin = new Thickness(0, 4, 0, 0), LineSpacing = 2 };
		// Only the first link carries the " · " separator. The line reads "Inbox filters
		// <summary><detail> · Task status <summary><detail>".
		links.Children.Add(PanelLink("Inbox filters", "IsInboxFiltersOpen", "ToggleInboxFiltersCommand", "InboxFiltersName", "InboxFiltersSummary", "InboxFiltersDetail", " · "));
		links.Children.Add(PanelLink("Task status", "IsTaskStatusOpen", "ToggleTaskStatusCommand", "TaskStatusName", "TaskStatusSummary", "TaskStatusDetail", null));
		details.Children.Add(links);

		var syncLabel = new TextBlock { Text = "Syncing…", VerticalAlignment = VerticalAlignment.Center };
		syncLabel.Classes.Add("field-hint");
		// Dotted paths such as "Sync.IsRunning" bind to a property of the nested Sync object on
		// the account's data context.
		var syncLine = ProgressLine("Sync.IsRunning", syncLabel);
		syncLine.Name = "AccountSyncLine";
		nameScope.Register("AccountSyncLine", syncLine);
		details.Children.Add(syncLine);

		// The Retry button shows only while Sync.CanRetry is true. If Sync.Error is set but
		// retrying is not possible, the line shows the message alone.
		var syncRetry = OperationRetryButton("Sync");
		syncRetry.Bind(AutomationProperties.NameProperty, Path("RetrySyncName"));
		var syncError = ErrorLine("Sync.Error", syncRetry);
		syncError.Name = "AccountSyncError";
		nameScope.Register("AccountSyncError", syncError);
		details.Children.Add(syncError);

		var verificationLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		verificationLabel.Bind(TextBlock.TextProperty, Path("VerificationText"));
		verificationLabel.Classes.Add("field-hint");
		details.Children.Add(ProgressLine("Verification.IsRunning", verificationLabel));

		// This retry has no bound automation name, so it is announced by its "Retry" content.
		details.Children.Add(ErrorLine("Verification.Error", OperationRetryButton("Verification")));

		summary.Children.Add(details);
		return summary;
	}

	private static Border BuildReplaceTokenPanel(INameScope nameScope)
	{
		var panel = new Border { Margin = new Thickness(34, 8, 0, 2) };
		panel.Classes.Add("account-panel");
		panel.Bind(Visual.IsVisibleProperty, Path("IsReplacingToken"));
		panel.Bind(AutomationProperties.NameProperty, Path("ReplaceTokenName"));
		panel.Bind(SettingsEditActionsView.DraftGroupProperty, Path("ReplaceDraftGroup"));

		var content = new StackPanel();
		panel.Child = content;

		// The label column (92) plus the column spacing (12) is 104, which matches the footer's
		// left margin, so the hint and buttons line up with the field column.
		var form = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("92,*"),
			ColumnSpacing = 12,
			RowDefinitions = new RowDefinitions("Auto,Auto"),
			RowSpacing = 8,
		};

		var emailLabel = new TextBlock { Text = "Email" };
		emailLabel.Classes.Add("form-label");
		emailLabel.Bind(Visual.IsVisibleProperty, Path("NeedsEmail"));
		form.Children.Add(emailLabel);

		var emailField = new StackPanel();
		Grid.SetColumn(emailField, 1);
		emailField.Bind(Visual.IsVisibleProperty, Path("NeedsEmail"));
		var emailBox = Field("EmailError", "Email");
		// The name is a fixed string, unlike the token box, whose name is bound.
		AutomationProperties.SetName(emailBox, "Jira email");
		emailField.Children.Add(emailBox);
		emailField.Children.Add(ErrorLine("EmailError", null));
		form.Children.Add(emailField);

		var tokenLabel = new TextBlock();
		Grid.SetRow(tokenLabel, 1);
		tokenLabel.Bind(TextBlock.TextProperty, Path("TokenLabel"));
		tokenLabel.Classes.Add("form-label");
		form.Children.Add(tokenLabel);

		var tokenField = new StackPanel();
		Grid.SetRow(tokenField, 1);
		Grid.SetColumn(tokenField, 1);
		var tokenBox = Field("TokenError", "ReplacementToken");
		tokenBox.Name = "ReplaceTokenBox";
		nameScope.Register("ReplaceTokenBox", tokenBox);
		// Masks the typed token on screen. The bound text still holds the real characters.
		tokenBox.PasswordChar = '•';
		tokenBox.Bind(AutomationProperties.NameProperty, Path("ReplaceTokenName"));
		tokenBox.Bind(TakeFocusProperty, Path("IsReplacingToken"));
		tokenField.Children.Add(tokenBox);
		tokenField.Children.Add(ErrorLine("TokenError", null));

		var writeRetry = OperationRetryButton("ReplaceWrite");
		writeRetry.Bind(AutomationProperties.NameProperty, Path("RetryReplaceName"));
		// Failures from writing the token show here, apart from the validation message bound to
		// TokenError above.
		var writeError = ErrorLine("ReplaceWrite.Error", writeRetry);
		writeError.Name = "ReplaceWriteError";
		nameScope.Register("ReplaceWriteError", writeError);
		tokenField.Children.Add(writeError);
		form.Children.Add(tokenField);

		content.Children.Add(form);

		// The hint takes the star column and stretches. Cancel and submit sit in the two Auto
		// columns at the right, in that order.
		var footer = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
			ColumnSpacing = 8,
			Margin = new Thickness(104, 12, 0, 0),
		};

		var hint = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		hint.Bind(TextBlock.TextProperty, Path("ReplaceHint"));
		hint.Classes.Add("field-hint");
		hint.Bind(Visual.IsVisibleProperty, Path("HasReplaceHint"));
		footer.Children.Add(hint);

		var cancel = new Button { Name = "ReplaceCancelButton", Content = "Cancel" };
		nameScope.Register("ReplaceCancelButton", cancel);
		Grid.SetColumn(cancel, 1);
		cancel.Classes.AddRange(["outline", "row-button"]);
		cancel.Bind(Button.CommandProperty, Path("CancelReplaceTokenCommand"));
		cancel.Bind(AutomationProperties.NameProperty, Path("CancelReplaceName"));
		footer.Children.Add(cancel);

		var submit = new Button { Name = "ReplaceSubmitButton" };
		nameScope.Register("ReplaceSubmitButton", submit);
		Grid.SetColumn(submit, 2);
		submit.Classes.AddRange(["dialog-action", "accent", "row-button"]);
		submit.Bind(Button.CommandProperty, Path("SubmitReplaceTokenCommand"));
		submit.Bind(AutomationProperties.NameProperty, Path("SubmitReplaceName"));
		var submitContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		// The spinner shows only during submission. While IsSubmittingToken is true, Field also
		// makes both text boxes read-only.
		var submitSpinner = Spinner(12);
		submitSpinner.Bind(Visual.IsVisibleProperty, Path("IsSubmittingToken"));
		submitContent.Children.Add(submitSpinner);
		var submitText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		submitText.Bind(TextBlock.TextProperty, Path("SubmitReplaceText"));
		submitContent.Children.Add(submitText);
		submit.Content = submitContent;
		footer.Children.Add(submit);

		content.Children.Add(footer);
		return panel;
	}

	/// <summary>
	/// The host's content is whatever object sits at the path. If that object is not a control, it
	/// is shown through a matching data template. Binding visibility to non-null means a closed
	/// panel takes no space, though its 34 indent margin is kept.
	/// </summary>
	private static ContentControl BuildPanelHost(string panelPath)
	{
		var host = new ContentControl { Margin = new Thickness(34, 8, 0, 2) };
		host.Bind(ContentControl.ContentProperty, Path(panelPath));
		host.Bind(Visual.IsVisibleProperty, NotNull(panelPath));
		return host;
	}

	private static Border BuildLoadErrorPanel(string errorPath)
	{
		var panel = new Border { Margin = new Thickness(34, 8, 0, 2) };
		panel.Classes.Add("account-panel");
		panel.Bind(Visual.IsVisibleProperty, NotNull(errorPath));

		var line = new DockPanel();
		// RetryLoadCommand is found by searching up the tree to IntegrationsSettingsView and
		// reading its DataContext, not the account's. Both load-error panels therefore share one
		// command.
		line.Children.Add(RetryButton(new Binding("DataContext.RetryLoadCommand")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
			{
				AncestorType = typeof(IntegrationsSettingsView),
			},
		}));
		var message = new TextBlock();
		message.Bind(TextBlock.TextProperty, Path(errorPath));
		message.Classes.Add("field-error");
		line.Children.Add(message);

		panel.Child = line;
		return panel;
	}

	private static Border Avatar(Thickness margin)
	{
		var initials = new TextBlock();
		initials.Bind(TextBlock.TextProperty, Path("Initials"));
		var avatar = new Border { Margin = margin, Child = initials };
		// Docked left so the avatar leads both the confirm heading and the summary DockPanel.
		DockPanel.SetDock(avatar, Dock.Left);
		avatar.Classes.Add("avatar");
		return avatar;
	}

	private static MenuItem MenuAction(string header, string commandPath)
	{
		var item = new MenuItem { Header = header };
		item.Bind(MenuItem.CommandProperty, Path(commandPath));
		return item;
	}

	private static StackPanel PanelLink(string label, string openPath, string commandPath, string namePath, string summaryPath, string detailPath, string? separator)
	{
		var group = new StackPanel { Orientation = Orientation.Horizontal };

		var link = new Button();
		link.Classes.AddRange(["link", "strong", "accent-link", "panel-link"]);
		// The "open" class is on while the open path is true, and the up chevron shows under the
		// same condition.
		link.BindClass("open", Path(openPath), null);
		link.Bind(Button.CommandProperty, Path(commandPath));
		link.Bind(AutomationProperties.NameProperty, Path(namePath));
		var linkContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
		linkContent.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
		var chevron = new LucideIcon { Kind = LucideIconKind.ChevronUp, Size = 12, VerticalAlignment = VerticalAlignment.Center };
		chevron.Bind(Visual.IsVisibleProperty, Path(openPath));
		linkContent.Children.Add(chevron);
		link.Content = linkContent;
		group.Children.Add(link);

		var text = new TextBlock();
		text.Classes.Add("links-text");
		var summary = new Run();
		summary.Bind(Run.TextProperty, Path(summaryPath));
		text.Inlines!.Add(summary);
		var detail = new Run();
		detail.Bind(Run.TextProperty, Path(detailPath));
		text.Inlines.Add(detail);
		// The separator comes after the detail run, so it falls between this group and the next
		// link.
		if (separator is not null)
			text.Inlines.Add(new Run { Text = separator });
		group.Children.Add(text);

		return group;
	}

	private static StackPanel ProgressLine(string visiblePath, TextBlock label)
	{
		var line = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6,
			Margin = new Thickness(0, 4, 0, 0),
		};
		line.Bind(Visual.IsVisibleProperty, Path(visiblePath));
		var spinner = Spinner(11);
		// Unlike the submit spinner, the progress spinner takes its foreground from the dim text
		// brush resource.
		spinner.Bind(LucideIcon.ForegroundProperty, spinner.GetResourceObservable("TextDimBrush"));
		line.Children.Add(spinner);
		line.Children.Add(label);
		return line;
	}

	private static LucideIcon Spinner(double size)
	{
		var spinner = new LucideIcon
		{
			Kind = LucideIconKind.LoaderCircle,
			Size = size,
			VerticalAlignment = VerticalAlignment.Center,
		};
		spinner.Classes.Add("spinning");
		return spinner;
	}

	private static DockPanel ErrorLine(string errorPath, Button? retry)
	{
		var line = new DockPanel();
		line.Classes.Add("error-line");
		// Visible only while the error path is non-null. The message TextBlock shows the same
		// value.
		line.Bind(Visual.IsVisibleProperty, NotNull(errorPath));

		var icon = new LucideIcon { Kind = LucideIconKind.CircleAlert };
		DockPanel.SetDock(icon, Dock.Left);
		line.Children.Add(icon);

		// The retry is added before the message, so it docks right and the message, added last,
		// fills the remaining width.
		if (retry is not null)
			line.Children.Add(retry);

		var message = new TextBlock();
		message.Bind(TextBlock.TextProperty, Path(errorPath));
		message.Classes.Add("field-error");
		line.Children.Add(message);
		return line;
	}

	private static Button OperationRetryButton(string operationPath)
	{
		// For example, "Sync" gives the paths "Sync.RetryCommand" and "Sync.CanRetry".
		var retry = RetryButton(Path(operationPath + ".RetryCommand"));
		retry.Bind(Visual.IsVisibleProperty, Path(operationPath + ".CanRetry"));
		return retry;
	}

	private static Button RetryButton(Binding command)
	{
		var retry = new Button
		{
			Content = "Retry",
			Margin = new Thickness(8, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Top,
		};
		DockPanel.SetDock(retry, Dock.Right);
		retry.Classes.AddRange(["link", "strong"]);
		retry.Bind(Button.CommandProperty, command);
		return retry;
	}

	private static TextBox Field(string errorPath, string textPath)
	{
		var box = new TextBox();
		box.Classes.Add("field");
		// While a token is submitting, the box gets the "busy" class and turns read-only. It has
		// the "invalid" class whenever its error path is non-null.
		box.BindClass("busy", Path("IsSubmittingToken"), null);
		box.Bind(TextBox.IsReadOnlyProperty, Path("IsSubmittingToken"));
		box.BindClass("invalid", NotNull(errorPath), null);
		// TextBox.Text binds two-way by default, so typing writes straight back to Email or
		// ReplacementToken.
		box.Bind(TextBox.TextProperty, Path(textPath));
		return box;
	}

	/// <summary>
	/// Each call makes a fresh Binding against the current DataContext, using the target property's
	/// default mode.
	/// </summary>
	private static Binding Path(string path) => new(path);

	/// <summary>
	/// Turns any non-null value into true and null into false. It is used for visibility and
	/// classes that depend only on whether a value is present.
	/// </summary>
	private static Binding NotNull(string path) => new(path) { Converter = ObjectConverters.IsNotNull };
}
