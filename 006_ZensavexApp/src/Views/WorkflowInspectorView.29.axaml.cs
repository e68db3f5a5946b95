/*
 * Builds, in code, a bordered inspector section whose heading and field list bind to Title,
 * HasTitle and Fields on the data context this section inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Zensavex.Domain.Services;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    private Control BuildFieldSection()
    {
        var section = new Border();
        section.Classes.Add("workflow-inspector-section");

        var stack = new StackPanel { Spacing = 11 };
        section.Child = stack;

        var heading = new TextBlock();
        heading.Classes.Add("workflow-inspector-heading");
        heading.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The heading collapses out of the stack when HasTitle is false, so an untitled section
        // starts directly with its fields.
        heading.Bind(Visual.IsVisibleProperty, new Binding("HasTitle"));
        stack.Children.Add(heading);

        var fields = new ItemsControl();
        fields.Bind(ItemsControl.ItemsSourceProperty, new Binding("Fields"));
        // Without this resource, or if it is not an IDataTemplate, rows use Avalonia's default
        // item display.
        if (this.TryFindResource("WorkflowInspectorFieldRow", out var rowTemplate))
        {
            fields.ItemTemplate = rowTemplate as IDataTemplate;
        }
        // The rows stack vertically with 12 pixels between them.
        fields.ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 12 });
        stack.Children.Add(fields);

        return section;
    }
}
