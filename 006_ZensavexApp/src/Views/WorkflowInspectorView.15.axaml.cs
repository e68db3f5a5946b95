/*
 * Builds the inspector's two-column table in code: a bordered stack holding a heading row, a
 * templated list of rows and a trailing new-row entry. Each piece binds by name to the current
 * data context: TableAutomationId, NameHeader, ValueHeader, Rows and NewRow. The heading and
 * new-row grids share one column layout so their columns line up.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using Zensavex.App.Controls;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    private partial class InspectorViewBuilder
    {
        /// <summary>
        /// Returns the root Border as object; serviceProvider is used only to build each row's
        /// control through BuildContent.
        /// </summary>
        public static object BuildInspectorView(IServiceProvider serviceProvider)
        {
            var table = new Border();
            table.Classes.Add("workflow-inspector-table");
            table.Bind(AutomationProperties.AutomationIdProperty, new Binding("TableAutomationId"));

            var stack = new StackPanel();
            table.Child = stack;

            var head = new Border();
            head.Classes.Add("workflow-inspector-table-head");
            stack.Children.Add(head);

            // With a 304-pixel width, the fixed 22 column and two 6-pixel gaps leave 270, split
            // 1:1.7 into 100 for names and 170 for values; the heading leaves the third column
            // empty.
            var headGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,1.7*,22"),
                ColumnSpacing = 6
            };
            head.Child = headGrid;

            var nameHeading = new TextBlock();
            nameHeading.Classes.Add("workflow-inspector-table-heading");
            nameHeading.Bind(TextBlock.TextProperty, new Binding("NameHeader"));
            headGrid.Children.Add(nameHeading);

            var valueHeading = new TextBlock();
            Grid.SetColumn(valueHeading, 1);
            valueHeading.Classes.Add("workflow-inspector-table-heading");
            valueHeading.Bind(TextBlock.TextProperty, new Binding("ValueHeader"));
            headGrid.Children.Add(valueHeading);

            var rows = new ItemsControl();
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
            // The lambda ignores the item and namescope arguments, so row data reaches the built
            // control only through its inherited DataContext.
            rows.ItemTemplate = new FuncDataTemplate<WorkflowInspectorOptionListRowViewModel>(
                (_, _) => (Control)BuildContent(serviceProvider));
            stack.Children.Add(rows);

            var newRowPanel = new Panel();
            // Rebinding DataContext to NewRow makes AutomationId, NameCell and ValueCell below
            // resolve against NewRow, not the table's view model.
            newRowPanel.Bind(StyledElement.DataContextProperty, new Binding("NewRow"));
            stack.Children.Add(newRowPanel);

            var newRow = new Border();
            newRow.Classes.Add("workflow-inspector-table-row");
            // NewRowClass sets this row apart from item rows that share the
            // workflow-inspector-table-row class.
            newRow.Classes.Add(NewRowClass);
            newRow.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            newRowPanel.Children.Add(newRow);

            var rowGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,1.7*,22"),
                ColumnSpacing = 6
            };
            newRow.Child = rowGrid;

            var codeCell = new ContentControl();
            codeCell.Bind(ContentControl.ContentProperty, new Binding("NameCell"));
            // The template is looked up by resource key and rebound if that resource changes; the
            // name cell uses WorkflowInspectorCodeCell, the value cell WorkflowInspectorCell.
            codeCell.Bind(ContentControl.ContentTemplateProperty, codeCell.GetResourceObservable("WorkflowInspectorCodeCell"));
            codeCell.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            rowGrid.Children.Add(codeCell);

            var valueCell = new ContentControl();
            Grid.SetColumn(valueCell, 1);
            valueCell.Bind(ContentControl.ContentProperty, new Binding("ValueCell"));
            valueCell.Bind(ContentControl.ContentTemplateProperty, valueCell.GetResourceObservable("WorkflowInspectorCell"));
            valueCell.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            rowGrid.Children.Add(valueCell);

            return table;
        }
    }
}
