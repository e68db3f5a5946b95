/*
 * Builds the bulk-mode project row in code rather than markup, as a bordered vertical stack whose
 * parts all bind by property name to the row's inherited data context. Each part's visibility
 * comes from its own flag, and a selectable line and a status line reuse one shared line template.
 * The method also registers the actions panel in the name scope it is given, so that panel can
 * later be found by name.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// One project row. The bulk variant shows either a selectable line or a status line with an
/// ok/error icon, then the row's error, access actions, access note and the repository/folder choice.
/// </summary>
public partial class OnboardingProjectView : UserControl
{
    /// <summary>
    /// Expects a name scope that does not already hold "BulkRowActions", because a name can be
    /// registered only once per scope; the returned border still needs a data context from its
    /// parent or caller.
    /// </summary>
    private Control BuildBulkRow(INameScope nameScope)
    {
        // Both the selectable line and the status line render through this template. If the
        // resource is missing or is not a data template, the cast yields null.
        var lineTemplate = this.FindResource("OnboardingBulkRowLine") as IDataTemplate;

        var row = new Border { Classes = { "onboarding-project-row", "bulk" } };
        var body = new StackPanel { Spacing = 4 };
        row.Child = body;

        // Selectable line
        var selectLine = new ContentControl { ContentTemplate = lineTemplate };
        // A binding with no path binds Content to the data context object itself, so the template
        // receives the whole row view model.
        selectLine.Bind(ContentControl.ContentProperty, new Binding());
        var selectCheck = new CheckBox { Classes = { "onboarding-row-check" } };
        selectCheck.Bind(Visual.IsVisibleProperty, new Binding("IsSelectable"));
        // ToggleButton.IsChecked binds two-way by default, so ticking the box writes IsSelected
        // back to the view model.
        selectCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        selectCheck.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
        selectCheck.Bind(AutomationProperties.HelpTextProperty, new Binding("AutomationHelpText"));
        // Putting the line inside the checkbox makes a click on its text toggle the selection as
        // well.
        selectCheck.Content = selectLine;
        body.Children.Add(selectCheck);

        // Status line
        var statusLine = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
        };
        statusLine.Bind(Visual.IsVisibleProperty, new Binding("ShowsStatusLine"));

        // The icons overlap in one fixed 16-pixel panel. HasError and !HasError keep exactly one
        // of them visible, and the fixed width keeps the text column from shifting.
        var statusIcons = new Panel { Width = 16, VerticalAlignment = VerticalAlignment.Center };
        var okIcon = new LucideIcon
        {
            Kind = LucideIconKind.CircleCheck,
            Size = 15,
            Classes = { "onboarding-ok" },
        };
        // Adds the "onboarding-muted" style class while IsMuted is true and removes it when false.
        okIcon.BindClass("onboarding-muted", new Binding("IsMuted"), null);
        // The leading "!" negates the bound boolean, so this icon shows only when HasError is
        // false.
        okIcon.Bind(Visual.IsVisibleProperty, new Binding("!HasError"));
        statusIcons.Children.Add(okIcon);

        var errorIcon = new LucideIcon
        {
            Kind = LucideIconKind.CircleAlert,
            Size = 15,
            Classes = { "onboarding-error" },
        };
        errorIcon.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        statusIcons.Children.Add(errorIcon);
        statusLine.Children.Add(statusIcons);

        var statusText = new ContentControl { ContentTemplate = lineTemplate };
        // Column 1 is the star column, so the text takes all the width left after the icon column
        // and the 12-pixel spacing.
        Grid.SetColumn(statusText, 1);
        statusText.Bind(ContentControl.ContentProperty, new Binding());
        statusLine.Children.Add(statusText);
        body.Children.Add(statusLine);

        // Error text
        var errorText = new TextBlock { Classes = { "onboarding-row-error" } };
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
        errorText.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        body.Children.Add(errorText);

        // Access actions
        var actions = new StackPanel
        {
            Name = "BulkRowActions",
            Classes = { "onboarding-row-note" },
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        // Setting Name does not register an element created in code, so it is added to the scope
        // explicitly to make name lookup work.
        nameScope.Register("BulkRowActions", actions);
        actions.Bind(Visual.IsVisibleProperty, new Binding("ShowsAccessActions"));

        var openSettingsButton = new Button { Classes = { "outline", "onboarding-inline" } };
        // Even when the actions panel is shown, each button hides itself through its own flag, so
        // the panel may show one button, both or none.
        openSettingsButton.Bind(Visual.IsVisibleProperty, new Binding("CanOpenPrivacySettings"));
        openSettingsButton.Bind(Button.CommandProperty, new Binding("OpenPrivacySettingsCommand"));
        var openSettingsContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        openSettingsContent.Children.Add(new TextBlock
        {
            Text = "Open Privacy settings",
            VerticalAlignment = VerticalAlignment.Center,
        });
        openSettingsContent.Children.Add(new LucideIcon
        {
            Kind = LucideIconKind.ExternalLink,
            Size = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });
        openSettingsButton.Content = openSettingsContent;
        actions.Children.Add(openSettingsButton);

        // Unlike the settings button, this one puts the icon before its text.
        var recheckButton = new Button { Classes = { "onboarding-inline-quiet" } };
        recheckButton.Bind(Visual.IsVisibleProperty, new Binding("CanRecheck"));
        recheckButton.Bind(Button.CommandProperty, new Binding("RecheckCommand"));
        var recheckContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        recheckContent.Children.Add(new LucideIcon
        {
            Kind = LucideIconKind.RefreshCw,
            Size = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });
        recheckContent.Children.Add(new TextBlock
        {
            Text = "Check again",
            VerticalAlignment = VerticalAlignment.Center,
        });
        recheckButton.Content = recheckContent;
        actions.Children.Add(recheckButton);
        body.Children.Add(actions);

        // Access note
        var accessNote = new StackPanel
        {
            Classes = { "onboarding-row-note" },
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };
        // Visibility comes from ShowsAccessNote alone and is bound separately from
        // ShowsAccessActions, so the note and the action buttons can appear independently.
        accessNote.Bind(Visual.IsVisibleProperty, new Binding("ShowsAccessNote"));
        accessNote.Children.Add(new LucideIcon
        {
            Kind = LucideIconKind.Lock,
            Size = 12,
            Classes = { "onboarding-muted" },
            VerticalAlignment = VerticalAlignment.Center,
        });
        var accessText = new TextBlock { Classes = { "onboarding-row-access" } };
        accessText.Bind(TextBlock.TextProperty, new Binding("AccessNote"));
        accessNote.Children.Add(accessText);
        body.Children.Add(accessNote);

        // Repository / folder choice
        var rootChoice = new StackPanel
        {
            Classes = { "onboarding-row-note" },
            Orientation = Orientation.Horizontal,
            Spacing = 16,
        };
        rootChoice.Bind(Visual.IsVisibleProperty, new Binding("ShowsRootChoice"));

        // These two radio buttons share a parent and have no group name, so they form one group
        // and checking one unchecks the other.
        var useRepository = new RadioButton
        {
            Classes = { "onboarding-choice" },
            Content = "Use the repository",
        };
        // IsChecked binds two-way by default. A choice therefore writes true to one of
        // UseRepositoryRoot and UseFolder, and the unchecked button writes false to the other.
        useRepository.Bind(ToggleButton.IsCheckedProperty, new Binding("UseRepositoryRoot"));
        rootChoice.Children.Add(useRepository);

        var useFolder = new RadioButton
        {
            Classes = { "onboarding-choice" },
            Content = "Use this folder",
        };
        useFolder.Bind(ToggleButton.IsCheckedProperty, new Binding("UseFolder"));
        rootChoice.Children.Add(useFolder);
        body.Children.Add(rootChoice);

        // The outer border is returned without being attached anywhere, so the caller places it in
        // the view.
        return row;
    }
}
