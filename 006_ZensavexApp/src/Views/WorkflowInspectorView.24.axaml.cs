/*
 * Builds, in code, the inspector panel for a selected workflow connection: a header with an icon,
 * a bound title and a delete button docked at the top, and a scrolling body below it. The body
 * holds problems, the From and To endpoints, the connection kind, the condition, extra fields and
 * help text. Every binding resolves by property name against the DataContext the built tree
 * inherits, so the view model must expose members such as Title, DeleteCommand, Problems, From,
 * To, IsFailurePath and Fields. Several parts reuse data templates looked up by resource key
 * through FindTemplate, and each call to BuildTransitionInspector creates a fresh tree with its
 * own name scope.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Zensavex.Application.Commands;
using Zensavex.Application.Profiles;
using Zensavex.Application.Services;
using Zensavex.App.Commands;
using Zensavex.App.Controls;
using Zensavex.App.Localization;
using Zensavex.App.ViewModels;
using Zensavex.App.ViewModels.Profiles;
using Zensavex.App.Workflow;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// Properties inspector for the workflow canvas.
/// </summary>
public partial class WorkflowInspectorView : UserControl
{
    public WorkflowInspectorView()
    {
        // Loads the paired markup into this control; the resource lookups in FindTemplate then
        // search from this control upward.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Yields null when the key is absent or the resource is not a data template, and the receiving
    /// control then falls back to its default content presentation.
    /// </summary>
    private IDataTemplate? FindTemplate(string key) => this.FindResource(key) as IDataTemplate;

    private Control BuildTransitionInspector()
    {
        var root = new DockPanel();
        // The root gets its own scope so the scroll viewer registered near the end can be located
        // by name within this tree.
        var nameScope = new NameScope();
        NameScope.SetNameScope(root, nameScope);
        // The automation id comes from the data context rather than a fixed string, so each
        // inspected connection can expose its own id.
        root.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var headerIcon = new LucideIcon
        {
            Kind = LucideIconKind.Workflow,
            Size = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource observable rather than a one-time lookup keeps the brush current if the
        // resource value changes later.
        headerIcon.Bind(LucideIcon.ForegroundProperty, headerIcon.GetResourceObservable("TextDimBrush"));

        var title = new TextBlock();
        // Column 1 is the star column, so the title takes whatever width remains between the icon
        // in column 0 and the delete button in column 2.
        Grid.SetColumn(title, 1);
        title.Classes.Add("workflow-inspector-strong");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var deleteButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = new LucideIcon { Kind = LucideIconKind.Trash2, Size = 13 },
        };
        Grid.SetColumn(deleteButton, 2);
        deleteButton.Classes.Add("workflow-inspector-icon");
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        ToolTip.SetTip(deleteButton, "Delete connection");
        AutomationProperties.SetName(deleteButton, "Delete connection");
        AutomationProperties.SetAutomationId(deleteButton, "WorkflowInspectorDeleteTransition");

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
        };
        headerGrid.Children.Add(headerIcon);
        headerGrid.Children.Add(title);
        headerGrid.Children.Add(deleteButton);

        var header = new Border
        {
            Padding = new Thickness(14, 12),
            Child = headerGrid,
        };
        DockPanel.SetDock(header, Dock.Top);
        header.Classes.Add("workflow-inspector-header");
        root.Children.Add(header);

        var body = new StackPanel
        {
            Margin = new Thickness(14),
            Spacing = 12,
        };

        // The items panel is produced by BuildProblemsItemsPanel through a FuncTemplate, so each
        // use of the template gets a new panel instance.
        var problems = new ItemsControl
        {
            ItemTemplate = FindTemplate("WorkflowInspectorProblemNote"),
            ItemsPanel = new FuncTemplate<Panel?>(BuildProblemsItemsPanel),
        };
        problems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Problems"));
        // Visibility is bound separately from the items, so the section can be hidden by the view
        // model independently of what Problems holds.
        problems.Bind(Visual.IsVisibleProperty, new Binding("HasProblems"));
        AutomationProperties.SetAutomationId(problems, "WorkflowInspectorProblems");
        body.Children.Add(problems);

        // Labels sit in the auto-width column and values in the star column; rows 0 and 1 hold
        // From and To, and row 2 places endpoint problems under the values.
        var endpoints = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 14,
            RowSpacing = 4,
        };

        // No row or column is set, so this label lands in row 0, column 0.
        var fromKey = new TextBlock { Text = "From" };
        fromKey.Classes.Add("workflow-inspector-key");
        endpoints.Children.Add(fromKey);

        var fromLink = new ContentControl { ContentTemplate = FindTemplate("WorkflowInspectorNodeLink") };
        Grid.SetColumn(fromLink, 1);
        fromLink.Bind(ContentControl.ContentProperty, new Binding("From"));
        endpoints.Children.Add(fromLink);

        var toKey = new TextBlock { Text = "To" };
        Grid.SetRow(toKey, 1);
        toKey.Classes.Add("workflow-inspector-key");
        endpoints.Children.Add(toKey);

        var toLink = new ContentControl { ContentTemplate = FindTemplate("WorkflowInspectorNodeLink") };
        Grid.SetRow(toLink, 1);
        Grid.SetColumn(toLink, 1);
        toLink.Bind(ContentControl.ContentProperty, new Binding("To"));
        endpoints.Children.Add(toLink);

        var endpointProblems = new ItemsControl { ItemTemplate = FindTemplate("WorkflowInspectorProblemLine") };
        Grid.SetRow(endpointProblems, 2);
        Grid.SetColumn(endpointProblems, 1);
        endpointProblems.Bind(ItemsControl.ItemsSourceProperty, new Binding("EndpointProblems"));
        endpointProblems.Bind(Visual.IsVisibleProperty, new Binding("HasEndpointProblems"));
        endpoints.Children.Add(endpointProblems);

        body.Children.Add(endpoints);

        var kindField = new ContentControl
        {
            ContentTemplate = FindTemplate("WorkflowInspectorFieldRow"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        kindField.Bind(ContentControl.ContentProperty, new Binding("KindField"));
        // The leading "!" negates the bound value, so this field and the failure-path panel below
        // bind to opposite values of IsFailurePath and are not shown at the same time.
        kindField.Bind(Visual.IsVisibleProperty, new Binding("!IsFailurePath"));
        body.Children.Add(kindField);

        var failurePath = new StackPanel { Spacing = 6 };
        failurePath.Bind(Visual.IsVisibleProperty, new Binding("IsFailurePath"));

        var kindLabel = new TextBlock { Text = "Kind" };
        kindLabel.Classes.Add("workflow-inspector-label");
        failurePath.Children.Add(kindLabel);

        var kindValue = new TextBlock { Text = "Failure path" };
        kindValue.Classes.Add("workflow-inspector-value");
        AutomationProperties.SetAutomationId(kindValue, "WorkflowInspectorFailurePath");
        failurePath.Children.Add(kindValue);

        var failurePathHelp = new TextBlock();
        failurePathHelp.Classes.Add("workflow-inspector-help");
        failurePathHelp.Bind(TextBlock.TextProperty, new Binding("FailurePathHelp"));
        failurePath.Children.Add(failurePathHelp);

        body.Children.Add(failurePath);

        var conditionField = new ContentControl
        {
            ContentTemplate = FindTemplate("WorkflowInspectorFieldRow"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        conditionField.Bind(ContentControl.ContentProperty, new Binding("ConditionField"));
        body.Children.Add(conditionField);

        var fields = new ItemsControl
        {
            ItemTemplate = FindTemplate("WorkflowInspectorFieldRow"),
            ItemsPanel = new FuncTemplate<Panel?>(BuildFieldsItemsPanel),
        };
        fields.Bind(ItemsControl.ItemsSourceProperty, new Binding("Fields"));
        fields.Bind(Visual.IsVisibleProperty, new Binding("HasFields"));
        body.Children.Add(fields);

        var help = new TextBlock();
        help.Classes.Add("workflow-inspector-help");
        help.Bind(TextBlock.TextProperty, new Binding("Help"));
        body.Children.Add(help);

        // Disabling horizontal scrolling keeps the body measured at the viewer's width instead of
        // letting it grow sideways.
        var scroll = new ScrollViewer
        {
            Name = "WorkflowInspectorScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = body,
        };
        // Setting Name on a control created in code does not add it to a scope, so it is
        // registered explicitly here to make lookups by name from the root succeed.
        nameScope.Register("WorkflowInspectorScroll", scroll);
        AutomationProperties.SetAutomationId(scroll, "WorkflowInspectorScroll");
        // Added last with no dock set, so the DockPanel fills the space below the header with the
        // scroll viewer.
        root.Children.Add(scroll);

        return root;
    }
}
