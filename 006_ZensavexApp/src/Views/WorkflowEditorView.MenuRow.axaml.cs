/*
 * Builds one menu-row control in code: a button whose content is a two-column grid, with a
 * tone-coloured dot on the left and a stack of label, description and detail text on the right.
 * Every visual part is bound to properties of the row's data context, so the same control tree
 * serves any item placed in it. Clicking the row runs a command found on the enclosing
 * ItemsControl's data context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Zensavex.App.Converters;

namespace Zensavex.App.Views;

public partial class WorkflowEditorView : UserControl
{
    private static IValueConverter CreateToneConverter() => new NavToneBrushConverter();

    private static IValueConverter CreateTriggerConverter() => new WorkflowTriggerBrushConverter();

    // A menu row: a tone dot beside the label, an optional description and an optional monospace detail line.
    private static Control BuildMenuRow()
    {
        var button = new Button();
        button.Classes.Add("menu-row");
        button[!AutomationProperties.NameProperty] = new Binding("AutomationName");
        button[!AutomationProperties.AutomationIdProperty] = new Binding("AutomationId");
        // The row's DataContext is the item itself, so the binding climbs to the nearest
        // ItemsControl ancestor and reads the command from that control's DataContext.
        button[!Button.CommandProperty] = new Binding("DataContext.ChooseMenuItemCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        };
        // A path-less Binding yields the row's whole DataContext, so the command receives the
        // chosen item as its parameter.
        button[!Button.CommandParameterProperty] = new Binding();

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 9
        };
        button.Content = grid;

        // Top alignment with a 5-pixel top margin keeps the dot beside the first text line instead
        // of centring it against a wrapped block.
        var dot = new Ellipse
        {
            Width = 6, Height = 6, Margin = new Thickness(0, 5, 0, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top
        };
        dot[!Shape.FillProperty] = new Binding("Tone") { Converter = CreateToneConverter() };
        grid.Children.Add(dot);

        var text = new StackPanel { Spacing = 2 };
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var label = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        label.Classes.Add("menu-row-label");
        label[!TextBlock.TextProperty] = new Binding("Label");
        text.Children.Add(label);

        var description = new TextBlock
        {
            FontSize = 11,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        description.Classes.Add("menu-row-description");
        description[!TextBlock.TextProperty] = new Binding("Description");
        description[!Visual.IsVisibleProperty] = new Binding("HasDescription");
        // GetResourceObservable keeps the brush tracking the resource, so it updates when the
        // resource's value changes.
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextMutedBrush"));
        text.Children.Add(description);

        var detail = new TextBlock { FontSize = 11 };
        detail[!TextBlock.TextProperty] = new Binding("Detail");
        // The font is looked up once when the row is built and is not tracked afterward. This line
        // needs Application.Current to be set.
        detail.FontFamily = (Avalonia.Media.FontFamily)Avalonia.Application.Current!.FindResource("MonoFontFamily")!;
        detail[!Visual.IsVisibleProperty] = new Binding("HasDetail");
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextFaintBrush"));
        text.Children.Add(detail);

        return button;
    }
}
