using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Code-behind for Views/WorkflowRunsView.axaml.
/// </summary>
public partial class WorkflowRunsView : UserControl {
    /// <summary>
    /// Builds a menu row: a button bound to the item's label and automation id that
    /// invokes the owning <see cref="WorkflowRunsViewModel"/> command with the item.
    /// </summary>
    private static Control BuildMenuRow() {
        var button = new Button();
        button.Classes.Add("menu-row");
        // Screen readers get the full label even when the visible text is trimmed.
        button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        // The row's DataContext is the item, so the command is looked up on the enclosing
        // ItemsControl's DataContext; outside an ItemsControl no command binds.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCommand") {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                AncestorType = typeof(ItemsControl),
            },
        });
        // An empty binding passes the row's own item as the parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var label = new TextBlock {
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 320d,
        };
        label.Classes.Add("menu-row-label");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        button.Content = label;

        return button;
    }
}
