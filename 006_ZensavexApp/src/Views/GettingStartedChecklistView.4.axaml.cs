/*
 * Builds, in code, the visual tree for one checklist status row: a grid with a fixed 14-unit mark
 * on the left and wrapping text on the right. Every value comes from a binding path resolved
 * against the row's data context, so the same tree serves any item with matching property names.
 * The mark shows either a geometry path or a fallback icon, the status label gets style classes
 * from three flags, and a Retry link sends the item's Id to RetryCommand.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Converters;
using Lucide.Avalonia;

namespace Zensavex.App.Views
{
    public partial class GettingStartedChecklistView : UserControl
    {
        private partial class XamlClosure_24
        {
            /// <summary>
            /// The service provider is used only to let the converter's ProvideValue produce the
            /// converter instance; the caller receives the root grid.
            /// </summary>
            public static object Build_3(System.IServiceProvider serviceProvider)
            {
                Grid grid = new Grid();
                ColumnDefinitions columnDefinitions = new ColumnDefinitions();
                columnDefinitions.Capacity = 2;
                // The Auto column takes the mark's width and the star column takes the remaining
                // space, so only the text side wraps.
                columnDefinitions.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
                columnDefinitions.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
                grid.ColumnDefinitions = columnDefinitions;
                grid.ColumnSpacing = 9.0;

                Panel panel = new Panel();
                grid.Children.Add(panel);
                Grid.SetColumn(panel, 0);
                panel.Width = 14.0;
                panel.Height = 14.0;
                panel.VerticalAlignment = VerticalAlignment.Top;
                // Top alignment plus a 2-unit top margin keeps the mark level with the first text
                // line even when the row wraps onto several lines.
                panel.Margin = new Thickness(0.0, 2.0, 0.0, 0.0);

                global::Avalonia.Controls.Shapes.Path path = new global::Avalonia.Controls.Shapes.Path();
                panel.Children.Add(path);
                path.Bind(global::Avalonia.Controls.Shapes.Path.DataProperty, new Binding("MarkGeometry"));
                path.Stretch = Stretch.Uniform;
                // This binding and the negated "!HasMarkGeometry" binding on the icon are
                // complementary, so the icon shows only when the path is hidden.
                path.Bind(Visual.IsVisibleProperty, new Binding("HasMarkGeometry"));
                // The fill is derived from the item's Id through the converter rather than read
                // from a brush property.
                Binding fillBinding = new Binding("Id");
                fillBinding.Converter = (IValueConverter)new BrandBrushConverter().ProvideValue(serviceProvider);
                path.Bind(global::Avalonia.Controls.Shapes.Shape.FillProperty, fillBinding);

                LucideIcon lucideIcon = new LucideIcon();
                panel.Children.Add(lucideIcon);
                lucideIcon.Bind(LucideIcon.KindProperty, new Binding("XMarkGeometryKind"));
                lucideIcon.Size = 13.0;
                lucideIcon.Bind(Visual.IsVisibleProperty, new Binding("!HasMarkGeometry"));
                // A resource observable, rather than a one-time lookup, lets the icon pick up a
                // new TextDimBrush when the resource changes.
                lucideIcon.Bind(LucideIcon.ForegroundProperty, lucideIcon.GetResourceObservable("TextDimBrush"));

                StackPanel stackPanel = new StackPanel();
                grid.Children.Add(stackPanel);
                Grid.SetColumn(stackPanel, 1);
                stackPanel.Spacing = 2.0;

                WrapPanel wrapPanel = new WrapPanel();
                stackPanel.Children.Add(wrapPanel);
                wrapPanel.ItemSpacing = 6.0;
                wrapPanel.LineSpacing = 2.0;

                TextBlock textBlock = new TextBlock();
                wrapPanel.Children.Add(textBlock);
                textBlock.Classes.Add("checklist-status-name");
                textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

                TextBlock textBlock2 = new TextBlock();
                wrapPanel.Children.Add(textBlock2);
                textBlock2.Classes.Add("checklist-status-label");
                // Each class is toggled by its own flag, so the label can carry several of these
                // classes if more than one flag is true.
                textBlock2.BindClass("good", new Binding("IsSuccess"), null);
                textBlock2.BindClass("attention", new Binding("IsAttention"), null);
                textBlock2.BindClass("bad", new Binding("IsFailure"), null);
                textBlock2.Bind(TextBlock.TextProperty, new Binding("StatusText"));

                Button button = new Button();
                wrapPanel.Children.Add(button);
                button.Classes.Add("link");
                button.Classes.Add("strong");
                button.Content = "Retry";
                button.Bind(Visual.IsVisibleProperty, new Binding("CanRetry"));
                button.Bind(Button.CommandProperty, new Binding("RetryCommand"));
                button.Bind(Button.CommandParameterProperty, new Binding("Id"));
                // For example, a DisplayName of "Disk" gives the accessible name "Retry Disk
                // status", which tells apart Retry buttons that share the same visible text.
                button.Bind(AutomationProperties.NameProperty, new Binding("DisplayName") { StringFormat = "Retry {0} status" });

                TextBlock textBlock3 = new TextBlock();
                stackPanel.Children.Add(textBlock3);
                textBlock3.Classes.Add("checklist-item-meta");
                textBlock3.Bind(TextBlock.TextProperty, new Binding("WarningSummary"));
                // Visibility follows the item's IsVisible property, not whether WarningSummary is
                // empty.
                textBlock3.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

                return grid;
            }
        }
    }
}
