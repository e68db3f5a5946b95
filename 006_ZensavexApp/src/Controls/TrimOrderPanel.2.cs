/*
 * Lays out visible children in one row and, when their natural widths plus spacing exceed the
 * available width, shrinks or hides children that carry a positive trim order. MeasureOverride
 * computes a width per child and stores it in _slots. ArrangeOverride reads those slots to place
 * children left to right, so it depends on the most recent measure. Children with trim order 0 or
 * less are never shrunk or hidden.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;

namespace Zensavex.App.Controls;

/// <summary>
/// One-dimensional constrained layout: when the children do not fit, those with a positive
/// trim order are shrunk towards their floor (highest order first), then dropped one by one.
/// </summary>
public sealed class TrimOrderPanel : Panel
{
    /// <summary>
    /// Larger values are shrunk first and dropped first. Ties keep child order because
    /// OrderByDescending is stable.
    /// </summary>
    public static readonly AttachedProperty<int> TrimOrderProperty =
        AvaloniaProperty.RegisterAttached<TrimOrderPanel, Control, int>(nameof(TrimOrderProperty).Replace("Property", ""));

    /// <summary>
    /// The minimum width a child is shrunk to before it is dropped. It is clamped into [0, desired
    /// width] at use, so a negative floor acts as 0.
    /// </summary>
    public static readonly AttachedProperty<double> FloorProperty =
        AvaloniaProperty.RegisterAttached<TrimOrderPanel, Control, double>(nameof(FloorProperty).Replace("Property", ""));

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<TrimOrderPanel, double>(nameof(Spacing));

    static TrimOrderPanel()
    {
        // Clipping hides the dropped children that ArrangeOverride parks past the right edge.
        ClipToBoundsProperty.OverrideDefaultValue<TrimOrderPanel>(true);
        AffectsMeasure<TrimOrderPanel>(SpacingProperty);
        // Changing either attached value on a child re-runs this panel's measure, so trimming is
        // recomputed.
        AffectsParentMeasure<TrimOrderPanel>(TrimOrderProperty, FloorProperty);
    }

    public static int GetTrimOrder(Control control) => control.GetValue(TrimOrderProperty);

    public static void SetTrimOrder(Control control, int value) => control.SetValue(TrimOrderProperty, value);

    public static double GetFloor(Control control) => control.GetValue(FloorProperty);

    public static void SetFloor(Control control, double value) => control.SetValue(FloorProperty, value);

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Rebuilt on every measure; ArrangeOverride consumes it.
        _slots.Clear();

        var visible = new List<Control>();
        foreach (var child in Children)
        {
            if (child.IsVisible)
            {
                visible.Add(child);
            }
        }

        if (visible.Count == 0)
        {
            return default;
        }

        var spacing = Spacing;
        var desiredWidths = new double[visible.Count];
        var widths = new double[visible.Count];
        var height = 0.0;
        for (var index = 0; index < visible.Count; index++)
        {
            // Infinite width yields each child's natural width, the baseline every trimming pass
            // restarts from.
            visible[index].Measure(new Size(double.PositiveInfinity, availableSize.Height));
            desiredWidths[index] = widths[index] = visible[index].DesiredSize.Width;
            height = Math.Max(height, visible[index].DesiredSize.Height);
        }

        // With unbounded width nothing is trimmed.
        if (!double.IsInfinity(availableSize.Width) && widths.Sum() + spacing * (visible.Count - 1) > availableSize.Width)
        {
            var trimOrder = Enumerable.Range(0, visible.Count)
                .Where(i => GetTrimOrder(visible[i]) > 0)
                .OrderByDescending(i => GetTrimOrder(visible[i]))
                .ToList();
            var dropped = new bool[visible.Count];
            // Example: available 100, spacing 10, desired 50 (order 1, floor 45), 40 (order 2,
            // floor 10), 30 (order 0). The first pass needs to shrink by 40; it takes 30 from the
            // 40 and 5 from the 50, leaving 5 short. The 40 is then dropped, and the second pass
            // totals 50 + 30 + 10 = 90, which fits. The final widths are 50, 0, 30.
            while (true)
            {
                var participating = 0;
                for (var index = 0; index < visible.Count; index++)
                {
                    widths[index] = dropped[index] ? 0.0 : desiredWidths[index];
                    if (!dropped[index])
                    {
                        participating++;
                    }
                }

                // Spacing is counted only between children that have not been dropped.
                var requiredShrink = widths.Sum() + spacing * Math.Max(0, participating - 1) - availableSize.Width;
                foreach (var index in trimOrder)
                {
                    if (requiredShrink <= 0)
                    {
                        break;
                    }

                    if (dropped[index])
                    {
                        continue;
                    }

                    var floor = Math.Clamp(GetFloor(visible[index]), 0, desiredWidths[index]);
                    var amount = Math.Min(widths[index] - floor, requiredShrink);
                    if (amount <= 0)
                    {
                        continue;
                    }

                    widths[index] -= amount;
                    requiredShrink -= amount;
                }

                if (requiredShrink <= 0)
                {
                    break;
                }

                // Drops the highest-order child still present. When all are dropped the loop ends
                // even if the row is still too wide, so the returned width can exceed the
                // available width.
                var droppedIndex = trimOrder.FirstOrDefault(i => !dropped[i], -1);
                if (droppedIndex < 0)
                {
                    break;
                }

                dropped[droppedIndex] = true;
            }

            // Re-measures shrunk and dropped children at their assigned width (0 when dropped).
            // Only kept children add to the height.
            for (var index = 0; index < visible.Count; index++)
            {
                if (widths[index] >= desiredWidths[index])
                {
                    continue;
                }

                visible[index].Measure(new Size(widths[index], availableSize.Height));
                if (!dropped[index])
                {
                    height = Math.Max(height, visible[index].DesiredSize.Height);
                }
            }
        }

        var width = 0.0;
        var present = 0;
        for (var index = 0; index < visible.Count; index++)
        {
            _slots.Add((visible[index], widths[index]));
            // A zero width, whether dropped or shrunk to a floor of 0, adds neither width nor
            // spacing.
            if (widths[index] > 0)
            {
                width += widths[index];
                present++;
            }
        }

        return new Size(width + spacing * Math.Max(0, present - 1), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var spacing = Spacing;
        var x = 0.0;
        foreach (var (control, width) in _slots)
        {
            // Zero-width slots are arranged starting at the right edge, sized to MinWidth plus
            // horizontal margins, so clipping hides them and they take no row space.
            if (width <= 0)
            {
                control.Arrange(new Rect(finalSize.Width, 0, control.MinWidth + control.Margin.Left + control.Margin.Right, finalSize.Height));
                continue;
            }

            control.Arrange(new Rect(x, 0, width, finalSize.Height));
            x += width + spacing;
        }

        return finalSize;
    }

    /// <summary>
    /// Holds one entry per visible child, in child order, including dropped ones at width 0.
    /// </summary>
    private readonly List<(Control Control, double Width)> _slots = [];
}
