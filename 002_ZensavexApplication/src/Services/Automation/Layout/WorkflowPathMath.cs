/*
 * Turns a start point plus segments into the geometry other code measures: Flatten samples each
 * curve at fixed steps into a polyline, PointAt walks that polyline by length, and SegmentDistance
 * measures one straight piece of it. Bounds does not sample; it solves where each curve's
 * derivative is zero per axis, so the rectangle is exact. Everything is static and stateless, so
 * calls need no order.
 */
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Layout;

/// <summary>Pure path sampling over the <see cref="WorkflowSceneSegment"/> model — polylines for
/// hit-testing, interpolation for the drag ghost, bounds derivation for the scene. No UI framework
/// types.</summary>
internal static class WorkflowPathMath
{
    /// <summary>
    /// Eight sub-segments per quadratic: seven interior samples plus the segment's end point.
    /// </summary>
    public const int QuadraticSteps = 8;

    /// <summary>
    /// Twenty-four sub-segments per cubic, for the same reason as the quadratic count.
    /// </summary>
    public const int CubicSteps = 24;

    /// <summary>
    /// Bernstein form. At t = 0.5 the weights are 0.25, 0.5 and 0.25 on p0, c and p1.
    /// </summary>
    public static WorkflowPoint Quadratic(WorkflowPoint p0, WorkflowPoint c, WorkflowPoint p1, double t)
    {
        var u = 1 - t;
        return new WorkflowPoint(
            u * u * p0.X + 2 * u * t * c.X + t * t * p1.X,
            u * u * p0.Y + 2 * u * t * c.Y + t * t * p1.Y);
    }

    /// <summary>
    /// The four weights always sum to 1. At t = 0.5 they are 1/8, 3/8, 3/8 and 1/8.
    /// </summary>
    public static WorkflowPoint Cubic(WorkflowPoint p0, WorkflowPoint c1, WorkflowPoint c2, WorkflowPoint p1, double t)
    {
        var u = 1 - t;
        var a = u * u * u;
        var b = 3 * u * u * t;
        var c = 3 * u * t * t;
        var d = t * t * t;
        return new WorkflowPoint(a * p0.X + b * c1.X + c * c2.X + d * p1.X,
            a * p0.Y + b * c1.Y + c * c2.Y + d * p1.Y);
    }

    /// <summary>The path sampled into points, <paramref name="start"/> included.</summary>
    public static IEnumerable<WorkflowPoint> Flatten(WorkflowPoint start, System.Collections.Immutable.ImmutableArray<WorkflowSceneSegment> segments)
    {
        var from = start;
        yield return from;
        foreach (var segment in segments)
        {
            // Any other kind yields no samples here, so it becomes a straight line to its end
            // point.
            switch (segment.Kind)
            {
                case WorkflowSceneSegmentKind.Quadratic:
                    // Starting at 1 and stopping before the step count skips t = 0 and t = 1: the
                    // start was already yielded, and the end is yielded after the switch.
                    for (var i = 1; i < QuadraticSteps; i++)
                        yield return Quadratic(from, segment.Control1, segment.To, (double)i / QuadraticSteps);
                    break;
                case WorkflowSceneSegmentKind.Cubic:
                    for (var i = 1; i < CubicSteps; i++)
                        yield return Cubic(from, segment.Control1, segment.Control2, segment.To, (double)i / CubicSteps);
                    break;
            }

            yield return segment.To;
            from = segment.To;
        }
    }

    /// <summary>The point a fraction (0..1, clamped) along the path's length — the drag ghost's dot.</summary>
    public static WorkflowPoint PointAt(WorkflowPoint start, System.Collections.Immutable.ImmutableArray<WorkflowSceneSegment> segments, double fraction)
    {
        // Materialised once because the points are walked twice, once for the total and once for
        // the search.
        var points = Flatten(start, segments).ToList();
        var total = 0d;
        for (var i = 1; i < points.Count; i++) total += points[i - 1].DistanceTo(points[i]);

        // With a total length of 10 and a fraction of 0.35, the walk looks for the point 3.5 units
        // along.
        var remaining = Math.Clamp(fraction, 0, 1) * total;
        for (var i = 1; i < points.Count; i++)
        {
            var length = points[i - 1].DistanceTo(points[i]);
            // Zero-length pieces are skipped, which avoids dividing by zero.
            if (length > 0 && remaining <= length)
                return points[i - 1] + (points[i] - points[i - 1]) * (remaining / length);
            remaining -= length;
        }

        // Reached when the total is zero or rounding leaves a remainder. With no segments this
        // returns the start.
        return points[^1];
    }

