/*
 * Builds the onboarding page where the user picks a code host and signs in, entirely in code.
 * InitializeComponent registers the tile template, places header and footer in an
 * OnboardingScreenFrame, and stacks five body sections in order. Every builder passes one shared
 * NameScope to Named, so each named control is registered before the scope is attached and
 * completed at the end. All text, visibility and commands come from bindings on the page's
 * DataContext. The view itself keeps no state beyond the template resource, so what is visible
 * depends wholly on those bound values.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// Onboarding page that asks where the work lives. A tile picks a host;
/// the panel under it signs that host in. The three tiles share one
/// template, so they stay one control.
/// </summary>
public partial class OnboardingCodeHostView : UserControl
{
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Resources.Add("HostTile", CreateHostTileTemplate());

        var frame = new OnboardingScreenFrame();
        Content = frame;

        frame.Header = BuildHeader(scope);
        frame.Footer = BuildFooter(scope);

        var body = new StackPanel { Spacing = 14 };
        frame.Content = body;

        body.Children.Add(BuildFoundSection(scope));
        body.Children.Add(BuildHostTiles(scope));
        body.Children.Add(BuildAccountsErrorRow(scope));
        body.Children.Add(BuildSignInPanel(scope));
        body.Children.Add(BuildGitCredentialsNote(scope));

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Title and subtitle are both bound, so the page view model supplies both strings. The
    /// container is registered as CodeHostIntro so it can be found by name.
    /// </summary>
    private static StackPanel BuildHeader(INameScope scope)
    {
        var intro = Named(new StackPanel(), "CodeHostIntro", scope);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Classes.Add("onboarding-title");
        intro.Children.Add(title);

        var subtitle = new TextBlock();
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Classes.Add("onboarding-subtitle");
        intro.Children.Add(subtitle);

        return intro;
    }

    /// <summary>
    /// The column layout is Auto, *, Auto, Auto. "Finish later" sits in column 0 by default, the
    /// star column 1 stays empty and takes the spare width, and the two action buttons in columns 2
    /// and 3 are pushed to the right edge.
    /// </summary>
    private static Grid BuildFooter(INameScope scope)
    {
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 12,
        };

        var finishLater = Named(new Button(), "FinishLaterButton", scope);
        finishLater.Classes.Add("link");
        finishLater.Classes.Add("strong");
        finishLater.Content = "Finish later";
        finishLater.Bind(Button.CommandProperty, new Binding("FinishLaterCommand"));
        finishLater.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(finishLater);

        var localOnly = Named(new Button(), "LocalOnlyButton", scope);
        Grid.SetColumn(localOnly, 2);
        localOnly.Classes.Add("outline");
        localOnly.Classes.Add("dialog-action");
        localOnly.Content = "Only local projects";
        localOnly.Bind(Button.CommandProperty, new Binding("LocalOnlyCommand"));
        localOnly.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(localOnly);

        var continueButton = Named(new Button(), "CodeHostContinueButton", scope);
        Grid.SetColumn(continueButton, 3);
        continueButton.Classes.Add("accent");
        continueButton.Classes.Add("dialog-action");
        continueButton.Content = "Continue";
        continueButton.Bind(Button.CommandProperty, new Binding("ContinueCommand"));
        continueButton.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(continueButton);

        return footer;
    }

    /// <summary>
    /// The whole block appears only while ShowFoundSection is true, and every child is hidden along
    /// with it. The children then switch among themselves on Found.IsLooking and Found.HasRows.
    /// </summary>
    private StackPanel BuildFoundSection(INameScope scope)
    {
        var section = Named(new StackPanel { Spacing = 8 }, "FoundSection", scope);
        section.Bind(Visual.IsVisibleProperty, new Binding("ShowFoundSection"));

        var heading = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };

        var headingText = new TextBlock { Text = "Found on this Mac" };
        headingText.Classes.Add("onboarding-section");
        headingText.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(headingText);

        var lookAgain = Named(new Button(), "LookAgainButton", scope);
        Grid.SetColumn(lookAgain, 1);
        lookAgain.Classes.Add("link");
        lookAgain.Classes.Add("strong");
        lookAgain.Content = "Look again";
        lookAgain.VerticalAlignment = VerticalAlignment.Center;
        // This binding is the negation of the LookingText binding below. Whenever the section is
        // visible, exactly one of "Look again" and the looking message shows.
        lookAgain.Bind(Visual.IsVisibleProperty, new Binding("!Found.IsLooking"));
        lookAgain.Bind(Button.CommandProperty, new Binding("Found.LookAgainCommand"));
        heading.Children.Add(lookAgain);

        section.Children.Add(heading);

        var looking = Named(new TextBlock(), "LookingText", scope);
        looking.Classes.Add("onboarding-host-note");
        looking.Text = "Looking for sign-ins on this Mac…";
        looking.Bind(Visual.IsVisibleProperty, new Binding("Found.IsLooking"));
        // A polite live region lets a screen reader announce the message when it appears, without
        // cutting into what is already being read.
        AutomationProperties.SetLiveSetting(looking, AutomationLiveSetting.Polite);
        section.Children.Add(looking);

        var rowsPanel = new Border { Padding = new Thickness(14, 8, 14, 8) };
        rowsPanel.Classes.Add("onboarding-host-panel");
        // The bordered list and the note below both bind to Found.HasRows. They appear and vanish
        // together, so the note never shows without rows to tick.
        rowsPanel.Bind(Visual.IsVisibleProperty, new Binding("Found.HasRows"));

        var rows = Named(new ItemsControl(), "FoundRows", scope);
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Found.Rows"));
        AutomationProperties.SetName(rows, "Found on this Mac");
        // With Continue, Tab moves through each focusable control inside the rows in turn. After
        // the last one it leaves the list, rather than treating the list as a single stop.
        KeyboardNavigation.SetTabNavigation(rows, KeyboardNavigationMode.Continue);
        // The template matches only FoundAccountRowViewModel items and ignores both lambda
        // arguments. Each row gets a fresh control from CreateFoundAccountRow and binds through
        // the DataContext that the ItemsControl sets to its item.
        rows.ItemTemplate = new FuncDataTemplate<FoundAccountRowViewModel>((_, _) => CreateFoundAccountRow());
        rowsPanel.Child = rows;
        section.Children.Add(rowsPanel);

        var connectNote = new TextBlock();
        connectNote.Classes.Add("onboarding-host-note");
        connectNote.Bind(Visual.IsVisibleProperty, new Binding("Found.HasRows"));
        connectNote.Text = "Continue connects the ticked accounts. Zensavex asks each tool for the token when it needs one and keeps no copy.";
        section.Children.Add(connectNote);

        var openManual = Named(new Button(), "OpenManualLink", scope);
        openManual.Classes.Add("link");
        openManual.Classes.Add("strong");
        openManual.HorizontalAlignment = HorizontalAlignment.Left;
        openManual.Content = "Connect another account with a token";
        // The manual link has its own flag, so it can be hidden while found rows are shown. It
        // still sits inside the section, so it also disappears when ShowFoundSection is false.
        openManual.Bind(Visual.IsVisibleProperty, new Binding("ShowManualLink"));
        openManual.Bind(Button.CommandProperty, new Binding("OpenManualCommand"));
        section.Children.Add(openManual);

        return section;
    }

    private Grid BuildHostTiles(INameScope scope)
    {
        var tiles = Named(new Grid(), "HostTiles", scope);
        tiles.ColumnDefinitions = new ColumnDefinitions("*,*,*");
        tiles.ColumnSpacing = 10;
        // The tiles share the ShowManual flag with SignInPanel, so the host choice and its sign-in
        // panel are always shown or hidden together.
        tiles.Bind(Visual.IsVisibleProperty, new Binding("ShowManual"));

        tiles.Children.Add(CreateHostTile("GitHubTile", "GitHub", 0, "GitHub", scope));
        tiles.Children.Add(CreateHostTile("GitLabTile", "GitLab", 1, "GitLab", scope));
        // The three star columns split the width evenly. The second argument is the property path
        // on the page view model that feeds each tile, and it differs from the spoken name only
        // for Azure DevOps.
        tiles.Children.Add(CreateHostTile("AzureDevOpsTile", "AzureDevOps", 2, "Azure DevOps", scope));

        return tiles;
    }

    /// <summary>
    /// Each tile re-roots its DataContext at one host object, found at hostPath on the page view
    /// model. The IsChecked and Content bindings that follow then resolve against that host object,
    /// not against the page.
    /// </summary>
    private RadioButton CreateHostTile(string name, string hostPath, int column, string automationName, INameScope scope)
    {
        var tile = Named(new RadioButton(), name, scope);
        Grid.SetColumn(tile, column);
        tile.Classes.Add("onboarding-host-tile");
        // All three tiles share one group name, so checking one unchecks the other two. IsChecked
        // binds two-way by default, so each unchecked tile writes false back to its own host's
        // IsSelected.
        tile.GroupName = "onboardingCodeHost";
        tile.Bind(DataContextProperty, new Binding(hostPath));
        tile.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        // An empty Binding passes the whole host object as Content. The HostTile template then
        // renders it, which lets the three tiles share one template instead of each building its
        // own content.
        tile.Bind(ContentControl.ContentProperty, new Binding());
        // The null-forgiving cast assumes the resource exists and implements IDataTemplate.
        // InitializeComponent meets the first condition by adding it before the tiles are built.
        tile.ContentTemplate = (IDataTemplate)Resources["HostTile"]!;
        AutomationProperties.SetName(tile, automationName);
        // FuncTemplate calls CreateTileFocusAdorner each time an adorner is needed. The tiles
        // therefore draw their own focus visual in place of the default one.
        tile.FocusAdorner = new FuncTemplate<Control>(CreateTileFocusAdorner);
        return tile;
    }

    /// <summary>
    /// The row appears only while HasAccountsError is true. The icon is top-aligned with a 2-pixel
    /// top margin so it lines up with the first line of a message that may wrap in the star column.
    /// </summary>
    private static Grid BuildAccountsErrorRow(INameScope scope)
    {
        var row = Named(new Grid(), "AccountsErrorRow", scope);
        row.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
        row.ColumnSpacing = 8;
        row.Bind(Visual.IsVisibleProperty, new Binding("HasAccountsError"));

        var icon = new LucideIcon
        {
            Kind = LucideIconKind.CircleAlert,
            Size = 13,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        icon.Classes.Add("onboarding-warn");
        row.Children.Add(icon);

        var message = new TextBlock();
        Grid.SetColumn(message, 1);
        message.Classes.Add("onboarding-host-note");
        message.Classes.Add("attention");
        message.Bind(TextBlock.TextProperty, new Binding("AccountsError"));
        row.Children.Add(message);

        var retry = new Button();
        Grid.SetColumn(retry, 2);
        retry.Classes.Add("outline");
        retry.Classes.Add("row-button");
        retry.Classes.Add("tight");
        retry.Content = "Retry";
        retry.VerticalAlignment = VerticalAlignment.Top;
        retry.Bind(Button.CommandProperty, new Binding("RetryAccountsCommand"));
        row.Children.Add(retry);

        return row;
    }

    /// <summary>
    /// The panel stacks the connected row, scope warning, refresh error, sign-in form, connect
    /// error and "Connecting…" text. Each child binds its own visibility flag, so any mix of them
    /// can show at once.
    /// </summary>
    private static Border BuildSignInPanel(INameScope scope)
    {
        var panel = Named(new Border(), "SignInPanel", scope);
        panel.Classes.Add("onboarding-host-panel");
        panel.Bind(Visual.IsVisibleProperty, new Binding("ShowManual"));

        var stack = new StackPanel { Spacing = 12 };
        panel.Child = stack;

        stack.Children.Add(BuildConnectedRow(scope));

        var scopeWarning = Named(new TextBlock(), "ScopeWarningText", scope);
        scopeWarning.Classes.Add("onboarding-host-note");
        scopeWarning.Classes.Add("attention");
        scopeWarning.Bind(TextBlock.TextProperty, new Binding("ScopeWarning"));
        scopeWarning.Bind(Visual.IsVisibleProperty, new Binding("HasScopeWarning"));
        stack.Children.Add(scopeWarning);

        stack.Children.Add(BuildRefreshErrorRow(scope));
        stack.Children.Add(BuildSignInForm(scope));

        var connectError = Named(new TextBlock(), "ConnectErrorText", scope);
        connectError.Classes.Add("onboarding-host-note");
        connectError.Classes.Add("error");
        connectError.Bind(TextBlock.TextProperty, new Binding("ConnectError"));
        connectError.Bind(Visual.IsVisibleProperty, new Binding("HasConnectError"));
        stack.Children.Add(connectError);

        var connecting = Named(new TextBlock(), "ConnectingText", scope);
        connecting.Classes.Add("onboarding-host-note");
        connecting.Text = "Connecting…";
        connecting.Bind(Visual.IsVisibleProperty, new Binding("IsConnecting"));
        // As with LookingText, the polite live setting makes the progress message audible to
        // screen readers when IsConnecting turns it on.
        AutomationProperties.SetLiveSetting(connecting, AutomationLiveSetting.Polite);
        stack.Children.Add(connecting);

        return panel;
    }

    /// <summary>
    /// The confirmation row shows only while IsSelectedConnected is true. Inside it, "Use another
    /// account" has its own ShowUseAnotherAccount flag, so the row can confirm a connection without
    /// offering the switch.
    /// </summary>
    private static Grid BuildConnectedRow(INameScope scope)
    {
        var row = Named(new Grid(), "ConnectedRow", scope);
        row.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
        row.ColumnSpacing = 8;
        row.Bind(Visual.IsVisibleProperty, new Binding("IsSelectedConnected"));

        var icon = new LucideIcon
        {
            Kind = LucideIconKind.CircleCheck,
            Size = 15,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Classes.Add("onboarding-ok");
        row.Children.Add(icon);

        var connectedText = Named(new TextBlock(), "ConnectedText", scope);
        Grid.SetColumn(connectedText, 1);
        connectedText.Classes.Add("onboarding-row-title");
        connectedText.Bind(TextBlock.TextProperty, new Binding("ConnectedText"));
        connectedText.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(connectedText);

        var useAnother = Named(new Button(), "UseAnotherAccountButton", scope);
        Grid.SetColumn(useAnother, 2);
        useAnother.Classes.Add("link");
        useAnother.Classes.Add("strong");
        useAnother.Content = "Use another account";
        useAnother.VerticalAlignment = VerticalAlignment.Center;
        useAnother.Bind(Visual.IsVisibleProperty, new Binding("ShowUseAnotherAccount"));
        useAnother.Bind(Button.CommandProperty, new Binding("UseAnotherAccountCommand"));
        row.Children.Add(useAnother);

        return row;
    }

    /// <summary>
    /// Unlike the accounts error row, this row has no icon. The message takes the star column and
    /// Retry stays at its natural width on the right.
    /// </summary>
    private static Grid BuildRefreshErrorRow(INameScope scope)
    {
        var row = Named(new Grid(), "RefreshErrorRow", scope);
        row.ColumnDefinitions = new ColumnDefinitions("*,Auto");
        row.ColumnSpacing = 8;
        row.Bind(Visual.IsVisibleProperty, new Binding("HasRefreshError"));

        var message = new TextBlock();
        message.Classes.Add("onboarding-host-note");
        message.Classes.Add("attention");
        message.Bind(TextBlock.TextProperty, new Binding("RefreshError"));
        row.Children.Add(message);

        var retry = new Button();
        Grid.SetColumn(retry, 1);
        retry.Classes.Add("outline");
        retry.Classes.Add("row-button");
        retry.Classes.Add("tight");
        retry.Content = "Retry";
        retry.VerticalAlignment = VerticalAlignment.Top;
        retry.Bind(Button.CommandProperty, new Binding("RetryRefreshCommand"));
        row.Children.Add(retry);

        return row;
    }

    /// <summary>
    /// The form shows only while ShowForm is true. Its heading is bound, so the view model can vary
    /// the wording by host.
    /// </summary>
    private static StackPanel BuildSignInForm(INameScope scope)
    {
        var form = Named(new StackPanel { Spacing = 10 }, "SignInForm", scope);
        form.Bind(Visual.IsVisibleProperty, new Binding("ShowForm"));

        var heading = new TextBlock();
        heading.Bind(TextBlock.TextProperty, new Binding("FormHeading"));
        heading.Classes.Add("onboarding-section");
        form.Children.Add(heading);

        form.Children.Add(BuildCliRow(scope));
        form.Children.Add(BuildTokenFields(scope));

        // The permissions text takes the star column and may wrap. Connect keeps its own width at
        // the right end of the row.
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
        };

        var permissions = Named(new TextBlock(), "PermissionsText", scope);
        permissions.Classes.Add("onboarding-host-note");
        permissions.VerticalAlignment = VerticalAlignment.Center;
        permissions.Bind(TextBlock.TextProperty, new Binding("PermissionsText"));
        actions.Children.Add(permissions);

        var connect = Named(new Button(), "ConnectButton", scope);
        Grid.SetColumn(connect, 1);
        connect.Classes.Add("outline");
        connect.Classes.Add("row-button");
        connect.Content = "Connect";
        connect.VerticalAlignment = VerticalAlignment.Center;
        connect.Bind(Button.CommandProperty, new Binding("ConnectCommand"));
        actions.Children.Add(connect);

        form.Children.Add(actions);

        return form;
    }

    /// <summary>
    /// The CLI row is hidden unless ShowCliButton is true. Its hint text fills the star column next
    /// to the button.
    /// </summary>
    private static Grid BuildCliRow(INameScope scope)
    {
        var row = Named(new Grid(), "CliRow", scope);
        row.ColumnDefinitions = new ColumnDefinitions("Auto,*");
        row.ColumnSpacing = 12;
        row.Bind(Visual.IsVisibleProperty, new Binding("ShowCliButton"));

        var cliSignIn = Named(new Button(), "CliSignInButton", scope);
        cliSignIn.Classes.Add("outline");
        cliSignIn.Classes.Add("row-button");
        cliSignIn.VerticalAlignment = VerticalAlignment.Center;
        cliSignIn.Bind(Button.CommandProperty, new Binding("ImportFromCliCommand"));

        // The button content is a horizontal panel holding a terminal icon and a bound label. The
        // label's wording therefore comes from CliButtonText, while the icon stays fixed.
        var buttonContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        buttonContent.Children.Add(new LucideIcon
        {
            Kind = LucideIconKind.Terminal,
            Size = 13,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var buttonText = new TextBlock();
        buttonText.Bind(TextBlock.TextProperty, new Binding("CliButtonText"));
        buttonText.VerticalAlignment = VerticalAlignment.Center;
        buttonContent.Children.Add(buttonText);

        cliSignIn.Content = buttonContent;
        row.Children.Add(cliSignIn);

        var note = new TextBlock();
        Grid.SetColumn(note, 1);
        note.Classes.Add("onboarding-host-note");
        note.VerticalAlignment = VerticalAlignment.Center;
        note.Bind(TextBlock.TextProperty, new Binding("CliHint"));
        row.Children.Add(note);

        return row;
    }

    /// <summary>
    /// The grid is two rows by two columns: token label and token row on top, server label and
    /// server box below. The labels share the Auto column, so both inputs start at the width of the
    /// wider label.
    /// </summary>
    private static Grid BuildTokenFields(INameScope scope)
    {
        var fields = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 12,
            RowSpacing = 8,
        };

        var tokenLabel = new TextBlock { Text = "Token" };
        tokenLabel.Classes.Add("onboarding-host-field-label");
        fields.Children.Add(tokenLabel);

        var tokenRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
        };
        Grid.SetColumn(tokenRow, 1);

        var tokenBox = Named(new TextBox(), "TokenBox", scope);
        tokenBox.Classes.Add("field");
        // The password character hides the typed token on screen. The full text still flows
        // through the Token binding.
        tokenBox.PasswordChar = '•';
        tokenBox.Bind(TextBox.TextProperty, new Binding("Token"));
        tokenBox.Bind(TextBox.WatermarkProperty, new Binding("TokenWatermark"));
        // The negated IsConnecting binding locks both inputs while a connect attempt runs, so the
        // token and server cannot change during it. ServerBox uses the same binding.
        tokenBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsConnecting"));
        AutomationProperties.SetName(tokenBox, "Personal access token");
        tokenRow.Children.Add(tokenBox);

        var createToken = Named(new Button(), "CreateTokenLink", scope);
        Grid.SetColumn(createToken, 1);
        createToken.Classes.Add("link");
        createToken.Classes.Add("strong");
        createToken.VerticalAlignment = VerticalAlignment.Center;
        // Both the link's text and its command are bound, so one button can point to a different
        // token page for each selected host.
        createToken.Bind(ContentControl.ContentProperty, new Binding("TokenPageText"));
        createToken.Bind(Button.CommandProperty, new Binding("OpenTokenPageCommand"));
        tokenRow.Children.Add(createToken);

        fields.Children.Add(tokenRow);

        var serverLabel = new TextBlock();
        Grid.SetRow(serverLabel, 1);
        serverLabel.Bind(TextBlock.TextProperty, new Binding("ServerLabel"));
        serverLabel.Classes.Add("onboarding-host-field-label");
        fields.Children.Add(serverLabel);

        var serverBox = Named(new TextBox(), "ServerBox", scope);
        Grid.SetRow(serverBox, 1);
        Grid.SetColumn(serverBox, 1);
        serverBox.Classes.Add("field");
        serverBox.Bind(TextBox.TextProperty, new Binding("ServerUrl"));
        serverBox.Bind(TextBox.WatermarkProperty, new Binding("ServerWatermark"));
        serverBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsConnecting"));
        // The accessible name binds to the same ServerLabel as the visible label. A screen reader
        // therefore reads whatever label the current host shows.
        serverBox.Bind(AutomationProperties.NameProperty, new Binding("ServerLabel"));
        fields.Children.Add(serverBox);

        return fields;
    }

    /// <summary>
    /// The note binds no visibility, so it stays under every other section whatever state the page
    /// is in.
    /// </summary>
    private static Grid BuildGitCredentialsNote(INameScope scope)
    {
        var note = Named(new Grid(), "GitCredentialsNote", scope);
        note.ColumnDefinitions = new ColumnDefinitions("Auto,*");
        note.ColumnSpacing = 8;

        var icon = new LucideIcon
        {
            Kind = LucideIconKind.ShieldCheck,
            Size = 13,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        // GetResourceObservable keeps the icon's foreground tied to the TextSecondaryBrush
        // resource. If that resource changes later, the icon follows instead of keeping a copy
        // taken at build time.
        icon.Bind(LucideIcon.ForegroundProperty, icon.GetResourceObservable("TextSecondaryBrush"));
        note.Children.Add(icon);

        var text = new TextBlock();
        Grid.SetColumn(text, 1);
        text.Classes.Add("onboarding-host-note");
        text.Text = "Zensavex uses the token to list your repositories. Git still clones and fetches with its own sign-in (SSH key or credential helper), as it does in your terminal.";
        note.Children.Add(text);

        return note;
    }

    /// <summary>
    /// Named sets the element's Name and registers it under that same string in the shared scope.
    /// It returns the element it was given, so builders can create, name and store a control in one
    /// expression. Names must be unique across the page because all of them go into one scope.
    /// </summary>
    private static T Named<T>(T element, string name, INameScope scope) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }
}
