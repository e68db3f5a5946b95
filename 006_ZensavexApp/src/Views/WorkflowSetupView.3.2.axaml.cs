/*
 * Builds in code the controls for setup item rows, template chips and their wrapping and stacked
 * containers, each a new control whose values come from bindings on its data context. Every
 * builder takes a service provider it does not use and returns the control as object. Chip clicks
 * go to ApplyTemplateCommand on the nearest enclosing WorkflowSetupView's data context, with the
 * item's Id as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Zensavex.App.Views;

/// <summary>
/// Per-workflow setup card.
/// </summary>
public partial class WorkflowSetupView : UserControl
{
    private partial class ContentBuilder
    {
        public static object BuildSetupPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 6) };

            var header = new DockPanel();
            panel.Children.Add(header);

            // The tag is added to the DockPanel before the title, so the title, as the last child,
            // fills the width the right-docked tag leaves.
            var tag = new Border();
            header.Children.Add(tag);
            DockPanel.SetDock(tag, Dock.Right);
            tag.Classes.Add("setup-tag");
            var tagText = new TextBlock();
            tag.Child = tagText;
            tagText.Bind(TextBlock.TextProperty, new Binding("Tag"));

            var title = new TextBlock();
            header.Children.Add(title);
            title.Classes.Add("setup-body");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontSize = 12;
            title.FontWeight = FontWeight.SemiBold;

            var details = new SelectableTextBlock();
            panel.Children.Add(details);
            details.Classes.Add("setup-muted");
            details.Bind(TextBlock.TextProperty, new Binding("Details"));
            // The font family follows the MonoFontFamily resource found from this element's
            // position in the tree, and updates if that resource changes.
            details.Bind(TextBlock.FontFamilyProperty, details.GetResourceObservable("MonoFontFamily"));
            details.FontSize = 11;

            return panel;
        }

        public static object BuildWrapPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Template priority sets the spacing while still letting a local value on the panel
            // override it.
            panel.SetValue(WrapPanel.ItemSpacingProperty, 6d, BindingPriority.Template);
            panel.SetValue(WrapPanel.LineSpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }

        public static object BuildChipButton2(IServiceProvider serviceProvider)
        {
            var chip = new Button();
            chip.Classes.Add("setup-chip");
            chip.Bind(ContentControl.ContentProperty, new Binding("Label"));
            chip.Bind(ToolTip.TipProperty, new Binding("Description"));
            // An item whose Id is 7 gets the automation id SetupTemplate-7.
            chip.Bind(AutomationProperties.AutomationIdProperty, new Binding("Id") { StringFormat = "SetupTemplate-{0}" });
            // The chip's own data context is the item, so the command is taken from the enclosing
            // view's DataContext instead.
            chip.Bind(Button.CommandProperty, new Binding("DataContext.ApplyTemplateCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(WorkflowSetupView)
                }
            });
            chip.Bind(Button.CommandParameterProperty, new Binding("Id"));
            return chip;
        }

        public static object BuildSpacedStack(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        }
    }
}
