/*
 * Lays visible children out in one horizontal row with Spacing between them, shrinking them
 * proportionally when the row is too wide. MeasureOverride reports the summed natural widths plus
 * gaps. ArrangeOverride then scales the shared children to the final width, never enlarging them.
 * A child whose RenderTransform is a ScaleTransform with positive ScaleX and negative ScaleY is
 * pinned at the left edge at its own width and takes no part in the row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Zensavex.App.Controls;

public class WorkflowInspectorSegmentPanel : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<WorkflowInspectorSegmentPanel, double>(nameof(Spacing));

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var exactHeight = availableSize.Height > 0 && !double.IsInfinity(availableSize.Height)
            ? availableSize.Height
            : double.PositiveInfinity;
        // Unbounded width makes DesiredSize the natural width, which arrange later scales down.
        var childConstraint = new Size(double.PositiveInfinity, exactHeight);

        var totalWidth = 0d;
        var maxHeight = 0d;
        var visibleCount = 0;

        foreach (var child in Children)
        {
            child.Measure(childConstraint);
            if (!child.IsVisible)
                continue;

            totalWidth += child.DesiredSize.Width;
            maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
            visibleCount++;
        }

        if (visibleCount > 1)
            totalWidth += Spacing * (visibleCount - 1);

        // Under an unbounded height, the tallest visible child sets the height.
        var height = availableSize.Height > 0 && !double.IsInfinity(availableSize.Height)
            ? availableSize.Height
            : maxHeight;

        return new Size(totalWidth, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double totalSharedWidth = 0;
        var sharedCount = 0;

        foreach (var child in Children)
        {
            if (!child.IsVisible) continue;

            if (OwnsShrinkFrame(child))
            {
                // Pinned children are placed at x 0, so they overlap the start of the row.
                child.Arrange(new Rect(0, 0, child.DesiredSize.Width, finalSize.Height));
                continue;
            }

            totalSharedWidth += child.DesiredSize.Width;
            sharedCount++;
        }

        var extraSpacing = sharedCount > 1 ? Spacing * (sharedCount - 1) : 0;
        // With final width 200, Spacing 10 and widths 100, 80 and 60, scale is (200 - 20) / 240 =
        // 0.75, giving 75, 60 and 45 at x 0, 85 and 155.
        var scale = totalSharedWidth + extraSpacing > 0
            ? Math.Max(0d, Math.Min(1d, (finalSize.Width - extraSpacing) / totalSharedWidth))
            : 1;
        var x = 0d;

        foreach (var child in Children)
        {
            if (!child.IsVisible || OwnsShrinkFrame(child)) continue;

            var width = child.DesiredSize.Width * scale;
            child.Arrange(new Rect(x, 0, width, finalSize.Height));
            x += width + Spacing;
        }

        return finalSize;
    }

    private static bool OwnsShrinkFrame(Control child)
        => child.RenderTransform is ScaleTransform { ScaleX: > 0, ScaleY: < 0 };
}
