/*
 * Builds parts of the workflow setup view in code: a spaced stack for setup items, an amber
 * warning box and a smaller warning caption. Each warning part docks a triangle-alert icon on the
 * left of text bound to its data context. Amber colours come either from theme resources or from
 * the "Tone" converter resource applied to NavTone.Amber.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowSetupView : UserControl
{
    private static readonly NavToneBrushConverter NavToneBrush = new();
    private static readonly BrushKeyConverter BrushKey = new();
    private static readonly HarnessBrandGeometryConverter HarnessBrandGeometry = new();
    private static readonly WorkflowTriggerBrushConverter WorkflowTriggerBrush = new();

    private static StackPanel BuildSetupItemsPanel()
    {
        var panel = new StackPanel();
        // Spacing is set at template priority rather than as a local value, so a local value set
        // later still overrides it.
        panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
        return panel;
    }

    private Border BuildSetupWarning()
    {
        var border = new Border { Padding = new Thickness(10, 7, 10, 7) };
        border.Classes.Add("setup-warn");
        // AmberTint looks up the "Tone" resource when the binding is built; if that resource is
        // not an IValueConverter, the binding gets no converter.
        border.Bind(Border.BackgroundProperty, AmberTint("tint-bg"));
        border.Bind(Border.BorderBrushProperty, AmberTint("tint-border"));

        var dock = new DockPanel();
        border.Child = dock;

        // The icon is added before the text because a DockPanel lets its last child fill the
        // remaining space.
        dock.Children.Add(BuildWarningIcon(13, 9));

        var text = new TextBlock();
        dock.Children.Add(text);
        // An empty Binding binds Text to the DataContext itself, so the item being shown supplies
        // the message directly.
        text.Bind(TextBlock.TextProperty, new Binding());
        text.FontSize = 11.5;
        text.LineHeight = 16;
        text.TextWrapping = TextWrapping.Wrap;
        text.Bind(TextBlock.ForegroundProperty, AmberTint("tint-text"));

        return border;
    }

    private static DockPanel BuildSetupCaption()
    {
        var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };

        dock.Children.Add(BuildWarningIcon(12, 7));

        var text = new TextBlock();
        dock.Children.Add(text);
        text.Classes.Add("setup-cap");
        text.Bind(TextBlock.TextProperty, new Binding());
        // Binding to the resource observable re-applies the brush if the resource changes, such as
        // on a theme switch.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("WarningTextBrush"));

        return dock;
    }

    private static LucideIcon BuildWarningIcon(double size, double rightMargin)
    {
        var icon = new LucideIcon();
        DockPanel.SetDock(icon, Dock.Left);
        icon.Kind = LucideIconKind.TriangleAlert;
        icon.Size = size;
        // The top margin of 2 lowers the icon toward the first text line, and rightMargin sets the
        // gap before the text: 9 in the warning box and 7 in the caption.
        icon.Margin = new Thickness(0, 2, rightMargin, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Bind(LucideIcon.ForegroundProperty, icon.GetResourceObservable("ToneAmberBrush"));
        return icon;
    }

    private Binding AmberTint(string parameter)
    {
        // The parameter picks the tint, so one tone yields the background, border and text
        // brushes.
        return new Binding
        {
            Source = NavTone.Amber,
            Converter = this.FindResource("Tone") as IValueConverter,
            ConverterParameter = parameter
        };
    }
}
