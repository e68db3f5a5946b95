/*
 * Builds the workflow inspector's chip pieces in code rather than markup: a removable chip, the
 * wrapping panel that lays chips out, an "add" offer button, and a data template for chip list
 * view models. Each control binds by property path against whatever DataContext it receives. Items
 * must therefore expose names such as Label, AutomationId, RemoveCommand, CanRemove and AddCommand
 * for the bindings to resolve.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;
using System.Runtime.CompilerServices;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    private static Control BuildChip()
    {
        var chip = new Border();
        chip.Classes.Add("workflow-inspector-chip");
        // Bound on the outer Border so UI automation can find each chip by its item's own id.
        chip.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var panel = new DockPanel();
        chip.Child = panel;

        var removeButton = new Button();
        panel.Children.Add(removeButton);
        // The button is docked right and added before the text, so the text, as the last child of
        // a DockPanel, fills the space that remains.
        DockPanel.SetDock(removeButton, Dock.Right);
        removeButton.Classes.Add("workflow-inspector-chip-remove");
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        // When CanRemove is false the chip stays visible but its remove button is disabled.
        removeButton.Bind(InputElement.IsEnabledProperty, new Binding("CanRemove"));
        removeButton.Bind(ToolTip.TipProperty, new Binding("RemoveLabel"));
        removeButton.Bind(AutomationProperties.NameProperty, new Binding("RemoveLabel"));
        removeButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("RemoveAutomationId"));
        removeButton.Content = new LucideIcon
        {
            Kind = LucideIconKind.X,
            Size = 9d
        };

        var text = new TextBlock();
        panel.Children.Add(text);
        text.Classes.Add("workflow-inspector-chip-text");
        text.Bind(TextBlock.TextProperty, new Binding("Label"));

        return chip;
    }

    private static Panel BuildChipItemsPanel()
    {
        var panel = new WrapPanel();
        // Set at template priority rather than as a local value, so a local value or an animation
        // can still replace the 5-pixel gaps.
        panel.SetValue(WrapPanel.ItemSpacingProperty, 5d, BindingPriority.Template);
        panel.SetValue(WrapPanel.LineSpacingProperty, 5d, BindingPriority.Template);
        return panel;
    }

    private static Control BuildOfferButton()
    {
        var button = new Button();
        button.Classes.Add("workflow-inspector-offer");
        button.Bind(Button.CommandProperty, new Binding("AddCommand"));
        // With a Label of "Email", the tooltip and accessible name both read "Add Email".
        button.Bind(ToolTip.TipProperty, new Binding("Label") { StringFormat = "Add {0}" });
        button.Bind(AutomationProperties.NameProperty, new Binding("Label") { StringFormat = "Add {0}" });
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4d
        };
        button.Content = content;

        content.Children.Add(new LucideIcon
        {
            Kind = LucideIconKind.Plus,
            Size = 9d,
            VerticalAlignment = VerticalAlignment.Center
        });

        var text = new TextBlock();
        content.Children.Add(text);
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        // Wrapping lets a long label grow the button in height instead of in width.
        text.TextWrapping = TextWrapping.Wrap;

        return button;
    }

    private static IDataTemplate BuildChipListTemplate()
    {
        // Both lambda arguments are ignored, so every time the template is applied it builds a
        // fresh control from BuildChipList.
        return new FuncDataTemplate<WorkflowInspectorChipListViewModel>((_, _) => BuildChipList());
    }
}
