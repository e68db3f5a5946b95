/*
 * Builds one row of the inspector's table in code, as a bordered stack whose content and state
 * come from bindings against the row's data context. The stack holds an editing grid of picker,
 * code cell and remove button, a dim summary that takes the grid's place when it is hidden, and a
 * problems list. CanEdit enables or disables the picker and the remove button together. The code
 * cell and problem entries are drawn with templates looked up by resource key.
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
/// The inspector's form surface. Table rows pair a source picker with a code cell and a
/// remove action; values the table cannot edit show a summary that points to the YAML tab,
/// and a row's problems are listed beneath it.
/// </summary>
public partial class WorkflowInspectorView : UserControl
{
    public WorkflowInspectorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each call returns a new control tree that is not yet attached to anything, so every row gets
    /// its own controls.
    /// </summary>
    private Control BuildTableRow()
    {
        var row = new Border();
        row.Classes.Add("workflow-inspector-table-row");
        row.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var stack = new StackPanel { Spacing = 3 };
        row.Child = stack;

        // The columns "*,*,22" give the picker and the cell equal shares of what remains after the
        // fixed remove column and two 6-pixel gaps: a 300-pixel row leaves 300-22-12 = 266, so
        // each gets 133.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,22"),
            ColumnSpacing = 6,
        };
        // The grid binds to IsGridEditable and the summary binds to its negation, so only one of
        // the two shows for a given row.
        grid.Bind(Visual.IsVisibleProperty, new Binding("IsGridEditable"));
        stack.Children.Add(grid);

        var picker = new ComboBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            PlaceholderText = "From",
        };
        picker.Classes.Add("workflow-inspector-cell-picker");
        picker.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        // The binding is two-way, so picking an option writes SelectedOption back to the row.
        picker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOption") { Mode = BindingMode.TwoWay });
        picker.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        AutomationProperties.SetName(picker, "From");
        picker.Bind(AutomationProperties.AutomationIdProperty, new Binding("PickerAutomationId"));
        // The factory ignores both the option and the name scope, so the returned control can
        // reach the option only through its data context.
        picker.ItemTemplate = new FuncDataTemplate<WorkflowInspectorOptionViewModel>((_, _) => BuildOptionItem());
        grid.Children.Add(picker);

        var valueCell = new ContentControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // The picker has no column set, so it stays in column 0.
        Grid.SetColumn(valueCell, 1);
        valueCell.Bind(ContentControl.ContentProperty, new Binding("Value"));
        // If the key is missing or the resource is not an IDataTemplate, the cast yields null and
        // the cell gets no template of its own.
        valueCell.ContentTemplate = this.FindResource("WorkflowInspectorCodeCell") as IDataTemplate;
        grid.Children.Add(valueCell);

        var removeButton = new Button();
        Grid.SetColumn(removeButton, 2);
        removeButton.Classes.Add("workflow-inspector-row-remove");
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        removeButton.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        removeButton.Bind(ToolTip.TipProperty, new Binding("RemoveLabel"));
        removeButton.Bind(AutomationProperties.NameProperty, new Binding("RemoveLabel"));
        removeButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("RemoveAutomationId"));
        removeButton.Content = new LucideIcon
        {
            Kind = LucideIconKind.X,
            Size = 11,
        };
        grid.Children.Add(removeButton);

        var summary = new TextBlock();
        summary.Classes.Add("workflow-inspector-cell-text");
        summary.Classes.Add("dim");
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        // The leading ! negates the bound value.
        summary.Bind(Visual.IsVisibleProperty, new Binding("!IsGridEditable"));
        ToolTip.SetTip(summary, "Edit it in the YAML tab");
        stack.Children.Add(summary);

        var problems = new ItemsControl();
        problems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Problems"));
        // This visibility is independent of IsGridEditable, so problems show both under the grid
        // and under the summary.
        problems.Bind(Visual.IsVisibleProperty, new Binding("HasProblems"));
        problems.ItemTemplate = this.FindResource("WorkflowInspectorRowProblem") as IDataTemplate;
        stack.Children.Add(problems);

        return row;
    }
}
