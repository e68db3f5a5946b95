using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Zensavex.App.Controls;

/// <summary>
/// Arc indicators that complete a ring once all 3 Getting Started cards are done.
///
/// The ring is split into 3 arcs, one per step, with a gap between each so the pieces read as
/// discrete segments. Every arc fills in on its own when its step is done; the glyph draws in once
/// all 3 are done, completing the ring into a quiet "all done" state. Colors come in as theme
/// brushes rather than being read from Application resources here.
/// </summary>
public sealed class GettingStartedRing : Control
{
    /// <summary>How many arcs the ring is split into, one per step.</summary>
    public const int Segments = 3;

    /// <summary>
    /// Values outside 0..3 are accepted here; Render clamps them, so 5 lights all three arcs and -1
    /// lights none.
    /// </summary>
    public static readonly StyledProperty<int> DoneProperty =
        AvaloniaProperty.Register<GettingStartedRing, int>(nameof(Done));

    public static readonly StyledProperty<double> ThicknessProperty =
        AvaloniaProperty.Register<GettingStartedRing, double>(nameof(Thickness), 2.2);

    public static readonly StyledProperty<IBrush?> DoneBrushProperty =
        AvaloniaProperty.Register<GettingStartedRing, IBrush?>(nameof(DoneBrush));

    public static readonly StyledProperty<IBrush?> TrackBrushProperty =
        AvaloniaProperty.Register<GettingStartedRing, IBrush?>(nameof(TrackBrush));

    /// <summary>Gap between the three arcs, in degrees. Sized so an arc end and the next arc's
    /// start read as a gap rather than a flat join at small ring sizes.</summary>
    private const double GapDegrees = 34;

    static GettingStartedRing()
    {
        // Every property read by Render is listed here; a new visual property left out would not
        // repaint when it changes.
        AffectsRender<GettingStartedRing>(DoneProperty, ThicknessProperty, DoneBrushProperty, TrackBrushProperty);
    }

    /// <summary>How many steps are done (0..3). Arc N is lit once Done > N.</summary>
    public int Done
    {
        get => GetValue(DoneProperty);
        set => SetValue(DoneProperty, value);
    }

    public double Thickness
    {
        get => GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    public IBrush? DoneBrush
    {
        get => GetValue(DoneBrushProperty);
        set => SetValue(DoneBrushProperty, value);
    }

    public IBrush? TrackBrush
    {
        get => GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    /// <summary>
    /// The available size is ignored, so without an explicit Width or Height the ring stays 18 by
    /// 18 even in a larger slot.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // Explicit Width/Height wins; otherwise a small default.
        return new Size(Width > 0 ? Width : 18, Height > 0 ? Height : 18);
    }

    /// <summary>
    /// Draws the three arcs, then the checkmark on top once all 3 are done. Fills, strokes, and
    /// the check are theme brushes passed in by the card.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        // A non-square box draws the ring at the smaller side, centred, so it never clips.
        var size = Math.Min(Bounds.Width, Bounds.Height);
        if (size <= 0) return;

        // The floor of 0.5 keeps a zero or negative Thickness from producing an invisible stroke.
        var thickness = Math.Max(0.5, Thickness);
        // The radius is pulled in by half the stroke so the outer edge of a round stroke stays
        // inside the bounds; for an 18px ring at 2.2 that gives 7.9.
        var radius = (size - thickness) / 2;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var done = Math.Clamp(Done, 0, Segments);

        // Segments start at 12 o'clock and advance clockwise; each gets its own stroke so the
        // gaps stay intact and the done/todo split never has to cross an arc. Segments with no
        // brush configured are skipped.
        var sweep = 360d / Segments - GapDegrees;
        for (var index = 0; index < Segments; index++)
        {
            var color = index < done ? DoneBrush : TrackBrush;
            if (color == null) continue;
            // With three segments of 120 degrees and a 34 degree gap, each arc sweeps 86 degrees;
            // the first starts at -73, the next at 47, then 167, so the gaps centre on 12, 4 and 8
            // o'clock.
            var start = -90 + index * (360d / Segments) + GapDegrees / 2;
            context.DrawGeometry(null, new Pen(color, thickness, lineCap: PenLineCap.Round), Arc(center, radius, start, sweep));
        }

        // The checkmark needs both all three steps done and a DoneBrush; with no brush the full
        // ring shows no glyph.
        if (done == Segments && DoneBrush is { } doneBrush)
        {
            // Checkmark inside the full ring, scaled with the ring size.
            var unit = size / 18; // design size for an 18px ring
            var check = new StreamGeometry();
            using (var ctx = check.Open())
            {
                ctx.BeginFigure(new Point(center.X - 3.6 * unit, center.Y + 0.2 * unit), false);
                ctx.LineTo(new Point(center.X - 1.0 * unit, center.Y + 2.7 * unit));
                ctx.LineTo(new Point(center.X + 3.8 * unit, center.Y - 2.4 * unit));
                ctx.EndFigure(false);
            }
            // The check stroke is kept at least 1.2 wide so it stays legible when Thickness is
            // small.
            context.DrawGeometry(null, new Pen(doneBrush, Math.Max(1.2, thickness * 0.8), lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), check);
        }
    }

    /// <summary>Arc from startDegrees sweeping clockwise (screen space), 12 o'clock = -90deg.</summary>
    private static StreamGeometry Arc(Point center, double radius, double startDegrees, double sweepDegrees)
    {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();
        ctx.BeginFigure(PointOn(center, radius, startDegrees), false);
        // The large-arc flag is required for sweeps over 180 degrees; here each sweep is 86, so it
        // stays false unless Segments or GapDegrees change.
        ctx.ArcTo(PointOn(center, radius, startDegrees + sweepDegrees), new Size(radius, radius),
            0, sweepDegrees > 180, SweepDirection.Clockwise);
        ctx.EndFigure(false);
        return geometry;
    }

    private static Point PointOn(Point center, double radius, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
    }
}
