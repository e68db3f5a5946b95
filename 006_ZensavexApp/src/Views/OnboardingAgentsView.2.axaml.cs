/*
 * Builds, in code, the install area for one agent during onboarding: a segmented list of install
 * options, an install-guide link, the install command with a copy button, Install and Check again
 * buttons, and a status note. Data properties bind to the row's own DataContext, while commands go
 * through ViewModelBinding to the view model of the enclosing OnboardingAgentsView. The Install
 * button is registered by name in the supplied scope. When the view model asks for it once, the
 * attach handler moves keyboard focus to an enabled InstallInTerminalButton.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Threading;
using Zensavex.App.ViewModels;
using Zensavex.App.ViewModels.Onboarding;
using Lucide.Avalonia;
using Serilog;

namespace Zensavex.App.Views;

public partial class OnboardingAgentsView : UserControl
{
    public OnboardingAgentsView()
    {
        InitializeComponent();

        // Focus only works on a control that is in the visual tree, so the one-time focus request
        // is handled on attach rather than here.
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    /// <summary>
    /// The cast throws if DataContext is null or of another type; the null-forgiving operator only
    /// silences the warning.
    /// </summary>
    public OnboardingAgentsViewModel ViewModel => (OnboardingAgentsViewModel)DataContext!;

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // If the button is missing or disabled, the flag stays set, so a later attach can still
        // honour the request.
        if (ViewModel.FocusInstallInTerminalNextInvocation
            && InstallInTerminalButton is { IsEnabled: true } button)
        {
            // Clearing the flag before posting makes the request one-shot even if the view
            // attaches again.
            ViewModel.FocusInstallInTerminalNextInvocation = false;
            // Posting at Input priority defers the focus until the dispatcher has finished the
            // current attach work, instead of focusing mid-attach.
            Dispatcher.UIThread.Post(() =>
            {
                button.Focus();
                Log.Debug("Onboarding agent install: focused Install in Terminal (onboarding request)");
            }, Avalonia.Threading.DispatcherPriority.Input);
        }
    }

    private Control BuildAgentInstallRow(INameScope nameScope)
    {
        var root = new StackPanel { Spacing = 8 };

        var optionsRow = new WrapPanel { ItemSpacing = 8, LineSpacing = 6 };
        root.Children.Add(optionsRow);

        var optionsGroup = new Border();
        optionsGroup.Classes.Add("segment-group");
        // The options group and the command row both bind to ShowInstallOptions, so they appear
        // and hide together.
        optionsGroup.Bind(IsVisibleProperty, new Binding("ShowInstallOptions"));
        optionsRow.Children.Add(optionsGroup);

        var optionsList = new ItemsControl();
        optionsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("InstallOptions"));
        AutomationProperties.SetName(optionsList, "Install with");
        optionsList.ItemsPanel = new FuncTemplate<Panel?>(BuildInstallOptionsPanel);
        optionsList.ItemTemplate = new FuncDataTemplate<AgentInstallOptionViewModel>(BuildInstallOptionItem);
        optionsGroup.Child = optionsList;

        var guideButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        guideButton.Classes.Add("link");
        guideButton.Classes.Add("strong");
        // Commands live on the view's view model, while the URL parameter and tooltip come from
        // the row's own DataContext.
        guideButton.Bind(Button.CommandProperty, ViewModelBinding("OpenInstallGuideCommand"));
        guideButton.Bind(Button.CommandParameterProperty, new Binding("InstallGuideUrl"));
        guideButton.Bind(ToolTip.TipProperty, new Binding("InstallGuideUrl"));
        AutomationProperties.SetName(guideButton, "Install guide");
        optionsRow.Children.Add(guideButton);

        var guideContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var guideText = new TextBlock { Text = "Install guide", VerticalAlignment = VerticalAlignment.Center };
        // A resource observable keeps the accent brush in step if the resource changes, for
        // example on a theme switch.
        guideText.Bind(TextBlock.ForegroundProperty, guideText.GetResourceObservable("AccentBrush"));
        guideContent.Children.Add(guideText);
        var guideIcon = new LucideIcon
        {
            Kind = LucideIconKind.ExternalLink,
            Size = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        guideIcon.Bind(LucideIcon.ForegroundProperty, guideIcon.GetResourceObservable("AccentBrush"));
        guideContent.Children.Add(guideIcon);
        guideButton.Content = guideContent;

        // The command box takes the remaining width, and Install and Check again size to their
        // content in columns 1 and 2.
        var commandRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8,
        };
        commandRow.Bind(IsVisibleProperty, new Binding("ShowInstallOptions"));
        root.Children.Add(commandRow);

        var commandBox = new Border();
        commandBox.Classes.Add("onboarding-command");
        commandRow.Children.Add(commandBox);

        var commandDock = new DockPanel();
        commandBox.Child = commandDock;

        var copyButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        // The copy button docks right and is added before the text, so the text, as the last
        // DockPanel child, fills the space left over.
        DockPanel.SetDock(copyButton, Dock.Right);
        copyButton.Classes.Add("outline");
        copyButton.Classes.Add("row-button");
        copyButton.Classes.Add("tight");
        copyButton.Bind(Button.CommandProperty, ViewModelBinding("CopyInstallCommandCommand"));
        copyButton.Bind(Button.CommandParameterProperty, new Binding("InstallCommandText"));
        AutomationProperties.SetName(copyButton, "Copy install command");
        copyButton.Content = BuildIconLabel(LucideIconKind.ClipboardCopy, "Copy", 5);
        commandDock.Children.Add(copyButton);

        var commandText = new SelectableTextBlock();
        commandText.Bind(TextBlock.TextProperty, new Binding("InstallCommandText"));
        commandText.Classes.Add("onboarding-command-text");
        commandDock.Children.Add(commandText);

        var installButton = new Button
        {
            Name = "InstallInTerminalButton",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Setting Name alone does not make the button findable by name; registering it in the
        // supplied scope does.
        nameScope.Register("InstallInTerminalButton", installButton);
        Grid.SetColumn(installButton, 1);
        installButton.Classes.Add("outline");
        installButton.Classes.Add("row-button");
        installButton.Bind(Button.CommandProperty, ViewModelBinding("InstallInTerminalCommand"));
        // An empty binding passes the whole row DataContext, the agent item, as the command
        // parameter.
        installButton.Bind(Button.CommandParameterProperty, new Binding());
        installButton.Bind(ToolTip.TipProperty, new Binding("InstallInTerminalToolTip"));
        // The accessible name is bound rather than fixed, so it can follow the item's state along
        // with the tooltip.
        installButton.Bind(AutomationProperties.NameProperty, new Binding("InstallInTerminalAutomationName"));
        installButton.Content = BuildIconLabel(LucideIconKind.Terminal, "Install", 6);
        commandRow.Children.Add(installButton);

        var checkButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(checkButton, 2);
        checkButton.Classes.Add("outline");
        checkButton.Classes.Add("row-button");
        checkButton.Bind(Button.CommandProperty, ViewModelBinding("CheckAgainCommand"));
        checkButton.Content = BuildIconLabel(LucideIconKind.RefreshCw, "Check again", 6);
        commandRow.Children.Add(checkButton);

        var note = new TextBlock();
        note.Bind(TextBlock.TextProperty, new Binding("StatusNote"));
        note.Classes.Add("onboarding-agents-note");
        note.Classes.Add("attention");
        // The note shows only when HasStatusNote is true, not merely when StatusNote has text.
        note.Bind(IsVisibleProperty, new Binding("HasStatusNote"));
        root.Children.Add(note);

        return root;
    }

    /// <summary>
    /// Used for Copy with spacing 5 and for Install and Check again with spacing 6; each label is a
    /// 12-pixel icon followed by its text.
    /// </summary>
    private static StackPanel BuildIconLabel(LucideIconKind kind, string text, double spacing)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        content.Children.Add(new LucideIcon
        {
            Kind = kind,
            Size = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return content;
    }

    /// <summary>
    /// For example, "CheckAgainCommand" becomes the path "DataContext.CheckAgainCommand", resolved
    /// on the nearest ancestor OnboardingAgentsView rather than on the item.
    /// </summary>
    private static Binding ViewModelBinding(string path) => new($"{nameof(DataContext)}.{path}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(OnboardingAgentsView),
        },
    };
}
