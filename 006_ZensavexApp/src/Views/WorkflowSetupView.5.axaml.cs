/*
 * Builds in code a button for one workflow template; its tooltip, accessible name, label and
 * trigger glyph or icon bind to the item's data, and clicking runs the enclosing view's
 * ApplyTemplateCommand with the item's Template.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowSetupView : UserControl
{
    private Control BuildTemplateButton()
    {
        // Looked up once and shared by the glyph and icon foreground bindings; the as-cast gives
        // null if the resource is not an IValueConverter.
        var triggerConverter = this.FindResource("Trigger") as IValueConverter;

        var btn = new Button
        {
            Classes = { "setup-template" },
        };
        btn.Bind(ToolTip.TipProperty, new Binding("Description"));
        btn.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        // The button's data context is the template item, so the command is found on the
        // DataContext of the nearest WorkflowSetupView ancestor.
        btn.Bind(Button.CommandProperty, new Binding("DataContext.ApplyTemplateCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(WorkflowSetupView),
            },
        });
        btn.Bind(Button.CommandParameterProperty, new Binding("Template"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
        };
        btn.Content = content;

        var glyph = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.Bind(TextBlock.TextProperty, new Binding("Trigger.Glyph"));
        // Glyph and icon each appear only when their own flag is true, so a trigger can show
        // either, both or neither.
        glyph.Bind(Visual.IsVisibleProperty, new Binding("Trigger.HasGlyph"));
        glyph.Bind(TextBlock.ForegroundProperty, new Binding("Trigger") { Converter = triggerConverter });
        content.Children.Add(glyph);

        var icon = new LucideIcon
        {
            Size = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Bind(LucideIcon.KindProperty, new Binding("Trigger.IconKind"));
        icon.Bind(Visual.IsVisibleProperty, new Binding("Trigger.HasIcon"));
        icon.Bind(LucideIcon.ForegroundProperty, new Binding("Trigger") { Converter = triggerConverter });
        content.Children.Add(icon);

        var name = new TextBlock
        {
            Classes = { "setup-template-name" },
            VerticalAlignment = VerticalAlignment.Center,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        content.Children.Add(name);

        return btn;
    }
}
