/*
 * Builds the read-only workflow inspector: the constructor loads the AXAML layout, and a nested
 * builder constructs controls in code. Every control gets its values through bindings against its
 * DataContext rather than direct assignment. The inspector panel shows either a help message or a
 * three-column branch table, switched by the same HasBranchRows flag. Each entry in BranchRows
 * gets a row control from BuildBranchRow.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>Static read-only workflow/branch inspector overlay.</summary>
public partial class WorkflowInspectorView : UserControl
{
    /// <summary>Creates the view and parses the static AXAML layout.</summary>
    public WorkflowInspectorView()
    {
        // Loads the content declared in AXAML. The builder methods below create their controls
        // separately and fill them only through bindings.
        InitializeComponent();
    }

    /// <summary>Builds the inspector's templated parts in code.</summary>
    private partial class InspectorViewBuilder
    {
        /// <summary>Builds a wrapping text block bound to the item's text.</summary>
        public static object BuildWrappedTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // The "Text" path resolves against the DataContext of the item the template is applied
            // to. The serviceProvider argument is not read.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
            textBlock.TextWrapping = TextWrapping.Wrap;
            return textBlock;
        }

        /// <summary>Builds a second wrapping text block bound to the item's text.</summary>
        public static object BuildWrappedTextBlockCopy(IServiceProvider serviceProvider)
        {
            // Builds exactly the same control as BuildWrappedTextBlock, so either method gives an
            // identical text block.
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
            textBlock.TextWrapping = TextWrapping.Wrap;
            return textBlock;
        }

        /// <summary>Builds the panel with the help text and the branch table.</summary>
        public static object BuildInspectorPanel2(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Takes the automation id from the data context, so UI automation can find this panel
            // by a data-supplied value.
            panel.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var help = new TextBlock();
            panel.Children.Add(help);
            help.Classes.Add("workflow-inspector-help");
            help.Bind(TextBlock.TextProperty, new Binding("HelpText"));
            // The "!" negates the bound value. Paired with the table binding below, exactly one of
            // the two is visible: false shows only the help text, true shows only the table.
            help.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("!HasBranchRows"));

            var table = new Border();
            panel.Children.Add(table);
            table.Classes.Add("workflow-inspector-table");
            table.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasBranchRows"));

            var tableContent = new StackPanel();
            table.Child = tableContent;

            var head = new Border();
            tableContent.Children.Add(head);
            head.Classes.Add("workflow-inspector-table-head");

            var headGrid = new Grid();
            head.Child = headGrid;
            // Three equal star-sized columns, one per heading, with 6 pixels between them.
            headGrid.ColumnDefinitions = new ColumnDefinitions("*,*,*");
            headGrid.ColumnSpacing = 6d;
            headGrid.Children.Add(CreateHeading("BranchColumnHeading", 0));
            headGrid.Children.Add(CreateHeading("StatusColumnHeading", 1));
            headGrid.Children.Add(CreateHeading("DetailColumnHeading", 2));

            var rows = new ItemsControl();
            tableContent.Children.Add(rows);
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("BranchRows"));
            // Each item in BranchRows gets a fresh control from BuildBranchRow. The lambda
            // captures the same serviceProvider for every row.
            rows.ItemTemplate = new FuncDataTemplate<WorkflowInspectorBranchRowViewModel>(
                (_, _) => (Control)BuildBranchRow(serviceProvider));

            return panel;
        }

        private static TextBlock CreateHeading(string path, int column)
        {
            var heading = new TextBlock();
            // Column 0 is the Grid default, so only columns 1 and 2 set it. For example,
            // "StatusColumnHeading" with 1 lands in the middle column.
            if (column != 0)
            {
                Grid.SetColumn(heading, column);
            }
            heading.Classes.Add("workflow-inspector-table-heading");
            // The path names a property on the data context that holds the heading text; it is not
            // the literal heading.
            heading.Bind(TextBlock.TextProperty, new Binding(path));
            return heading;
        }
    }
}
