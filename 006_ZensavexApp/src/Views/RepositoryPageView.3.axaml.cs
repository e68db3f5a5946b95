/*
 * Builds one clickable row for a tracked-remote item and returns it as the root object. The row's
 * command comes from the enclosing Window's view model, and the item itself is passed as its
 * parameter. The rest of the row binds to the item's own properties: an icon, a main label and a
 * smaller sublabel. Exactly one of the two icon elements is visible at a time, chosen by whether
 * Icon is null.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Application.Settings;
using Zensavex.Application.UI;
using Lucide.Avalonia;
using Serilog;
using System;

namespace Zensavex.App.Views;

public partial class RepositoryPageView : UserControl
{
    private partial class XamlClosure_41
    {
        public static object Build_7(IServiceProvider serviceProvider)
        {
            // The background colour has alpha zero, so the button is see-through but still has a
            // non-null brush behind its whole area.
            var button = new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 3, 4, 3),
                CornerRadius = new CornerRadius(6),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            // The row's own DataContext is the item, so the command is looked up on the nearest
            // ancestor Window's DataContext.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(MainWindowViewModel.OpenRepositoryCommand))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            });
            // A path-less Binding passes the row's DataContext, the item itself, as the command
            // parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(AutomationProperties.NameProperty, new Binding(nameof(TrackedRemoteViewModel.OpenInBrowserLabel)));

            // The columns hold the icon (Auto), the label (Star, taking leftover width) and the
            // sublabel (Auto).
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto),
                },
            };
            button.Content = grid;

            var iconHost = new Panel
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(iconHost, 0);
            grid.Children.Add(iconHost);

            // The inner 13×13 panel is centred in the 16×16 host, leaving 1.5 px on each side.
            var iconPanel = new Panel
            {
                Width = 13,
                Height = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            iconHost.Children.Add(iconPanel);

            // Uniform stretch scales the bound geometry to fit 13×13 while keeping its aspect
            // ratio.
            var iconPath = new Path
            {
                Stretch = Stretch.Uniform,
            };
            iconPanel.Children.Add(iconPath);
            iconPath.Bind(Path.DataProperty, new Binding(nameof(TrackedRemoteViewModel.Icon)));
            iconPath.Bind(Shape.FillProperty, iconPath.GetResourceObservable("TextDimBrush"));
            // The path shows only when Icon is non-null, and the Lucide icon below uses the
            // inverse test on the same property. The two visibilities therefore never overlap.
            iconPath.Bind(Visual.IsVisibleProperty, new Binding(nameof(TrackedRemoteViewModel.Icon))
            {
                Converter = ObjectConverters.IsNotNull,
            });

            var lucideIcon = new LucideIcon();
            iconPanel.Children.Add(lucideIcon);
            lucideIcon.Bind(LucideIcon.KindProperty, new Binding(nameof(TrackedRemoteViewModel.IconKind)));
            lucideIcon.Size = 13;
            lucideIcon.Bind(LucideIcon.ForegroundProperty, lucideIcon.GetResourceObservable("TextDimBrush"));
            // When Icon is null, the glyph named by IconKind is drawn instead.
            lucideIcon.Bind(Visual.IsVisibleProperty, new Binding(nameof(TrackedRemoteViewModel.Icon))
            {
                Converter = ObjectConverters.IsNull,
            });

            var label = new TextBlock();
            grid.Children.Add(label);
            Grid.SetColumn(label, 1);
            label.Bind(TextBlock.TextProperty, new Binding(nameof(TrackedRemoteViewModel.Label)));
            label.FontSize = 12;
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextSecondaryBrush"));
            // Only the label trims. Its Star column gives up width before the Auto sublabel column
            // does.
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.VerticalAlignment = VerticalAlignment.Center;

            // The sublabel sits in an Auto column and has no trimming, so it always keeps its full
            // text width.
            var sublabel = new TextBlock();
            grid.Children.Add(sublabel);
            Grid.SetColumn(sublabel, 2);
            sublabel.Bind(TextBlock.TextProperty, new Binding(nameof(TrackedRemoteViewModel.Sublabel)));
            sublabel.FontSize = 10.5;
            sublabel.Bind(TextBlock.ForegroundProperty, sublabel.GetResourceObservable("TextFaintBrush"));
            sublabel.VerticalAlignment = VerticalAlignment.Center;

            // Only the button is returned. The grid, icons and text blocks are reachable through
            // its Content.
            return button;
        }
    }
}
