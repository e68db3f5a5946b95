/*
 * Builds, in code, the visual tree for one row of the workflow inspector table: a bordered stack
 * with a three-column grid on top and a list of problems below. Every binding uses a relative
 * path, so each row takes its data from whatever object becomes its data context. The key sits in
 * the first column, the value in the second and a remove button in the fixed third. Cell and
 * problem templates come from resource lookups rather than being built here.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    private partial class InspectorViewBuilder
    {
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var border = new Border();
            border.Classes.Add("workflow-inspector-table-row");
            border.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var stackPanel = new StackPanel();
            border.Child = stackPanel;
            stackPanel.Spacing = 3;

            var grid = new Grid();
            stackPanel.Children.Add(grid);
            // After the 22-pixel column and the two 6-pixel gaps, the key and value columns split
            // the remaining width 1 to 1.7. For example, a 400-pixel row leaves 366 pixels, giving
            // about 136 for the key and 230 for the value.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(1.7, GridUnitType.Star),
                new ColumnDefinition(22, GridUnitType.Pixel)
            };
            grid.ColumnSpacing = 6;

            var keyCell = new ContentControl();
            grid.Children.Add(keyCell);
            keyCell.VerticalAlignment = VerticalAlignment.Top;
            keyCell.Bind(ContentControl.ContentProperty, new Binding("Key"));
            // The resource observable resolves the template once the cell joins the logical tree,
            // and it follows later changes to that resource.
            keyCell.Bind(ContentControl.ContentTemplateProperty, keyCell.GetResourceObservable("WorkflowInspectorCodeCell"));
            keyCell.HorizontalContentAlignment = HorizontalAlignment.Stretch;

            var chipCell = new ContentControl();
            grid.Children.Add(chipCell);
            Grid.SetColumn(chipCell, 1);
            chipCell.Bind(ContentControl.ContentProperty, new Binding("ValueChips"));
            chipCell.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasValueChips"));
            chipCell.Bind(ContentControl.ContentTemplateProperty, chipCell.GetResourceObservable("WorkflowInspectorCellChipList"));
            chipCell.HorizontalContentAlignment = HorizontalAlignment.Stretch;

            var textCell = new TextBlock();
            grid.Children.Add(textCell);
            // The text cell shares column 1 with the chip cell. The opposite visibility bindings
            // on HasValueChips and "!HasValueChips" keep only one of them shown.
            Grid.SetColumn(textCell, 1);
            textCell.Classes.Add("workflow-inspector-cell-text");
            textCell.Classes.Add("dim");
            textCell.Bind(TextBlock.TextProperty, new Binding("ValueText"));
            textCell.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("!HasValueChips"));
            ToolTip.SetTip(textCell, "Edit it in the YAML tab");

            var removeButton = new Button();
            grid.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 2);
            removeButton.Classes.Add("workflow-inspector-row-remove");
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            // While IsEditable is false, the button is disabled, so clicking it does not invoke
            // the bound RemoveCommand.
            removeButton.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding("IsEditable"));
            removeButton.Bind(ToolTip.TipProperty, new Binding("RemoveLabel"));
            removeButton.Bind(AutomationProperties.NameProperty, new Binding("RemoveLabel"));
            removeButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("RemoveAutomationId"));

            var removeIcon = new LucideIcon();
            removeButton.Content = removeIcon;
            removeIcon.Kind = LucideIconKind.X;
            removeIcon.Size = 11;

            var problems = new ItemsControl();
            // The problems list is added to the stack panel, not the grid, so it renders under the
            // whole row.
            stackPanel.Children.Add(problems);
            problems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Problems"));
            problems.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasProblems"));
            problems.Bind(ItemsControl.ItemTemplateProperty, problems.GetResourceObservable("WorkflowInspectorRowProblem"));

            return border;
        }
    }
}
