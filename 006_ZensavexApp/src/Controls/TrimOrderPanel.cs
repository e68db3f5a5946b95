using Avalonia;
using Avalonia.Controls;

namespace Zensavex.App.Controls;

/// <summary>
/// A horizontal strip that lets its children yield to fit: ranked children shrink toward their
/// <c>Floor</c>, then the child with the highest <c>TrimOrder</c> rank is dropped whole, and so on
/// until everything fits.
///
/// Children with a <c>TrimOrder</c> of 0 keep their natural width. <c>Spacing</c> counts only
/// between retained children.
/// </summary>
public sealed class TrimOrderPanel : Panel
{
    /// <summary>Attached trim rank; 0 (the default) never trims, higher ranks trim first.</summary>
    public static readonly AttachedProperty<int> TrimOrderProperty =
        AvaloniaProperty.RegisterAttached<TrimOrderPanel, Control, int>("TrimOrder");

    /// <summary>Narrowest width a ranked child shrinks to before the highest-rank child is removed.</summary>
    public static readonly AttachedProperty<double> FloorProperty =
        AvaloniaProperty.RegisterAttached<TrimOrderPanel, Control, double>("Floor");

    /// <summary>Space between the retained children.</summary>
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<TrimOrderPanel, double>(nameof(Spacing));

    private readonly List<(Control Child, double Width)> _slots = new();

    static TrimOrderPanel()
    {
        // Dropped children are arranged past the right edge; the strip clips to its own bounds so
        // they stay hidden.
        ClipToBoundsProperty.OverrideDefaultValue<TrimOrderPanel>(true);
        // Spacing changes re-measure the panel; TrimOrder and Floor set on a child re-measure this
        // parent instead.
        AffectsMeasure<TrimOrderPanel>(SpacingProperty);
        AffectsParentMeasure<TrimOrderPanel>(TrimOrderProperty, FloorProperty);
    }

    /// <summary>Gets the trim rank (higher trims first; 0 never trims).</summary>
    public static int GetTrimOrder(Control control) => control.GetValue(TrimOrderProperty);

    /// <summary>Sets the trim rank (higher trims first; 0 never trims).</summary>
    public static void SetTrimOrder(Control control, int value) => control.SetValue(TrimOrderProperty, value);

    /// <summary>Gets the narrowest width a ranked child shrinks to before the highest-rank child is removed.</summary>
    public static double GetFloor(Control control) => control.GetValue(FloorProperty);

    /// <summary>Sets the narrowest width a ranked child shrinks to before the highest-rank child is removed.</summary>
    public static void SetFloor(Control control, double value) => control.SetValue(FloorProperty, value);

    /// <summary>Space between the retained children.</summary>
    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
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
        var n = visible.Count;
        var naturals = new double[n];
        var slot = new double[n];
        var height = 0d;
        for (var i = 0; i < n; i++)
        {
            // Children are first measured unconstrained so their natural widths can drive the
            // trimming decision.
            visible[i].Measure(new Size(double.PositiveInfinity, availableSize.Height));
            naturals[i] = slot[i] = visible[i].DesiredSize.Width;
            height = Math.Max(height, visible[i].DesiredSize.Height);
        }

        // Under infinite width nothing is trimmed and every child keeps its natural width.
        if (!double.IsInfinity(availableSize.Width) && naturals.Sum() + spacing * (n - 1) > availableSize.Width)
        {
            // Highest rank first; Children order breaks ties so equal ranks trim predictably.
            var order = Enumerable.Range(0, n)
                .Where(i => GetTrimOrder(visible[i]) > 0)
                .OrderByDescending(i => GetTrimOrder(visible[i]))
                .ToList();
            var dropped = new bool[n];
            while (true)
            {
                // Each pass starts again from natural widths, so shrinking from an earlier pass is
                // undone once a child has been dropped.
                var retained = 0;
                for (var i = 0; i < n; i++)
                {
                    slot[i] = dropped[i] ? 0d : naturals[i];
                    if (!dropped[i])
                    {
                        retained++;
                    }
                }

                // Spacing is only counted between retained children, so dropping a child also
                // gives back one gap.
                var deficit = slot.Sum() + spacing * Math.Max(0, retained - 1) - availableSize.Width;
                foreach (var i in order)
                {
                    if (deficit <= 0)
                    {
                        break;
                    }

                    if (dropped[i])
                    {
                        continue;
                    }

                    // Floor is clamped to 0..natural width, so a Floor larger than the child never
                    // widens it.
                    var floor = Math.Clamp(GetFloor(visible[i]), 0, naturals[i]);
                    var give = Math.Min(slot[i] - floor, deficit);
                    if (give <= 0)
                    {
                        continue;
                    }

                    slot[i] -= give;
                    deficit -= give;
                }

                if (deficit <= 0)
                {
                    break;
                }

                // Ranked children are dropped in the same order they shrink; when none is left the
                // strip overflows and is clipped.
                var trim = order.FirstOrDefault(i => !dropped[i], -1);
                if (trim < 0)
                {
                    break;
                }

                dropped[trim] = true;
            }

            for (var i = 0; i < n; i++)
            {
                // Only shrunk children are re-measured at their slot width, since they may wrap
                // and grow taller; dropped ones get a zero-width measure.
                if (slot[i] >= naturals[i])
                {
                    continue;
                }

                visible[i].Measure(new Size(slot[i], availableSize.Height));
                if (!dropped[i])
                {
                    height = Math.Max(height, visible[i].DesiredSize.Height);
                }
            }
        }

        var width = 0d;
        var kept = 0;
        for (var i = 0; i < n; i++)
        {
            // Dropped children are still recorded so Arrange can place them off-screen instead of
            // leaving stale positions.
            _slots.Add((visible[i], slot[i]));
            if (slot[i] <= 0)
            {
                continue;
            }

            width += slot[i];
            kept++;
        }

        width += spacing * Math.Max(0, kept - 1);
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var spacing = Spacing;
        var x = 0d;
        foreach (var (child, slot) in _slots)
        {
            if (slot <= 0)
            {
                // Dropped children are placed past the right edge at their minimum width plus
                // margins, so clipping hides them.
                child.Arrange(new Rect(finalSize.Width, 0, child.MinWidth + child.Margin.Left + child.Margin.Right,
                    finalSize.Height));
                continue;
            }

            child.Arrange(new Rect(x, 0, slot, finalSize.Height));
            x += slot + spacing;
        }

        return finalSize;
    }
}
