/*
 * Builds the workflow inspector's Avalonia controls in code rather than markup. The panel stacks a
 * wrapping chip list above a content cell, and chips, suggestion options and problems each get a
 * data template that creates fresh controls for every item. Each control reads its data through
 * bindings to property names on its DataContext. The owning view is found through the
 * IRootObjectProvider service. The cell template lookup and the suggestion click handler are
 * applied only when that root object is a WorkflowInspectorView.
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
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    /// <summary>
    /// Builds the inspector's chip row, detail cell, suggestion rows and problem rows.
    /// </summary>
    private partial class InspectorViewBuilder
    {
        private static WorkflowInspectorView? ResolveInspectorView(IServiceProvider serviceProvider)
        {
            // Yields null when the service is absent or the root is another type, and callers then
            // skip the step that needs the view.
            return (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject
                as WorkflowInspectorView;
        }

        public static object BuildInspectorPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel { Spacing = 4d };
            panel.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var chips = new ItemsControl();
            panel.Children.Add(chips);
            chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
            chips.Bind(Visual.IsVisibleProperty, new Binding("HasChips"));
            chips.Margin = new Thickness(4d, 2d, 0d, 0d);
            // The template is invoked per items control, so each chip list gets its own WrapPanel.
            chips.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildWrapPanel2(serviceProvider));
            // Only WorkflowInspectorChipViewModel items match this template, and each one gets a
            // newly built chip.
            chips.ItemTemplate = new FuncDataTemplate(
                typeof(WorkflowInspectorChipViewModel),
                (_, _) => (Control)BuildChipBorder(serviceProvider));

            var cell = new ContentControl();
            panel.Children.Add(cell);
            cell.Bind(ContentControl.ContentProperty, new Binding("Cell"));
            // If the view or the resource is missing, ContentTemplate stays unset. A resource that
            // is not an IDataTemplate also leaves it null through the as cast.
            if (ResolveInspectorView(serviceProvider) is { } view &&
                view.TryFindResource("WorkflowInspectorCell", out var cellTemplate))
            {
                cell.ContentTemplate = cellTemplate as IDataTemplate;
            }
            cell.HorizontalContentAlignment = HorizontalAlignment.Stretch;

            return panel;
        }

        public static object BuildWrapPanel2(IServiceProvider serviceProvider)
        {
            var wrapPanel = new WrapPanel();
            // Template priority lets local values and style triggers override these spacings,
            // while plain style setters do not.
            wrapPanel.SetValue(WrapPanel.ItemSpacingProperty, 5d, BindingPriority.Template);
            wrapPanel.SetValue(WrapPanel.LineSpacingProperty, 5d, BindingPriority.Template);
            return wrapPanel;
        }

        public static object BuildChipBorder(IServiceProvider serviceProvider)
        {
            var chip = new Border();
            chip.Classes.Add("workflow-inspector-chip");
            chip.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var dock = new DockPanel();
            chip.Child = dock;

            // The remove button is added before the label so the label, as the DockPanel's last
            // child, fills the remaining width.
            var remove = new Button();
            dock.Children.Add(remove);
            DockPanel.SetDock(remove, Dock.Right);
            remove.Classes.Add("workflow-inspector-chip-remove");
            remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            // The button is disabled whenever CanRemove is false, in addition to any effect of the
            // bound command.
            remove.Bind(InputElement.IsEnabledProperty, new Binding("CanRemove"));
            // One RemoveLabel value serves as both the tooltip and the accessible name.
            remove.Bind(ToolTip.TipProperty, new Binding("RemoveLabel"));
            remove.Bind(AutomationProperties.NameProperty, new Binding("RemoveLabel"));
            remove.Bind(AutomationProperties.AutomationIdProperty, new Binding("RemoveAutomationId"));
            remove.Content = new LucideIcon
            {
                Kind = LucideIconKind.X,
                Size = 9d
            };

            var label = new TextBlock();
            dock.Children.Add(label);
            label.Classes.Add("workflow-inspector-chip-text");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));

            return chip;
        }

        public static object BuildOptionTemplate(IServiceProvider serviceProvider)
        {
            // The delegate runs lazily, so BuildOptionButton creates a separate button for each
            // WorkflowInspectorOptionViewModel shown.
            return new FuncDataTemplate(
                typeof(WorkflowInspectorOptionViewModel),
                (_, _) => (Control)BuildOptionButton(serviceProvider));
        }

        public static object BuildOptionButton(IServiceProvider serviceProvider)
        {
            var option = new Button();
            option.Classes.Add("menu-row");
            option.Bind(Button.CommandProperty, new Binding("Command"));
            if (ResolveInspectorView(serviceProvider) is { } view)
            {
                // Listening for Direct and Bubble routes lets a click reach OnSuggestionClick
                // alongside the bound Command. Without a resolved view, a click only runs the
                // Command.
                option.AddHandler(
                    Button.ClickEvent,
                    view.OnSuggestionClick,
                    RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }
            option.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            option.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var label = new TextBlock();
            option.Content = label;
            label.Classes.Add("menu-row-label");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            // These local values take precedence over the menu-row-label class styles, and
            // wrapping lets long labels span several lines.
            label.FontSize = 12d;
            label.TextWrapping = TextWrapping.Wrap;

            return option;
        }

        public static object BuildProblemTemplate(IServiceProvider serviceProvider)
        {
            // Same lazy per-item pattern as the option template, matching
            // WorkflowInspectorProblemViewModel items.
            return new FuncDataTemplate(
                typeof(WorkflowInspectorProblemViewModel),
                (_, _) => (Control)BuildProblemRow(serviceProvider));
        }
    }
}
