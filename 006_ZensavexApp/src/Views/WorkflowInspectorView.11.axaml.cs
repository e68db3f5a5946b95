/*
 * Builds, in code, a bordered key/value table for the workflow inspector: a heading row, an
 * ItemsControl of existing pair rows, and a trailing new-row editor, stacked vertically. Every
 * dynamic value (automation ids, heading text, items source, new-row data context, cell contents)
 * is attached through CreateBinding, which turns a property descriptor into a compiled binding.
 * The heading row and the new row each get their own grid from CreateColumnsGrid, so their columns
 * line up with each other.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : Avalonia.Controls.UserControl
{
    private partial class InspectorViewBuilder
    {
        /// <summary>
        /// Returns the root Border typed as object. The same service provider feeds every binding
        /// and resource lookup below, so it must be the context the table is being loaded in.
        /// </summary>
        public static object BuildTable(System.IServiceProvider serviceProvider)
        {
            var table = new Border();
            table.Classes.Add("workflow-inspector-table");
            table.Bind(AutomationProperties.AutomationIdProperty,
                CreateBinding(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.acub()));

            var stack = new StackPanel();
            table.Child = stack;

            var head = new Border();
            stack.Children.Add(head);
            head.Classes.Add("workflow-inspector-table-head");

            var headGrid = CreateColumnsGrid();
            head.Child = headGrid;

            var firstHeading = new TextBlock();
            headGrid.Children.Add(firstHeading);
            firstHeading.Classes.Add("workflow-inspector-table-heading");
            firstHeading.Bind(TextBlock.TextProperty,
                CreateBinding(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.acwu()));

            var secondHeading = new TextBlock();
            headGrid.Children.Add(secondHeading);
            Grid.SetColumn(secondHeading, 1);
            secondHeading.Classes.Add("workflow-inspector-table-heading");
            secondHeading.Bind(TextBlock.TextProperty,
                CreateBinding(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.acww()));

            var rows = new ItemsControl();
            stack.Children.Add(rows);
            rows.Bind(ItemsControl.ItemsSourceProperty,
                CreateBinding(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.acwy()));
            // Each WorkflowInspectorPairRowViewModel item gets a fresh control from BuildView. The
            // lambda ignores both of its arguments, so the row sees its item only through the
            // DataContext it inherits from its item container.
            rows.ItemTemplate = new FuncDataTemplate<WorkflowInspectorPairRowViewModel>(
                (_, _) => (Control)BuildView(serviceProvider));

            var newRowHost = new Panel();
            stack.Children.Add(newRowHost);
            // Rebinding this host's DataContext makes the bindings on newRow and its two cells
            // resolve against that object instead of the table's own context.
            newRowHost.Bind(StyledElement.DataContextProperty,
                CreateBinding(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.acxz()));

            var newRow = new Border();
            newRowHost.Children.Add(newRow);
            newRow.Classes.Add("workflow-inspector-table-row");
            // NewRowClass is added alongside the shared row class so styles can tell the editable
            // row apart from the item rows.
            newRow.Classes.Add(NewRowClass);
            newRow.Bind(AutomationProperties.AutomationIdProperty,
                CreateBinding(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.acyb()));

            var rowGrid = CreateColumnsGrid();
            newRow.Child = rowGrid;

            var keyCell = new ContentControl();
            rowGrid.Children.Add(keyCell);
            keyCell.Bind(ContentControl.ContentProperty,
                CreateBinding(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.acyd()));
            // The key cell uses the code-style cell template looked up through serviceProvider,
            // while the value cell below uses the plain cell template.
            keyCell.ContentTemplate = (IDataTemplate?)new StaticResourceExtension("WorkflowInspectorCodeCell")
                .ProvideValue(serviceProvider);
            keyCell.HorizontalContentAlignment = HorizontalAlignment.Stretch;

            var valueCell = new ContentControl();
            rowGrid.Children.Add(valueCell);
            Grid.SetColumn(valueCell, 1);
            valueCell.Bind(ContentControl.ContentProperty,
                CreateBinding(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.acyf()));
            valueCell.ContentTemplate = (IDataTemplate?)new StaticResourceExtension("WorkflowInspectorCell")
                .ProvideValue(serviceProvider);
            valueCell.HorizontalContentAlignment = HorizontalAlignment.Stretch;

            return table;
        }

        private static Grid CreateColumnsGrid()
        {
            // The fixed 22-pixel third column and two 6-pixel gaps come off first, and the rest is
            // split 1 : 1.3. At 400 wide, 400 - 22 - 12 = 366 gives columns of about 159 and 207.
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,1.3*,22"),
                ColumnSpacing = 6.0
            };
        }

        private static BindingBase CreateBinding(System.IServiceProvider serviceProvider, IPropertyInfo property)
        {
            // Builds a single-step path that reads the given property through an
            // INotifyPropertyChanged accessor, so the target updates whenever the source raises
            // PropertyChanged for that property.
            var path = new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            return new CompiledBindingExtension(path).ProvideValue(serviceProvider);
        }
    }
}
