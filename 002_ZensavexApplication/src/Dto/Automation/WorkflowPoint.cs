using System.Globalization;

namespace Zensavex.Application.Dto.Automation;

/// <summary>A position in design-surface units.</summary>
/// <remarks>
/// <para>Not <c>System.Drawing.PointF</c>, and not <c>Avalonia.Point</c>, for one reason: this
/// lives in the Application layer, and Application has no surface to draw on. The hosts are
/// free to convert to whatever they use, exactly as <see cref="WorkflowRect"/> says.</para>
/// </remarks>
public readonly record struct WorkflowPoint(double X, double Y)
{
    /// <summary>
    /// Adds componentwise, so an offset can be applied to a position: (10,5) + (2,-1) gives (12,4).
    /// </summary>
    public static WorkflowPoint operator +(WorkflowPoint a, WorkflowPoint b) => new(a.X + b.X, a.Y + b.Y);

    /// <summary>
    /// Subtracting a from b gives the vector from b to a; DistanceTo relies on this order, though
    /// its length is the same either way.
    /// </summary>
    public static WorkflowPoint operator -(WorkflowPoint a, WorkflowPoint b) => new(a.X - b.X, a.Y - b.Y);

    /// <summary>
    /// Scales both coordinates by the same factor, so (2,3) * 1.5 gives (3,4.5); a negative factor
    /// mirrors the point through the origin.
    /// </summary>
    public static WorkflowPoint operator *(WorkflowPoint a, double k) => new(a.X * k, a.Y * k);

    /// <summary>The distance from the origin.</summary>
    /// <remarks>Straight-line, not Manhattan, so a diagonal distance is not mistaken for a longer one.</remarks>
    public double Length => Math.Sqrt((X * X) + (Y * Y));

    /// <summary>Distance to another point.</summary>
    public double DistanceTo(WorkflowPoint other) => (other - this).Length;

    /// <summary>Invariant culture. Text produced on one machine may be read on another, where a
    /// locale that writes a comma for a decimal point would corrupt a SECOND number.</summary>
    public override string ToString() =>
        $"{X.ToString(CultureInfo.InvariantCulture)},{Y.ToString(CultureInfo.InvariantCulture)}";
}