    /// <summary>The exact bounds of a path — the curves' extrema are solved directly, not sampled.</summary>
    public static WorkflowRect Bounds(WorkflowPoint start, System.Collections.Immutable.ImmutableArray<WorkflowSceneSegment> segments)
    {
        // Seeding with the start means an empty segment list gives a zero-size rectangle at the
        // start point.
        double minX = start.X, minY = start.Y, maxX = start.X, maxY = start.Y;
        void Include(WorkflowPoint p)
        {
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }

        var from = start;
        foreach (var segment in segments)
        {
            // End points are always included. The extrema loops add only interior points.
            Include(segment.To);
            switch (segment.Kind)
            {
                case WorkflowSceneSegmentKind.Quadratic:
                    // B'(t) = 0 → t = (p0 - c) / (p0 - 2c + p1) per axis.
                    foreach (var t in QuadraticExtrema(from.X, segment.Control1.X, segment.To.X)
                        .Concat(QuadraticExtrema(from.Y, segment.Control1.Y, segment.To.Y)))
                        Include(Quadratic(from, segment.Control1, segment.To, t));
                    break;
                case WorkflowSceneSegmentKind.Cubic:
                    // B'(t) = 3[(1-t)²(c1-p0) + 2(1-t)t(c2-c1) + t²(p1-c2)].
                    foreach (var t in CubicExtrema(from.X, segment.Control1.X, segment.Control2.X, segment.To.X)
                        .Concat(CubicExtrema(from.Y, segment.Control1.Y, segment.Control2.Y, segment.To.Y)))
                        Include(Cubic(from, segment.Control1, segment.Control2, segment.To, t));
                    break;
            }

            from = segment.To;
        }

        return new WorkflowRect(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>The distance from <paramref name="point"/> to the segment <paramref name="a"/>–<paramref name="b"/>.</summary>
    public static double SegmentDistance(WorkflowPoint a, WorkflowPoint b, WorkflowPoint point)
    {
        var ab = b - a;
        var lengthSquared = ab.X * ab.X + ab.Y * ab.Y;
        // A zero-length segment is a single point.
        if (lengthSquared == 0) return point.DistanceTo(a);
        // The projection is clamped so the closest point stays on the segment. For a=(0,0),
        // b=(10,0) and point (15,3), t is 1.5, clamped to 1, so the distance is √34 ≈ 5.83.
        var t = Math.Clamp(((point.X - a.X) * ab.X + (point.Y - a.Y) * ab.Y) / lengthSquared, 0, 1);
        return point.DistanceTo(a + ab * t);
    }

    private static IEnumerable<double> QuadraticExtrema(double p0, double c, double p1)
    {
        var denominator = p0 - 2 * c + p1;
        // A zero denominator makes the derivative constant on this axis, so there is no interior
        // turning point.
        if (denominator == 0) yield break;
        var t = (p0 - c) / denominator;
        // The bounds are strict because the end points are already included.
        if (t is > 0 and < 1) yield return t;
    }

    private static IEnumerable<double> CubicExtrema(double p0, double c1, double c2, double p1)
    {
        // B'(t) = 3(A·t² + B·t + C).
        var a = c1 - p0;
        var b = c2 - c1;
        var c = p1 - c2;
        // Expanding the derivative gives (a−2b+c)t² + 2(b−a)t + a, which supplies these
        // coefficients.
        var a2 = a - 2 * b + c;
        var b2 = 2 * (b - a);
        var c2t = a;
        var roots = new List<double>(2);
        // A near-zero leading term leaves a linear equation with at most one root.
        if (Math.Abs(a2) < 1e-12)
        {
            if (Math.Abs(b2) > 1e-12) roots.Add(-c2t / b2);
        }
        else
        {
            var discriminant = b2 * b2 - 4 * a2 * c2t;
            // A negative discriminant means the axis is monotonic. A double root adds the same t
            // twice, which is harmless.
            if (discriminant >= 0)
            {
                var root = Math.Sqrt(discriminant);
                roots.Add((-b2 + root) / (2 * a2));
                roots.Add((-b2 - root) / (2 * a2));
            }
        }

        return roots.Where(t => t is > 0 and < 1);
    }
}
