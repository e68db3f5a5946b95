/*
 * Draws one stacked bar per day from commit, workspace and session counts, scaled against the
 * largest daily total. The static constructor registers the point list and every brush as
 * render-affecting, so setting any of them triggers a redraw. Render draws an optional one-unit
 * baseline, derives bar width and spacing from the control's width, then stacks the three segments
 * upward from the baseline, each DrawSegment call returning the top the next segment starts from.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Zensavex.App.Controls;

/// <summary>Per-day activity counts shown as one stacked bar.</summary>
public sealed record ActivityBarPoint(DateOnly Date, int Commits, int Workspaces, int Sessions)
{
    /// <summary>Combined height of the stacked bar.</summary>
    public int Total => Commits + Workspaces + Sessions;
}

/// <summary>
/// Compact stacked-bar histogram whose segment colours come from brush properties.
/// </summary>
public sealed class ActivityBarChart : Control
{
    public static readonly StyledProperty<IReadOnlyList<ActivityBarPoint>?> PointsProperty =
        AvaloniaProperty.Register<ActivityBarChart, IReadOnlyList<ActivityBarPoint>?>(nameof(Points));

    public static readonly StyledProperty<IBrush?> CommitsBrushProperty =
        AvaloniaProperty.Register<ActivityBarChart, IBrush?>(nameof(CommitsBrush));

    public static readonly StyledProperty<IBrush?> WorkspacesBrushProperty =
        AvaloniaProperty.Register<ActivityBarChart, IBrush?>(nameof(WorkspacesBrush));

    public static readonly StyledProperty<IBrush?> SessionsBrushProperty =
        AvaloniaProperty.Register<ActivityBarChart, IBrush?>(nameof(SessionsBrush));

    public static readonly StyledProperty<IBrush?> BaselineBrushProperty =
        AvaloniaProperty.Register<ActivityBarChart, IBrush?>(nameof(BaselineBrush));

    static ActivityBarChart()
    {
        // Without this registration, changing points or brushes would not invalidate the visual
        // and stale bars would stay on screen.
        AffectsRender<ActivityBarChart>(
            PointsProperty,
            CommitsBrushProperty,
            WorkspacesBrushProperty,
            SessionsBrushProperty,
            BaselineBrushProperty);
    }

    public IReadOnlyList<ActivityBarPoint>? Points
    {
        get => GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public IBrush? CommitsBrush
    {
        get => GetValue(CommitsBrushProperty);
        set => SetValue(CommitsBrushProperty, value);
    }

    public IBrush? WorkspacesBrush
    {
        get => GetValue(WorkspacesBrushProperty);
        set => SetValue(WorkspacesBrushProperty, value);
    }

    public IBrush? SessionsBrush
    {
        get => GetValue(SessionsBrushProperty);
        set => SetValue(SessionsBrushProperty, value);
    }

    public IBrush? BaselineBrush
    {
        get => GetValue(BaselineBrushProperty);
        set => SetValue(BaselineBrushProperty, value);
    }

    /// <summary>
    /// Under unbounded width the control asks for 320 wide; the requested height is always 88.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(double.IsInfinity(availableSize.Width) ? 320d : availableSize.Width, 88d);

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var points = Points;
        var bounds = Bounds;
        var baselineY = bounds.Height - 1d;

        if (BaselineBrush is { } baseline)
            context.DrawRectangle(baseline, null, new Rect(0, baselineY, bounds.Width, 1));

        if (points is null || points.Count == 0)
            return;

        // Starting at 1 keeps the divisor in DrawSegment nonzero when every point totals zero.
        var maxTotal = 1;
        foreach (var point in points)
            maxTotal = Math.Max(maxTotal, point.Total);

        var count = points.Count;
        // Example: 10 points on a 300-wide control use spacing 6, so barWidth = (300 - 6 * 9) / 10
        // = 24.6 and bar i starts at i * 30.6.
        var spacing = count > 20 ? 3d : 6d;
        var barWidth = Math.Max(1d, (bounds.Width - spacing * (count - 1)) / count);
        // Leaves 6 units between the top edge and the tallest possible bar.
        var usableHeight = baselineY - 6d;

        for (var i = 0; i < count; i++)
        {
            var point = points[i];
            var x = i * (barWidth + spacing);
            var y = baselineY;

            // Commits sit at the bottom and draw more opaque; each returned top becomes the base
            // of the following segment.
            y = DrawSegment(context, CommitsBrush, x, y, barWidth, point.Commits, maxTotal, usableHeight, opaque: true);
            y = DrawSegment(context, WorkspacesBrush, x, y, barWidth, point.Workspaces, maxTotal, usableHeight, opaque: false);
            _ = DrawSegment(context, SessionsBrush, x, y, barWidth, point.Sessions, maxTotal, usableHeight, opaque: false);
        }
    }

    private static double DrawSegment(
        DrawingContext context,
        IBrush? brush,
        double x,
        double y,
        double barWidth,
        int value,
        int max,
        double usableHeight,
        bool opaque)
    {
        // Zero or negative counts and a missing brush draw nothing and return y unchanged, so the
        // next segment sits directly on the previous one.
        if (value <= 0 || brush is null)
            return y;

        var height = value / (double) max * usableHeight;
        var top = y - height;
        // Trimming 0.8 leaves a thin gap between stacked segments, and the 0.6 floor keeps tiny
        // values visible. Example: value 1 of max 40 with usableHeight 81 gives height about 2.03,
        // drawn about 1.23 tall.
        var rect = new Rect(x, top, barWidth, Math.Max(height - 0.8, 0.6));
        // The opacity applies only inside the using block, so it is popped before the next draw.
        using (context.PushOpacity(opaque ? 0.95 : 0.7))
            context.DrawRectangle(brush, null, rect, 1, 1);
        return top;
    }
}
