using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Zensavex.App.Views;

/// <summary>
/// Right-hand inspector column for the Workflows feature. This part holds
/// the text-input templates used for the inspector's field rows: a plain
/// single-line input, a multi-line input and a monospace input.
/// </summary>
public partial class WorkflowInspectorView : UserControl
{
    /// <summary>
    /// Single-line text input for an inspector field row.
    /// </summary>
    private static TextBox BuildFieldInput()
    {
        return CreateFieldInput("workflow-inspector-input");
    }

    /// <summary>
    /// Multi-line text input for an inspector field row. Accepts the Enter
    /// key and wraps long lines.
    /// </summary>
    private static TextBox BuildMultilineFieldInput()
    {
        var input = CreateFieldInput("workflow-inspector-input", "multiline");
        // Without this, Enter does not insert a line break, so users could not type multi-line
        // values.
        input.AcceptsReturn = true;
        input.TextWrapping = TextWrapping.Wrap;
        return input;
    }

    /// <summary>
    /// Monospace text input for an inspector field row (paths, expressions).
    /// </summary>
    private static TextBox BuildMonoFieldInput()
    {
        return CreateFieldInput("workflow-inspector-input", "mono");
    }

    /// <summary>
    /// Shared shape of every inspector input: style classes, a two-way
    /// value binding, the placeholder, the editable flag and the
    /// automation name and id, all taken from the row's data context.
    /// </summary>
    private static TextBox CreateFieldInput(params string[] classes)
    {
        var input = new TextBox();
        foreach (var cssClass in classes)
            input.Classes.Add(cssClass);

        // Two-way so that edits typed into the box are written back to the row's Value; the other
        // bindings only read from the row. The path is resolved against the row's data context, so
        // the box shows nothing until one is set.
        input.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        input.Bind(TextBox.PlaceholderTextProperty, new Binding("Placeholder"));
        // A row with IsEditable false disables the whole box, which also blocks focus and
        // selection, not only typing.
        input.Bind(IsEnabledProperty, new Binding("IsEditable"));
        input.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        // Every input built here shares the "workflow-inspector-input" class, so UI tests tell
        // rows apart by this id.
        input.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        return input;
    }
}
