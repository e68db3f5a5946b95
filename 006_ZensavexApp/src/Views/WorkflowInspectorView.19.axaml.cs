/*
 * Builds inspector table rows in code instead of markup. BuildTableRow creates a bordered row with
 * a three-column grid, plus a full-width multiline cell and a problem list stacked below the grid.
 * Every binding has no explicit source, so it resolves against the DataContext the row inherits.
 * Visibility flags switch between controls that share a grid column, and FindTemplate supplies
 * each cell's data template from resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    public WorkflowInspectorView()
    {
        // Resources declared in this view's markup are loaded here. FindTemplate can only find
        // them after this call.
        InitializeComponent();
    }

    /// <summary>
    /// Builds one inspector table row: the label, the value cell (code or
    /// suggestion cell with its options flyout), the go-to target, the
    /// multiline cell and the row's problems.
    /// </summary>
    internal Control BuildTableRow()
    {
        var row = new Border();
        row.Classes.Add("workflow-inspector-table-row");
        // The automation id is bound per row, so each row instance can be told apart by
        // automation.
        row.Bind(AutomationProperties.AutomationIdProperty, new Binding("RowAutomationId"));

        var stack = new StackPanel { Spacing = 3 };
        row.Child = stack;

        // The three columns take equal shares of the width. The label and value panel both sit in
        // column 0, the go-to button and faint target text both sit in column 1, and the target
        // cell sits in column 2.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            ColumnSpacing = 6,
        };
        stack.Children.Add(grid);

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Classes.Add("workflow-inspector-cell-text");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // Both the label and the value panel sit in column 0, so ShowLabel and ShowValueCell
        // decide which of them appears there.
        label.Bind(IsVisibleProperty, new Binding("ShowLabel"));
        grid.Children.Add(label);

        var valuePanel = new Panel { VerticalAlignment = VerticalAlignment.Top };
        valuePanel.Bind(IsVisibleProperty, new Binding("ShowValueCell"));
        grid.Children.Add(valuePanel);

        var codeCell = new ContentControl
        {
            ContentTemplate = FindTemplate("WorkflowInspectorCodeCell"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        codeCell.Bind(ContentControl.ContentProperty, new Binding("Cell"));
        // Both cells bind the same Cell value and differ only in template. The "!" negation makes
        // HasSuggestions pick exactly one: false shows the code cell, true shows the suggestion
        // cell.
        codeCell.Bind(IsVisibleProperty, new Binding("!HasSuggestions"));
        valuePanel.Children.Add(codeCell);

        var suggestCell = new ContentControl
        {
            ContentTemplate = FindTemplate("WorkflowInspectorSuggestCell"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        suggestCell.Bind(ContentControl.ContentProperty, new Binding("Cell"));
        suggestCell.Bind(IsVisibleProperty, new Binding("HasSuggestions"));
        valuePanel.Children.Add(suggestCell);

        var suggest = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        suggest.Classes.Add("workflow-inspector-cell-suggest");
        suggest.Bind(IsVisibleProperty, new Binding("HasSuggestions"));
        // The button is visible whenever suggestions exist. When IsEditable is false it shows but
        // cannot open.
        suggest.Bind(IsEnabledProperty, new Binding("IsEditable"));
        ToolTip.SetTip(suggest, "Options");
        AutomationProperties.SetName(suggest, "Options");
        suggest.Bind(AutomationProperties.AutomationIdProperty, new Binding("SuggestAutomationId"));

        var suggestions = new ItemsControl
        {
            Width = 180,
            ItemTemplate = FindTemplate("WorkflowInspectorCellSuggestion"),
        };
        suggestions.Bind(ItemsControl.ItemsSourceProperty, new Binding("Suggestions"));

        // The suggestion list is fixed at 180 wide. It scrolls vertically past 300, and horizontal
        // scrolling is off so items stay within that width.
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
        // Adding the "menu" class to the presenter lets styles written for that class apply to
        // this flyout.
        flyout.FlyoutPresenterClasses.Add("menu");
        suggest.Flyout = flyout;
        suggest.Content = new LucideIcon { Kind = LucideIconKind.ChevronDown, Size = 11 };
        valuePanel.Children.Add(suggest);

        var goTo = new Button { VerticalAlignment = VerticalAlignment.Top };
        // Both the go-to button and targetText sit in column 1 and both show TargetText. HasGoTo
        // true shows the button, and false shows the plain faint text.
        Grid.SetColumn(goTo, 1);
        goTo.Classes.Add("workflow-inspector-goto");
        goTo.Bind(IsVisibleProperty, new Binding("HasGoTo"));
        goTo.Bind(Button.CommandProperty, new Binding("GoToCommand"));
        goTo.Bind(ToolTip.TipProperty, new Binding("GoToLabel"));
        goTo.Bind(AutomationProperties.NameProperty, new Binding("GoToLabel"));
        goTo.Bind(AutomationProperties.AutomationIdProperty, new Binding("GoToAutomationId"));

        var goToContent = new DockPanel();
        var goToIcon = new LucideIcon
        {
            Kind = LucideIconKind.ArrowRight,
            Size = 11,
            Margin = new Thickness(0, 2, 5, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The icon is docked left, and the text, added last, fills the remaining width and wraps.
        DockPanel.SetDock(goToIcon, Dock.Left);
        goToContent.Children.Add(goToIcon);

        var goToText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        goToText.Bind(TextBlock.TextProperty, new Binding("TargetText"));
        goToContent.Children.Add(goToText);

        goTo.Content = goToContent;
        grid.Children.Add(goTo);

        var targetText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(targetText, 1);
        targetText.Classes.Add("workflow-inspector-cell-text");
        targetText.Classes.Add("faint");
        targetText.Bind(TextBlock.TextProperty, new Binding("TargetText"));
        targetText.Bind(IsVisibleProperty, new Binding("!HasGoTo"));
        grid.Children.Add(targetText);

        var targetCell = new ContentControl
        {
            VerticalAlignment = VerticalAlignment.Top,
            ContentTemplate = FindTemplate("WorkflowInspectorCell"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // The target cell uses column 2 and is visible only when a go-to target exists. Without
        // one, column 2 stays empty.
        Grid.SetColumn(targetCell, 2);
        targetCell.Bind(ContentControl.ContentProperty, new Binding("TargetCell"));
        targetCell.Bind(IsVisibleProperty, new Binding("HasGoTo"));
        grid.Children.Add(targetCell);

        var multilineCell = new ContentControl
        {
            ContentTemplate = FindTemplate("WorkflowInspectorMultilineCell"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        multilineCell.Bind(ContentControl.ContentProperty, new Binding("MultilineCell"));
        multilineCell.Bind(IsVisibleProperty, new Binding("HasMultilineCell"));
        // The multiline cell and the problem list are added to the stack, not the grid, so they
        // sit below the three columns and span the whole row.
        stack.Children.Add(multilineCell);

        var problems = new ItemsControl
        {
            ItemTemplate = FindTemplate("WorkflowInspectorRowProblem"),
        };
        problems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Problems"));
        problems.Bind(IsVisibleProperty, new Binding("HasProblems"));
        stack.Children.Add(problems);

        return row;
    }

    /// <summary>
    /// FindResource searches from this control outward. A missing key, or a resource that is not an
    /// IDataTemplate, yields null, which leaves the control's ContentTemplate or ItemTemplate
    /// unset.
    /// </summary>
    private IDataTemplate? FindTemplate(string key) => this.FindResource(key) as IDataTemplate;
}
