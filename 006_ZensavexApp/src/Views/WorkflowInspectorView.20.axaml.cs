/*
 * Builds, in code, the control tree for one reference table: a bordered stack holding a
 * three-column heading row above a list of rows. Every value is bound by name to the data context
 * the returned control inherits, so any object exposing these properties can drive the table.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Platform;
using Zensavex.App.ViewModels;
using Zensavex.Application;
using Serilog;

namespace Zensavex.App.Views;

/// <summary>
/// Reusable, read-only inspector for workflow reference packets.
/// </summary>
public partial class WorkflowInspectorView : UserControl
{
    private static Control BuildReferenceTable()
    {
        var table = new Border();
        table.Classes.Add("workflow-inspector-table");
        table.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var stack = new StackPanel();
        table.Child = stack;

        var head = new Border();
        head.Classes.Add("workflow-inspector-table-head");
        stack.Children.Add(head);

        // The three equal star columns split the heading width evenly, whatever the heading text.
        var headGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            ColumnSpacing = 8,
        };
        head.Child = headGrid;

        var primaryHeading = new TextBlock();
        primaryHeading.Classes.Add("workflow-inspector-table-heading");
        primaryHeading.Bind(TextBlock.TextProperty, new Binding("PrimaryHeading"));
        headGrid.Children.Add(primaryHeading);

        var secondaryHeading = new TextBlock();
        Grid.SetColumn(secondaryHeading, 1);
        // The span is read from the data context, so a value of 2 lets this heading cover columns
        // 1 and 2.
        secondaryHeading.Bind(Grid.ColumnSpanProperty, new Binding("SecondaryHeadingColumnSpan"));
        secondaryHeading.Classes.Add("workflow-inspector-table-heading");
        secondaryHeading.Bind(TextBlock.TextProperty, new Binding("SecondaryHeading"));
        headGrid.Children.Add(secondaryHeading);

        var tertiaryHeading = new TextBlock();
        Grid.SetColumn(tertiaryHeading, 2);
        tertiaryHeading.Classes.Add("workflow-inspector-table-heading");
        tertiaryHeading.Bind(TextBlock.TextProperty, new Binding("TertiaryHeading"));
        // Hiding this heading does not remove its star column, which keeps its share of the width.
        tertiaryHeading.Bind(IsVisibleProperty, new Binding("HasTertiaryColumn"));
        headGrid.Children.Add(tertiaryHeading);

        var rows = new ItemsControl();
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // The template ignores its arguments and builds a fresh row for each item. Each row takes
        // its bindings from its item, a WorkflowInspectorReferenceRowViewModel.
        rows.ItemTemplate = new FuncDataTemplate<WorkflowInspectorReferenceRowViewModel>((_, _) => BuildReferenceRow());
        stack.Children.Add(rows);

        return table;
    }
}
