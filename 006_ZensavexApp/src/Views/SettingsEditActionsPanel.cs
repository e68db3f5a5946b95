/*
 * Stacks children vertically: the first child always sits on top at the panel's full width, and
 * each later child that is visible follows it after a Spacing gap. Measure sizes the first child
 * with unbounded height, then the other children at the panel width. It sums the heights and keeps
 * the widest desired width. Arrange places the children in order using the desired heights from
 * the measure pass, so it depends on Measure having run first.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// Vertical aggregate-dirty action group. The Save button sits on top and the
/// visible neighbors stack beneath it at the panel's width.
/// </summary>
public sealed class SettingsEditActionsPanel : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<SettingsEditActionsPanel, double>(nameof(Spacing));

    static SettingsEditActionsPanel()
    {
        AffectsMeasure<SettingsEditActionsPanel>(SpacingProperty);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Children.Count == 0)
            return default;

        var save = Children[0];
        save.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        // With unbounded width, the later children are measured at the first child's desired width
        // instead. For example, if the first child wants 120, each later child is measured at 120.
        var width = double.IsInfinity(availableSize.Width) ? save.DesiredSize.Width : availableSize.Width;
        var measuredWidth = save.DesiredSize.Width;
        var measuredHeight = save.DesiredSize.Height;

        for (int i = 1; i < Children.Count; i++)
        {
            var child = Children[i];
            child.Measure(new Size(width, double.PositiveInfinity));
            // Hidden children are still measured but add no width, height or spacing.
            if (!child.IsVisible)
                continue;
            measuredWidth = Math.Max(measuredWidth, child.DesiredSize.Width);
            // Example: the first child is 30 high, Spacing is 8 and two visible children are 24
            // high each, giving 30+8+24+8+24 = 94.
            measuredHeight += Spacing + child.DesiredSize.Height;
        }
        return new Size(measuredWidth, measuredHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count == 0)
            return finalSize;

        var save = Children[0];
        // The first child's height always counts toward y, whether or not it is visible.
        save.Arrange(new Rect(0, 0, finalSize.Width, save.DesiredSize.Height));
        var y = save.DesiredSize.Height;

        for (int i = 1; i < Children.Count; i++)
        {
            var child = Children[i];
            if (!child.IsVisible)
                continue;
            // Spacing goes before each visible child and never after the last one, matching the
            // sum in MeasureOverride.
            y += Spacing;
            child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
            y += child.DesiredSize.Height;
        }
        return finalSize;
    }
}
