/*
 * Builds, in code, the controls the workspace dialog shows for each harness choice, install
 * command and folder, plus the panels that lay those controls out. Each control binds to
 * properties of its current DataContext (Id, DisplayName, Name, InstallCommand, or the whole
 * object). One instance can therefore show whichever item it is given. The copy-button row is the
 * one builder that is not static, because it looks up a resource on this window and attaches the
 * window's click handler.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Converters;

namespace Zensavex.App.Views;

public partial class CreateWorkspaceDialog : Window
{
    /// <summary>
    /// Registers the brand mark and the tag under fixed names in the caller's scope, so code
    /// holding that scope can look them up by name.
    /// </summary>
    private static Control BuildHarnessOption(INameScope scope)
    {
        var brandMark = new Avalonia.Controls.Shapes.Path
        {
            Name = "HarnessBrandMark",
            Width = 11,
            Height = 11,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("HarnessBrandMark", brandMark);
        // Path data and fill both come from the item's Id. Each converter is taken from
        // ProvideValue with a null service provider and cast to the converter interface.
        brandMark.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Id")
        {
            Converter = (IValueConverter)new HarnessBrandGeometryConverter().ProvideValue(null!),
        });
        brandMark.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding("Id")
        {
            Converter = (IValueConverter)new BrandBrushConverter().ProvideValue(null!),
        });

        // The 78-unit cap with an ellipsis keeps a long harness name from widening the tile.
        var name = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 78,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        header.Children.Add(brandMark);
        header.Children.Add(name);

        var notInstalledTag = new TextBlock
        {
            Name = "HarnessNotInstalledTag",
            Text = "Not installed",
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        scope.Register("HarnessNotInstalledTag", notInstalledTag);
        notInstalledTag.Classes.Add("harness-missing-tag");
        notInstalledTag.Bind(TextBlock.ForegroundProperty, notInstalledTag.GetResourceObservable("WarningTextBrush"));
        // The converter receives the enclosing list's MissingHarnessIds and this item's Id, and
        // its result decides whether the tag is shown.
        notInstalledTag.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = (IMultiValueConverter)new ContainsStringConverter().ProvideValue(null!),
            Bindings =
            {
                new Binding("DataContext.MissingHarnessIds")
                {
                    // The tile's own DataContext is the harness item, so this walks up to the
                    // ListBox to reach the view model. Outside a ListBox, this binding finds no
                    // source.
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) },
                },
                new Binding("Id"),
            },
        });

        var option = new StackPanel
        {
            Spacing = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        option.Children.Add(header);
        option.Children.Add(notInstalledTag);
        return option;
    }

    private static Panel BuildInstallCommandsPanel()
    {
        var panel = new StackPanel();
        // Template priority outranks style setters, but a local value or a style trigger can still
        // override it.
        panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
        return panel;
    }

    private Control BuildInstallCommandRow()
    {
        // The label gets a fixed 72 units, the command takes the remaining space and the button
        // sizes to its content.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("72,*,Auto"),
            ColumnSpacing = 8,
        };

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        label.Classes.Add("dialog-help");
        row.Children.Add(label);

        var command = new SelectableTextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(command, 1);
        command.Bind(TextBlock.TextProperty, new Binding("InstallCommand"));
        // The resource is read once, at build time. If it is missing or is not a FontFamily, the
        // default font stays.
        if (this.TryFindResource("MonoFontFamily", out var monoFont) && monoFont is FontFamily fontFamily)
        {
            command.FontFamily = fontFamily;
        }
        row.Children.Add(command);

        var copyButton = new Button
        {
            Padding = new Thickness(8, 3, 8, 3),
            FontSize = 11.5,
            Content = "Copy",
        };
        Grid.SetColumn(copyButton, 2);
        copyButton.Classes.Add("outline");
        ToolTip.SetTip(copyButton, "Copy the command");
        // With Name "npm", for example, screen readers hear "Copy the npm command".
        copyButton.Bind(AutomationProperties.NameProperty, new Binding("Name")
        {
            StringFormat = "Copy the {0} command",
        });
        // Each row built adds its own subscription to the dialog's handler.
        copyButton.Click += OnCopyInstallCommand;
        row.Children.Add(copyButton);

        return row;
    }

    private static Control BuildFolderLabel()
    {
        var label = new TextBlock
        {
            MaxWidth = 140,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // An empty path binds to the DataContext itself, so the folder value is shown as is.
        label.Bind(TextBlock.TextProperty, new Binding());
        return label;
    }

    private static Control BuildFolderScanPanel()
    {
        return new FolderScanPanel();
    }

    private static Panel BuildHarnessOptionsPanel()
    {
        var panel = new WrapPanel();
        // Items get 8 units between them and wrapped lines get 6, both at Template priority like
        // the install panel.
        panel.SetValue(WrapPanel.ItemSpacingProperty, 8d, BindingPriority.Template);
        panel.SetValue(WrapPanel.LineSpacingProperty, 6d, BindingPriority.Template);
        return panel;
    }
}
