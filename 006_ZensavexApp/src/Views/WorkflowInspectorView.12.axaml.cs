using System;

using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// Renders a workflow's structured inputs as an editable table.
/// Each row has a <i>key</i> cell and a value cell. The value cell is
/// editable, or it is a dimmed summary when the value can only be
/// edited in the YAML tab. Each row has a remove button and lists the
/// row's problems below it.
/// </summary>
public partial class WorkflowInspectorView : UserControl
{
    private partial class InspectorViewBuilder
    {
        /// <summary>
        /// Builds one table row. Every binding is resolved against the row's data context, which
        /// must expose the bound property names.
        /// </summary>
        public static object BuildView(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("workflow-inspector-table-row");
            row.Bind(AutomationProperties.AutomationIdProperty, new Binding("RowAutomationId"));

            var stack = new StackPanel { Spacing = 3 };
            row.Child = stack;

            // The value column gets 1.3 times the key column's width and the remove button a fixed
            // 22 px. For a 264 px row: 264 − 2×6 spacing − 22 = 230, split into 100 for the key
            // and 130 for the value.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,1.3*,22"),
                ColumnSpacing = 6,
            };
            stack.Children.Add(grid);

            // Key cell.
            var keyCell = new ContentControl
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            // The key cell stays in column 0 because no column is set.
            keyCell.Bind(ContentControl.ContentProperty, new Binding("KeyCell"));
            keyCell.ContentTemplate = FindTemplate(serviceProvider, "WorkflowInspectorCodeCell");
            grid.Children.Add(keyCell);

            // Editable value cell.
            var valueCell = new ContentControl
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            Grid.SetColumn(valueCell, 1);
            valueCell.Bind(ContentControl.ContentProperty, new Binding("ValueCell"));
            // The value cell and the summary share column 1. Their visibility bindings are
            // opposites, so only one of them shows.
            valueCell.Bind(Control.IsVisibleProperty, new Binding("IsValueEditable"));
            valueCell.ContentTemplate = FindTemplate(serviceProvider, "WorkflowInspectorCell");
            grid.Children.Add(valueCell);

            // Read-only summary shown when the value cannot be edited here.
            var valueSummary = new TextBlock();
            Grid.SetColumn(valueSummary, 1);
            valueSummary.Classes.Add("workflow-inspector-cell-text");
            valueSummary.Classes.Add("dim");
            valueSummary.Bind(TextBlock.TextProperty, new Binding("ValueSummary"));
            // The "!" negates IsValueEditable, so the summary shows only when the value can't be
            // edited here.
            valueSummary.Bind(Control.IsVisibleProperty, new Binding("!IsValueEditable"));
            ToolTip.SetTip(valueSummary, "Edit it in the YAML tab");
            grid.Children.Add(valueSummary);

            // Remove button.
            var removeButton = new Button();
            Grid.SetColumn(removeButton, 2);
            removeButton.Classes.Add("workflow-inspector-row-remove");
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            removeButton.Bind(Control.IsEnabledProperty, new Binding("CanRemove"));
            removeButton.Bind(ToolTip.TipProperty, new Binding("RemoveLabel"));
            removeButton.Bind(AutomationProperties.NameProperty, new Binding("RemoveLabel"));
            removeButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("RemoveAutomationId"));
            removeButton.Content = new LucideIcon
            {
                Kind = LucideIconKind.X,
                Size = 11,
            };
            grid.Children.Add(removeButton);

            // Problems reported for this row.
            var problems = new ItemsControl();
            problems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Problems"));
            problems.Bind(Control.IsVisibleProperty, new Binding("HasProblems"));
            problems.ItemTemplate = FindTemplate(serviceProvider, "WorkflowInspectorRowProblem");
            stack.Children.Add(problems);

            return row;
        }

        private static IDataTemplate? FindTemplate(IServiceProvider serviceProvider, string key)
        {
            // The template is looked up once, when the row is built. A resource that is not an
            // IDataTemplate gives null.
            return new StaticResourceExtension(key).ProvideValue(serviceProvider) as IDataTemplate;
        }
    }
}
