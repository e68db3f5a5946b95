/*
 * Builds, in code, the small horizontal chip that shows one attachment: a thumbnail, an image or
 * file icon, a name and a remove button. Every binding without its own source resolves against the
 * chip's DataContext, so the chip must be given an attachment item as DataContext. Only the remove
 * command reaches past that item, to the surrounding list's view model.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class CreateWorkspaceDialog : Window
{
    private static Control BuildAttachmentChip()
    {
        var chip = new Border();
        chip.Classes.Add("attachment-chip");
        // The tooltip shows the full path, while the chip itself shows only the display name.
        chip.Bind(ToolTip.TipProperty, new Binding("FullPath"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        chip.Child = panel;

        var thumb = new Border();
        thumb.Classes.Add("attachment-thumb");
        // Hiding the thumbnail frame when there is no thumbnail keeps the chip from leaving an
        // empty slot.
        thumb.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));
        panel.Children.Add(thumb);

        var image = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        // The item supplies a path string, which PathToBitmapConverter turns into the image
        // source.
        image.Bind(Image.SourceProperty, new Binding("ThumbnailPath")
        {
            Converter = new PathToBitmapConverter()
        });
        thumb.Child = image;

        var imageIcon = new LucideIcon
        {
            Kind = LucideIconKind.Image,
            Size = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        imageIcon.Bind(Visual.IsVisibleProperty, new Binding("IsImage"));
        // Binding to the resource observable, not setting the brush once, lets the icon colour
        // follow later resource changes.
        imageIcon.Bind(LucideIcon.ForegroundProperty, imageIcon.GetResourceObservable("TextDimBrush"));
        panel.Children.Add(imageIcon);

        var fileIcon = new LucideIcon
        {
            Kind = LucideIconKind.FileText,
            Size = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        fileIcon.Bind(Visual.IsVisibleProperty, new Binding("IsFile"));
        fileIcon.Bind(LucideIcon.ForegroundProperty, fileIcon.GetResourceObservable("TextDimBrush"));
        panel.Children.Add(fileIcon);

        var name = new TextBlock();
        name.Classes.Add("attachment-name");
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        panel.Children.Add(name);

        var remove = new Button();
        remove.Classes.Add("attachment-remove");
        ToolTip.SetTip(remove, "Remove");
        remove.Bind(AutomationProperties.NameProperty, new Binding("RemoveLabel"));
        // The command lives on the DataContext of the nearest ItemsControl ancestor, so the chip
        // only works when placed inside one.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveAttachmentCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty Binding passes the chip's own DataContext, the attachment item, as the
        // parameter, so the command knows which attachment to remove.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        remove.Content = new LucideIcon
        {
            Kind = LucideIconKind.X,
            Size = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(remove);

        return chip;
    }
}
