/*
 * Builds, in code rather than markup, the controls for two kinds of inspector row: a labelled
 * on/off switch, and a number box paired with a unit drop-down. Each binding names only a property
 * path, so it resolves against whatever DataContext the returned control inherits where it is
 * placed. The unit drop-down renders each option through BuildOptionLabelTemplate, so every option
 * shows its DisplayName.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    public WorkflowInspectorView()
    {
        // Loads the markup-defined content of this control.
        InitializeComponent();
    }

    private static class InspectorViewBuilder
    {
        public static object BuildRoot(IServiceProvider serviceProvider)
        {
            var root = new DockPanel();

            var toggle = new CheckBox();
            // The toggle is added first and docked right so the label, added last, fills the
            // remaining width as the DockPanel's last child.
            root.Children.Add(toggle);
            DockPanel.SetDock(toggle, Dock.Right);
            toggle.Classes.Add("switch");
            toggle.Margin = new Thickness(10, 0, 0, 0);
            // Two-way so a user click writes back to IsChecked on the data context.
            toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            toggle.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            // The visible label text doubles as the switch's accessible name.
            toggle.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            toggle.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var label = new TextBlock();
            root.Children.Add(label);
            label.Classes.Add("workflow-inspector-toggle-label");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));

            return root;
        }

        public static object BuildOptionsPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };

            var input = new TextBox();
            panel.Children.Add(input);
            input.Classes.Add("workflow-inspector-input");
            input.Width = 72;
            input.Bind(TextBox.TextProperty, new Binding("NumberText") { Mode = BindingMode.TwoWay });
            input.Bind(TextBox.PlaceholderTextProperty, new Binding("Placeholder"));
            // The number box is enabled by IsNumberEnabled, independently of the picker, which
            // follows IsEditable.
            input.Bind(InputElement.IsEnabledProperty, new Binding("IsNumberEnabled"));
            input.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            input.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var unitPicker = new ComboBox();
            panel.Children.Add(unitPicker);
            unitPicker.Classes.Add("workflow-inspector-input");
            unitPicker.Width = 116;
            unitPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
            unitPicker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOption") { Mode = BindingMode.TwoWay });
            unitPicker.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            // The formats keep the picker's automation data distinct from the text box's: a Label
            // of "Delay" gives "Delay unit", and an AutomationId of "delay" gives "delay-unit".
            unitPicker.Bind(AutomationProperties.NameProperty, new Binding("Label") { StringFormat = "{0} unit" });
            unitPicker.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId") { StringFormat = "{0}-unit" });
            // Each option item gets a fresh TextBlock whose DataContext is that
            // WorkflowInspectorOptionViewModel.
            unitPicker.ItemTemplate = new FuncDataTemplate<WorkflowInspectorOptionViewModel>(
                (_, _) => (Control)BuildOptionLabelTemplate(serviceProvider));

            return panel;
        }

        public static object BuildOptionLabelTemplate(IServiceProvider serviceProvider)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return text;
        }
    }
}
