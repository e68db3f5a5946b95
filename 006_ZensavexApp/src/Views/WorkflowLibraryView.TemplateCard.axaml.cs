/*
 * Builds in code the button that shows one workflow template, binding every visual to the card's
 * data context instead of filling it in directly. Clicking invokes a command read from the nearest
 * ancestor ItemsControl's data context, with the template item itself as the parameter. A 28px
 * slot overlays a trigger tile and a dashed placeholder, each shown according to flags on the
 * item, and the name and description follow below it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// Surfaces the curated workflow library as a grid of
/// beginner-friendly cards. Picking one runs the library's select
/// command with the chosen template.
/// </summary>
public partial class WorkflowLibraryView : UserControl
{
    /// <summary>
    /// Builds one template card: a 28px tile (the template's trigger
    /// label or icon, or a dashed placeholder when it has no trigger),
    /// followed by the template's name and description.
    /// </summary>
    internal Button BuildTemplateCard()
    {
        // The converter is looked up once and shared by every trigger binding below; if the
        // resource is missing or is not an IValueConverter, the cast yields null and those
        // bindings apply no conversion.
        var trigger = this.FindResource("Trigger") as IValueConverter;

        var card = new Button();
        card.Classes.Add("workflow-template-card");
        card.Bind(AutomationProperties.AutomationIdProperty, new Binding("CardAutomationId"));
        card.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        // The card's own data context is the template item, so the command is read from the first
        // ItemsControl ancestor's data context instead.
        card.Bind(Button.CommandProperty, new Binding("DataContext.StartTemplateCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty-path binding passes the card's whole data context, the template item, as the
        // command parameter.
        card.Bind(Button.CommandParameterProperty, new Binding());

        var body = new StackPanel { Spacing = 8 };
        card.Content = body;

        var iconSlot = new Panel
        {
            Width = 28,
            Height = 28,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        body.Children.Add(iconSlot);

        var tile = new Border();
        tile.Classes.Add("workflow-tile");
        // The tile and the placeholder share the same 28px panel and overlap; HasTriggerTile and
        // IsBlank decide which of them is visible.
        tile.Bind(Visual.IsVisibleProperty, new Binding("HasTriggerTile"));
        // One converter supplies several brushes: the parameter selects the background ("tile") or
        // the border ("tile-border"), and the label and icon foregrounds pass no parameter.
        tile.Bind(Border.BackgroundProperty, new Binding("Trigger")
        {
            Converter = trigger,
            ConverterParameter = "tile"
        });
        tile.Bind(Border.BorderBrushProperty, new Binding("Trigger")
        {
            Converter = trigger,
            ConverterParameter = "tile-border"
        });
        iconSlot.Children.Add(tile);

        var tileContent = new Panel();
        tile.Child = tileContent;

        var label = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The label and the icon below overlap inside the tile, and Trigger.HasGlyph and
        // Trigger.HasIcon pick which one shows.
        label.Bind(TextBlock.TextProperty, new Binding("Trigger.Glyph"));
        label.Bind(Visual.IsVisibleProperty, new Binding("Trigger.HasGlyph"));
        label.Bind(TextBlock.ForegroundProperty, new Binding("Trigger") { Converter = trigger });
        tileContent.Children.Add(label);

        var icon = new LucideIcon { Size = 14 };
        icon.Bind(LucideIcon.KindProperty, new Binding("Trigger.IconKind"));
        icon.Bind(Visual.IsVisibleProperty, new Binding("Trigger.HasIcon"));
        icon.Bind(LucideIcon.ForegroundProperty, new Binding("Trigger") { Converter = trigger });
        tileContent.Children.Add(icon);

        var placeholder = new Panel();
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("IsBlank"));
        iconSlot.Children.Add(placeholder);

        var outline = new Rectangle { RadiusX = 8, RadiusY = 8 };
        outline.Classes.Add("dashed");
        // Binding to the resource observable keeps the stroke in step if the resource's value
        // changes later, for example on a theme switch.
        outline.Bind(Shape.StrokeProperty, outline.GetResourceObservable("OutlineHoverBorderBrush"));
        placeholder.Children.Add(outline);

        var placeholderIcon = new LucideIcon
        {
            Kind = LucideIconKind.Plus,
            Size = 14
        };
        placeholderIcon.Bind(LucideIcon.ForegroundProperty, placeholderIcon.GetResourceObservable("TextDimBrush"));
        placeholder.Children.Add(placeholderIcon);

        // A long name is cut off with an ellipsis, while the description below wraps onto further
        // lines.
        var name = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextHeadingBrush"));
        body.Children.Add(name);

        var description = new TextBlock
        {
            FontSize = 12,
            LineHeight = 17,
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextDimBrush"));
        body.Children.Add(description);

        // Nothing here sets a data context, so every binding stays unresolved until the card
        // inherits one from where it is placed.
        return card;
    }
}
