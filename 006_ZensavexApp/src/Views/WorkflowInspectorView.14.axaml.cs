/*
 * Builds in code the template for one row of the inspector table and registers it as a view
 * resource, so each item gets its own freshly built row. Every control in the row is bound by path
 * to the row's data context, so the view itself keeps no row state. Nested cell, suggestion and
 * problem templates are fetched from resources by key when a row is built. The cells sit on one
 * grid line, with the row's problem list stacked beneath them.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// The workflow inspector: a table of inputs or outputs where every row edits the document
/// straight away and the YAML tab always shows the result. Kept out of the generic form
/// because a row-per-property table is not something a settings form can draw.
/// </summary>
public partial class WorkflowInspectorView : UserControl
{
    public WorkflowInspectorView()
    {
        // Set before InitializeComponent so the key already exists while the XAML loads and
        // resolves its resources. The lambda ignores its data and scope arguments and returns a
        // new row for each item.
        Resources["WorkflowInspectorTableRow"] = new FuncDataTemplate<object>((_, _) => BuildTableRow());
        InitializeComponent();
    }

    /// <summary>
    /// Returns null when the key is missing or the resource is not a data template, leaving that
    /// control's template unset.
    /// </summary>
    private IDataTemplate? FindTemplate(string key) => this.FindResource(key) as IDataTemplate;

    /// <summary>
    /// One row of the table: name, type, optional toggle and remove button, with the row's
    /// problems listed underneath.
    /// </summary>
    private Control BuildTableRow()
    {
        var row = new Border();
        row.Classes.Add("workflow-inspector-table-row");
        row.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        // The two star columns split what remains after the fixed 62 and 22 columns and three
        // 6-pixel gaps. For example, at width 400: 400 − 84 − 18 = 298, so the name and type
        // columns get 149 each.
        var cells = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,62,22"),
            ColumnSpacing = 6,
        };

        var nameCell = new ContentControl();
        nameCell.Bind(ContentControl.ContentProperty, new Binding("NameCell"));
        nameCell.ContentTemplate = FindTemplate("WorkflowInspectorCodeCell");
        nameCell.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        cells.Children.Add(nameCell);

        // Column 1 holds both this editor and the read-only type text further down. Their
        // visibility bindings are CanEditType and its negation, so only one of them shows at a
        // time.
        var typeEditor = new Panel();
        Grid.SetColumn(typeEditor, 1);
        typeEditor.Bind(Visual.IsVisibleProperty, new Binding("CanEditType"));

        var typeCell = new ContentControl();
        typeCell.Bind(ContentControl.ContentProperty, new Binding("TypeCell"));
        typeCell.ContentTemplate = FindTemplate("WorkflowInspectorSuggestCell");
        typeCell.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        typeEditor.Children.Add(typeCell);

        // A Panel layers its children, so this button is drawn over the right edge of the type
        // cell instead of taking its own column.
        var suggestButton = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        suggestButton.Classes.Add("workflow-inspector-cell-suggest");
        suggestButton.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
        ToolTip.SetTip(suggestButton, "Types");
        AutomationProperties.SetName(suggestButton, "Types");
        suggestButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("TypeSuggestAutomationId"));

        var suggestions = new ItemsControl();
        suggestions.Bind(ItemsControl.ItemsSourceProperty, new Binding("TypeSuggestions"));
        suggestions.Width = 180;
        suggestions.ItemTemplate = FindTemplate("WorkflowInspectorCellSuggestion");

        // Long suggestion lists scroll vertically once they pass 300 pixels. Horizontal scrolling
        // is off, so the list keeps the 180-pixel width.
        var flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            Content = new ScrollViewer
            {
                MaxHeight = 300,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = suggestions,
            },
        };
        flyout.FlyoutPresenterClasses.Add("menu");
        suggestButton.Flyout = flyout;
        suggestButton.Content = new LucideIcon { Kind = LucideIconKind.ChevronDown, Size = 11 };
        typeEditor.Children.Add(suggestButton);
        cells.Children.Add(typeEditor);

        var typeText = new TextBlock();
        Grid.SetColumn(typeText, 1);
        typeText.Classes.Add("workflow-inspector-cell-text");
        typeText.Classes.Add("dim");
        typeText.Bind(TextBlock.TextProperty, new Binding("TypeText"));
        // The leading ! inverts the bound value. This text appears only when the type cannot be
        // edited in the row.
        typeText.Bind(Visual.IsVisibleProperty, new Binding("!CanEditType"));
        ToolTip.SetTip(typeText, "Edit it in the YAML tab");
        cells.Children.Add(typeText);

        var optional = new ToggleButton();
        Grid.SetColumn(optional, 2);
        optional.Classes.Add("workflow-inspector-cell-check");
        optional.HorizontalAlignment = HorizontalAlignment.Center;
        // TwoWay writes the toggle state back to the row's IsOptional. Like the other editing
        // controls, it is disabled while IsEditable is false.
        optional.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOptional") { Mode = BindingMode.TwoWay });
        optional.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
        ToolTip.SetTip(optional, "Optional: the name ends in ?");
        optional.Bind(AutomationProperties.NameProperty, new Binding("OptionalName"));
        optional.Bind(AutomationProperties.AutomationIdProperty, new Binding("OptionalAutomationId"));
        optional.Content = new LucideIcon { Kind = LucideIconKind.Check, Size = 11 };
        cells.Children.Add(optional);

        var remove = new Button();
        Grid.SetColumn(remove, 3);
        remove.Classes.Add("workflow-inspector-row-remove");
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        remove.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
        remove.Bind(ToolTip.TipProperty, new Binding("RemoveLabel"));
        remove.Bind(AutomationProperties.NameProperty, new Binding("RemoveLabel"));
        remove.Bind(AutomationProperties.AutomationIdProperty, new Binding("RemoveAutomationId"));
        remove.Content = new LucideIcon { Kind = LucideIconKind.X, Size = 11 };
        cells.Children.Add(remove);

        // Listed under the cells rather than in the grid, so they span the full row width. They
        // are hidden whenever HasProblems is false.
        var problems = new ItemsControl();
        problems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Problems"));
        problems.Bind(Visual.IsVisibleProperty, new Binding("HasProblems"));
        problems.ItemTemplate = FindTemplate("WorkflowInspectorRowProblem");

        var stack = new StackPanel { Spacing = 3 };
        stack.Children.Add(cells);
        stack.Children.Add(problems);
        row.Child = stack;

        return row;
    }
}
