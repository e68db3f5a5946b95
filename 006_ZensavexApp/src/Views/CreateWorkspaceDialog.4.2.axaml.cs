/*
 * Builds, in code, the chip shown for each attachment in the dialog's list, and copies edits from
 * the name and description text boxes into the view model. Each chip binds to properties of its
 * own attachment item. Its remove button instead reaches up to the enclosing ItemsControl's data
 * context for the removal command and passes the item itself as the parameter. The two change
 * handlers write to the view model only when its value differs from the box text, and they store
 * null text as an empty string.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// Modal dialog that creates a workspace from a required name plus optional
/// source folder, description, and attachments. Bound to
/// <see cref="CreateWorkspaceDialogViewModel"/>.
/// </summary>
public partial class CreateWorkspaceDialog : Window
{
    /// <summary>
    /// Item template that shows one attachment as a chip: a thumbnail for images,
    /// a file or folder icon otherwise, the name, and a remove button.
    /// </summary>
    private static readonly IDataTemplate AttachmentChipTemplate =
        new FuncDataTemplate<object>((_, _) => BuildAttachmentChip());

    /// <summary>
    /// The chip holds no data of its own, because every visual is driven by bindings. One template
    /// can therefore build chips for any item, which is why the template lambda ignores both of its
    /// arguments.
    /// </summary>
    private static Control BuildAttachmentChip()
    {
        var chip = new Border();
        chip.Classes.Add("attachment-chip");
        chip.Bind(ToolTip.TipProperty, new Binding("FullPath"));

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5d,
        };
        chip.Child = row;

        var thumb = new Border();
        thumb.Classes.Add("attachment-thumb");
        // The thumbnail and the two icons have separate visibility bindings, so which of them
        // shows depends on the item's IsImage, ShowFileIcon and IsDirectory values.
        thumb.Bind(Visual.IsVisibleProperty, new Binding("IsImage"));
        var image = new Image { Stretch = Stretch.UniformToFill };
        // The converter turns the item's Path into the image source.
        image.Bind(Image.SourceProperty, new Binding("Path") { Converter = new PathToBitmapConverter() });
        thumb.Child = image;
        row.Children.Add(thumb);

        var fileIcon = new LucideIcon
        {
            Kind = LucideIconKind.File,
            Size = 11d,
            VerticalAlignment = VerticalAlignment.Center,
        };
        fileIcon.Bind(Visual.IsVisibleProperty, new Binding("ShowFileIcon"));
        // Binding to the resource observable lets the icon colour follow TextDimBrush if that
        // resource changes later.
        fileIcon.Bind(LucideIcon.ForegroundProperty, fileIcon.GetResourceObservable("TextDimBrush"));
        row.Children.Add(fileIcon);

        var folderIcon = new LucideIcon
        {
            Kind = LucideIconKind.Folder,
            Size = 11d,
            VerticalAlignment = VerticalAlignment.Center,
        };
        folderIcon.Bind(Visual.IsVisibleProperty, new Binding("IsDirectory"));
        folderIcon.Bind(LucideIcon.ForegroundProperty, folderIcon.GetResourceObservable("TextDimBrush"));
        row.Children.Add(folderIcon);

        var name = new TextBlock();
        name.Classes.Add("attachment-name");
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        row.Children.Add(name);

        var remove = new Button();
        remove.Classes.Add("attachment-remove");
        ToolTip.SetTip(remove, "Remove");
        remove.Bind(AutomationProperties.NameProperty, new Binding("RemoveLabel"));
        // The chip's data context is the attachment, so the command is looked up on the data
        // context of the nearest ItemsControl ancestor. Without the RelativeSource, the path would
        // be resolved against the attachment item.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveAttachmentCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        // An empty binding passes the chip's own data context, the attachment item, so the command
        // knows which entry to remove.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        remove.Content = new LucideIcon
        {
            Kind = LucideIconKind.X,
            Size = 10d,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(remove);

        return chip;
    }

    // Re-set the VM only when the control actually holds a different value,
    // so a partial user edit is not clobbered by the VM round-trip.
    private void OnNameChanged(object? sender, TextChangedEventArgs e)
    {
        if (ViewModel is { } vm && vm.WorkspaceName != NameBox.Text)
            vm.WorkspaceName = NameBox.Text ?? string.Empty;
    }

    /// <summary>
    /// Uses the same guard as the name handler, here for the description.
    /// </summary>
    private void OnDescriptionChanged(object? sender, TextChangedEventArgs e)
    {
        if (ViewModel is { } vm && vm.Description != DescriptionBox.Text)
            vm.Description = DescriptionBox.Text ?? string.Empty;
    }
}
