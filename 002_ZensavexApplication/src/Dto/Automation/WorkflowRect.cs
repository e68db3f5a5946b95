using System.Globalization;

namespace Zensavex.Application.Dto.Automation;

/// <summary>An axis-aligned rectangle in design-surface units.</summary>
/// <remarks>
/// <para>Application cannot depend on <c>System.Drawing</c>, which is there for the desktop host
/// rather than this layer, and the hosts are free to convert to whatever they use.</para>
/// </remarks>
public readonly record struct WorkflowRect(double X, double Y, double Width, double Height)
{
    /// <summary>The rectangle the selection reported when nothing has been measured yet.</summary>
    /// <remarks><see cref="IsEmpty"/>, <see cref="Contains"/> and <see cref="Intersects"/> treat
    /// this zero rectangle as empty.</remarks>
    public static WorkflowRect Empty => default;

    /// <summary>The right edge, <c>X + Width</c>.</summary>
    public double Right => X + Width;

    /// <summary>The bottom edge, <c>Y + Height</c>.</summary>
    public double Bottom => Y + Height;

    /// <summary>The centre.</summary>
    public WorkflowPoint Centre => new(X + (Width / 2d), Y + (Height / 2d));

    /// <summary>True when the rectangle has neither width nor height, which is how <see cref="Contains"/> and
    /// <see cref="Intersects"/> treat a zero rectangle.</summary>
    /// <remarks>
    /// A zero rectangle stands for "nothing measured yet", and treating that as a point at the
    /// origin would make "nothing is there" answer "something is".
    /// </remarks>
    public bool IsEmpty => Width <= 0d && Height <= 0d;

    /// <summary>The rectangle spanned by two corners, whichever way round they are given.</summary>
    public static WorkflowRect FromCorners(WorkflowPoint a, WorkflowPoint b)
    {
        // Taking the minimum and maximum per axis keeps Width and Height non-negative whichever
        // corner is given first: (5,1) and (2,4) give X 2, Y 1, size 3x3.
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        return new WorkflowRect(x, y, Math.Max(a.X, b.X) - x, Math.Max(a.Y, b.Y) - y);
    }

    /// <summary>True when the point lies inside the rectangle, edges included.</summary>
    public bool Contains(WorkflowPoint point) =>
        !IsEmpty && point.X >= X && point.X <= Right && point.Y >= Y && point.Y <= Bottom;

    /// <summary>True when the two rectangles overlap, edges included.</summary>
    public bool Intersects(WorkflowRect other) =>
        !IsEmpty && !other.IsEmpty
        && X <= other.Right && other.X <= Right && Y <= other.Bottom && other.Y <= Bottom;

    /// <summary>The smallest rectangle containing both; an empty rectangle contributes nothing.</summary>
    public WorkflowRect Union(WorkflowRect other)
    {
        // An empty rectangle must not pull the union towards the origin; without this, unioning
        // (10,10 5x5) with Empty would give (0,0 15x15).
        if (other.IsEmpty)
        {
            return this;
        }

        // Both checks come before the min/max arithmetic, so a union of two empty rectangles
        // returns this one unchanged.
        if (IsEmpty)
        {
            return other;
        }

        // The extent is measured from the new corner, so (0,0 2x2) with (5,5 1x1) gives (0,0 6x6).
        var x = Math.Min(X, other.X);
        var y = Math.Min(Y, other.Y);
        return new WorkflowRect(
            x,
            y,
            Math.Max(Right, other.Right) - x,
            Math.Max(Bottom, other.Bottom) - y);
    }

    /// <summary>Grows (or, with negative amounts, shrinks) the rectangle, each edge by its own amount.</summary>
    public WorkflowRect Inflate(double left, double top, double right, double bottom) =>
        new(X - left, Y - top, Width + left + right, Height + top + bottom);

    /// <summary>Invariant culture, like <see cref="WorkflowPoint.ToString"/>: and reads as a
    /// position followed by a size.</summary>
    public override string ToString() =>
        $"{X.ToString(CultureInfo.InvariantCulture)},{Y.ToString(CultureInfo.InvariantCulture)}"
        + $" {Width.ToString(CultureInfo.InvariantCulture)}x{Height.ToString(CultureInfo.InvariantCulture)}";
}
