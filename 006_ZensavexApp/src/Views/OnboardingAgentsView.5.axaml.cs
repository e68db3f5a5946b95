/*
 * Builds in code the visual tree for one row of the other-agents list in the onboarding view.
 * Almost every element binds by reflection to the row's own DataContext, the agent item, so the
 * same row shape shows whatever item it inherits. Just the two button commands reach up to the
 * enclosing view's DataContext through ViewModelBinding, and both pass the item itself as the
 * command parameter. The row is a Border around a vertical stack: a four-column line, an error
 * line, then a collapsible install-help area, with most parts shown or hidden by boolean item
 * properties.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class OnboardingAgentsView : UserControl
{
    /// <summary>
    /// Bindings made here name no source, so they resolve against the DataContext the returned row
    /// inherits once it is placed in the tree.
    /// </summary>
    private Control BuildOtherAgentRow()
    {
        var row = new Border();
        row.Classes.Add("onboarding-other-row");

        var stack = new StackPanel();
        row.Child = stack;

        // Columns hold the mark (Auto), the info panel taking the leftover width (*), the action
        // button (Auto) and the toggles (Auto); the mark is never given a column, so it stays in
        // column 0.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(16, 9, 16, 9),
        };
        stack.Children.Add(grid);

        var mark = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        // The empty path binds Content to the item itself, so the "AgentMark" template receives
        // the whole item; if the resource is missing or not a data template, the as-cast leaves
        // ContentTemplate null.
        mark.Bind(ContentControl.ContentProperty, new ReflectionBinding());
        mark.ContentTemplate = this.FindResource("AgentMark") as IDataTemplate;
        grid.Children.Add(mark);

        // A WrapPanel lets the title, version, status, detail and sign-in link flow onto more
        // lines when the middle column is narrow.
        var info = new WrapPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            ItemSpacing = 8,
        };
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
        title.Classes.Add("onboarding-row-title");
        info.Children.Add(title);

        var version = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        version.Bind(TextBlock.TextProperty, new ReflectionBinding("Version"));
        version.Classes.Add("onboarding-version");
        version.Bind(IsVisibleProperty, new ReflectionBinding("HasVersion"));
        info.Children.Add(version);

        var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        status.Bind(TextBlock.TextProperty, new ReflectionBinding("StatusText"));
        status.Classes.Add("onboarding-agents-note");
        status.BindClass("attention", new ReflectionBinding("StatusNeedsAttention"), null);
        info.Children.Add(status);

        // The -4 left margin takes back part of the 8-pixel item spacing, leaving a 4-pixel gap
        // before the "· " separator.
        var detail = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-4, 0, 0, 0),
        };
        detail.Bind(IsVisibleProperty, new ReflectionBinding("HasDetail"));
        detail.Classes.Add("onboarding-agents-note");
        detail.BindClass("attention", new ReflectionBinding("DetailNeedsAttention"), null);
        // The separator is a fixed Run and only the second Run is bound, so a change to Detail
        // updates the text without rebuilding the inlines.
        detail.Inlines!.Add(new Run { Text = "· " });
        var detailText = new Run();
        detailText.Bind(Run.TextProperty, new ReflectionBinding("Detail"));
        detail.Inlines.Add(detailText);
        info.Children.Add(detail);

        var signIn = new Button();
        signIn.Classes.Add("link");
        signIn.Classes.Add("strong");
        signIn.Content = "Sign in";
        signIn.VerticalAlignment = VerticalAlignment.Center;
        signIn.Bind(IsVisibleProperty, new ReflectionBinding("CanSignIn"));
        // The command comes from the view's view model, while the parameter below is the row item,
        // so one shared command serves every row and receives the agent that was clicked.
        signIn.Bind(Button.CommandProperty, ViewModelBinding("SignInCommand"));
        signIn.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        signIn.Bind(AutomationProperties.NameProperty, new ReflectionBinding("SignInAutomationName"));
        info.Children.Add(signIn);

        var action = new Button();
        Grid.SetColumn(action, 2);
        action.Classes.Add("outline");
        action.Classes.Add("row-button");
        action.VerticalAlignment = VerticalAlignment.Center;
        action.Bind(ContentControl.ContentProperty, new ReflectionBinding("ActionLabel"));
        action.Bind(IsVisibleProperty, new ReflectionBinding("ShowAction"));
        action.Bind(Button.CommandProperty, ViewModelBinding("RunActionCommand"));
        action.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        action.Bind(AutomationProperties.NameProperty, new ReflectionBinding("ActionAutomationName"));
        grid.Children.Add(action);

        // A plain Panel stacks the switch and the help toggle in the same cell; their own
        // visibility bindings decide which of them appears.
        var toggles = new Panel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(toggles, 3);
        grid.Children.Add(toggles);

        var enabledSwitch = new CheckBox();
        enabledSwitch.Classes.Add("switch");
        // IsChecked binds two-way by default, so flipping the switch writes IsSelected back to the
        // item.
        enabledSwitch.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsSelected"));
        enabledSwitch.Bind(IsEnabledProperty, new ReflectionBinding("CanSelect"));
        enabledSwitch.Bind(IsVisibleProperty, new ReflectionBinding("ShowSwitch"));
        enabledSwitch.Bind(AutomationProperties.NameProperty, new ReflectionBinding("SwitchAutomationName"));
        toggles.Children.Add(enabledSwitch);

        var helpToggle = new ToggleButton();
        helpToggle.Classes.Add("disclosure-header");
        helpToggle.Classes.Add("onboarding-inline-toggle");
        helpToggle.Bind(IsVisibleProperty, new ReflectionBinding("HasInstallHelp"));
        // Toggling writes IsInstallHelpExpanded back to the item, which in turn drives both
        // chevrons and the help content further down.
        helpToggle.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsInstallHelpExpanded"));
        helpToggle.Bind(AutomationProperties.NameProperty, new ReflectionBinding("InstallHelpAutomationName"));
        toggles.Children.Add(helpToggle);

        var toggleContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };
        helpToggle.Content = toggleContent;

        var toggleText = new TextBlock { Text = "How to install" };
        toggleText.Classes.Add("onboarding-toggle-text");
        toggleContent.Children.Add(toggleText);

        var chevrons = new Panel { VerticalAlignment = VerticalAlignment.Center };
        toggleContent.Children.Add(chevrons);

        var collapsedIcon = new LucideIcon { Kind = LucideIconKind.ChevronDown, Size = 13 };
        // The leading "!" negates the boolean, so exactly one of the two chevrons is visible at
        // any time.
        collapsedIcon.Bind(IsVisibleProperty, new ReflectionBinding("!IsInstallHelpExpanded"));
        chevrons.Children.Add(collapsedIcon);

        var expandedIcon = new LucideIcon { Kind = LucideIconKind.ChevronUp, Size = 13 };
        expandedIcon.Bind(IsVisibleProperty, new ReflectionBinding("IsInstallHelpExpanded"));
        chevrons.Children.Add(expandedIcon);

        var error = new TextBlock { Margin = new Thickness(56, 0, 16, 9) };
        error.Bind(TextBlock.TextProperty, new ReflectionBinding("ErrorMessage"));
        error.Classes.Add("onboarding-agents-note");
        error.Classes.Add("attention");
        error.Bind(IsVisibleProperty, new ReflectionBinding("HasError"));
        stack.Children.Add(error);

        // The host hides the whole help area for items without install help; inside it, the help
        // content also needs IsInstallHelpExpanded, so a collapsed row takes no space.
        var helpHost = new Panel();
        helpHost.Bind(IsVisibleProperty, new ReflectionBinding("HasInstallHelp"));
        stack.Children.Add(helpHost);

        var help = new ContentControl { Margin = new Thickness(56, 0, 16, 12) };
        help.Bind(ContentControl.ContentProperty, new ReflectionBinding());
        help.ContentTemplate = this.FindResource("InstallHelp") as IDataTemplate;
        help.Bind(IsVisibleProperty, new ReflectionBinding("IsInstallHelpExpanded"));
        helpHost.Children.Add(help);

        return row;
    }

    /// <summary>
    /// Points the binding at the nearest OnboardingAgentsView ancestor and prefixes the path;
    /// "SignInCommand" becomes "DataContext.SignInCommand". It resolves only after the row is
    /// attached beneath that view.
    /// </summary>
    private static ReflectionBinding ViewModelBinding(string path) =>
        new("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(OnboardingAgentsView),
            },
        };
}
