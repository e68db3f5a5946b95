/*
 * Builds the inbox panel's detail area in code: a wrap of fact rows, a rendered markdown
 * description and a wrap of clickable image thumbnails. BuildDetailContent creates the three
 * sections and binds them to properties of the inherited data context. It also registers the two
 * item lists in the caller's name scope. BuildFactRow and BuildImageThumbnail are the item
 * templates, and they bind to each item's own properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels;
using Zensavex.Application.Dto;
using LiveMarkdown.Avalonia;

namespace Zensavex.App.Views;

public partial class InboxPanelView : UserControl
{
    private static Control BuildDetailContent(INameScope nameScope)
    {
        var panel = new StackPanel { Spacing = 12 };

        var detailFacts = new ItemsControl();
        panel.Children.Add(detailFacts);
        detailFacts.Name = "DetailFacts";
        // Registering in the passed scope lets name lookups on that scope return this control;
        // setting Name does not by itself add it there.
        nameScope.Register("DetailFacts", detailFacts);
        detailFacts.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectedFacts"));
        detailFacts.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 16,
            LineSpacing = 6
        });
        detailFacts.ItemTemplate = new FuncDataTemplate<InboxFact>((_, _) => BuildFactRow());

        var description = new MarkdownRenderer();
        panel.Children.Add(description);
        // The converter turns the bound description into the builder object the renderer takes,
        // rather than plain text.
        description.Bind(MarkdownRenderer.MarkdownBuilderProperty, new Binding("SelectedDescription")
        {
            Converter = MarkdownBuilderConverter.Instance
        });

        var detailImages = new ItemsControl();
        panel.Children.Add(detailImages);
        detailImages.Name = "DetailImages";
        nameScope.Register("DetailImages", detailImages);
        detailImages.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectedImages"));
        // When HasSelectedImages is false the whole list is hidden.
        detailImages.Bind(Visual.IsVisibleProperty, new Binding("HasSelectedImages"));
        detailImages.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel
        {
            Orientation = Orientation.Horizontal
        });
        detailImages.ItemTemplate = new FuncDataTemplate<TaskImageItem>((_, _) => BuildImageThumbnail());

        return panel;
    }

    private static Control BuildFactRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        var label = new TextBlock();
        row.Children.Add(label);
        label.Classes.Add("fact-label");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.VerticalAlignment = VerticalAlignment.Center;

        var value = new TextBlock();
        row.Children.Add(value);
        value.Classes.Add("fact-value");
        // The mono style class is added or removed as the item's IsMonospace changes.
        value.BindClass("mono", new Binding("IsMonospace"), null!);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.VerticalAlignment = VerticalAlignment.Center;
        // The tooltip repeats the value, so it can still be read on hover.
        value.Bind(ToolTip.TipProperty, new Binding("Value"));

        return row;
    }

    private static Control BuildImageThumbnail()
    {
        var button = new Button();
        button.Classes.Add("thumbnail");
        button.Margin = new Thickness(0, 0, 10, 10);
        button.Bind(ToolTip.TipProperty, new Binding("FileName"));
        // Inside the template the data context is the image item, so the command is taken from the
        // data context of the nearest enclosing InboxPanelView; the item's Path is passed as the
        // parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenImageCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(InboxPanelView)
            }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Path"));

        var border = new Border();
        button.Content = border;
        border.CornerRadius = new CornerRadius(6);
        border.ClipToBounds = true;
        border.BorderThickness = new Thickness(1);
        // A resource observable keeps the brush in step if the resource changes later.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("InnerPanelBorderBrush"));

        var image = new Image();
        border.Child = image;
        // Uniform stretch within these caps keeps the aspect ratio; a 1000x500 image is limited by
        // width and shows at 320x160.
        image.MaxHeight = 200;
        image.MaxWidth = 320;
        image.Stretch = Stretch.Uniform;
        image.Bind(Image.SourceProperty, new Binding("Path")
        {
            Converter = new PathToBitmapConverter()
        });

        return button;
    }
}
