using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Layout;

/// <summary>Routes the data links between a workflow's stages as paths that dip below the graph, so a link never cuts across a stage.</summary>
public static class WorkflowDataLinkRouter
{
    /// <summary>How far either end of a link sits from the middle of its stage's bottom edge.</summary>
    public const double EndOffset = 16;

    /// <summary>How far a short link dips below the lower of its two stages.</summary>
    public const double BaseDip = 40;

    /// <summary>How far a long link's dip may widen past <see cref="BaseDip"/>.</summary>
    /// <remarks>
    /// <para>So a link across the graph stays a dip, not a span as deep as it is wide.</para>
    /// </remarks>
    public const double MaxSpreadDip = 140;

    /// <summary>How the distance a link spans grows its dip.</summary>
    public const double SpreadDivisor = 6;

    /// <summary>How much each of three dips stacked on one another deepens their apexes.</summary>
    /// <remarks>So two links headed for the same stage's slots keep apart where they all turn back up.</remarks>
    public const double StaggerDip = 12;

    /// <summary>How long the stub under a label's anchor is.</summary>
    /// <remarks>Short: the anchor is the curve's own midpoint, and the stub joins the label to the line it names.</remarks>
    public const double LabelGap = 3;

    /// <summary>The clearance a label keeps from every label already placed.</summary>
    public const double LabelSpacing = 2;

    /// <summary>How many times the writer slides a label down before keeping it where it is.</summary>
    public const int MaxLabelMoves = 8;

    /// <summary>The path every link in <paramref name="links"/> takes through <paramref name="scene"/>'s stages.</summary>
    /// <remarks>A link whose stage is not on the scene is skipped.</remarks>
    public static ImmutableArray<WorkflowDataLinkPath> Route(WorkflowScene scene, ImmutableArray<WorkflowDataLink> links)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (links.IsDefaultOrEmpty)
        {
            return [];
        }

        var builder = ImmutableArray.CreateBuilder<WorkflowDataLinkPath>(links.Length);

        // One link's label box per label already placed.
        var taken = new List<WorkflowRect>(links.Length);
        // Links are laid out in order, and each label only avoids the labels placed before it, so
        // an earlier link keeps its label where the curve puts it.
        for (var i = 0; i < links.Length; i++)
        {
            var link = links[i];
            if (scene.FindNode(link.From) is not { } from || scene.FindNode(link.To) is not { } to)
            {
                continue;
            }

            // The index passed is the link's place in the input, skipped links included, so a
            // link's stagger does not change when another link's stage leaves the scene.
            var path = Parted(PathOf(link, i, from.Bounds, to.Bounds), taken);
            builder.Add(path);
            taken.Add(LabelBox(path.LabelAnchor, link.Label));
        }

        return builder.ToImmutable();
    }

    /// <summary>The same path with its label pushed down just far enough to clear every label in <paramref name="placed"/>.</summary>
    /// <remarks>
    /// <para>The label goes down by its own height plus <see cref="LabelSpacing"/> at a time, at most <see cref="MaxLabelMoves"/> times.</para>
    /// </remarks>
    internal static WorkflowDataLinkPath Parted(WorkflowDataLinkPath path, IReadOnlyList<WorkflowRect> placed)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(placed);
        var label = path.Link.Label;
        var (_, height) = WorkflowEdgeRouter.LabelSize(label);
        var anchor = path.LabelAnchor;
        // After MaxLabelMoves tries the label stays at its last position even if it still
        // overlaps; with a 14-point label the eighth move leaves it 128 points lower.
        for (var moves = 0; moves < MaxLabelMoves && Touches(LabelBox(anchor, label)); moves++)
        {
            anchor = new(anchor.X, anchor.Y + height + LabelSpacing);
        }

        // An unmoved label returns the same instance, so callers can compare by reference.
        return anchor == path.LabelAnchor ? path : path with
        {
            LabelAnchor = anchor,
            Bounds = CurveBox(path.Start, path.End, path.Lowest).Union(LabelBox(anchor, label)),
        };

        bool Touches(WorkflowRect box)
        {
            foreach (var other in placed)
            {
                if (box.Intersects(other))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>The path of <paramref name="link"/>, given the bounds of its two stages and its place in the graph.</summary>
    /// <param name="link">The link.</param>
    /// <param name="index">Its position among the links the canvas draws, so two that share their ends do not lie where the same dip would put them.</param>
    /// <param name="from">The upstream stage.</param>
    /// <param name="to">The downstream stage.</param>
    public static WorkflowDataLinkPath PathOf(WorkflowDataLink link, int index, WorkflowRect from, WorkflowRect to)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // The outgoing end sits right of centre and the incoming end left of it, so a stage's
        // incoming and outgoing links leave its bottom apart.
        var start = new WorkflowPoint(from.X + from.Width / 2 + EndOffset, from.Bottom);
        var end = new WorkflowPoint(to.X + to.Width / 2 - EndOffset, to.Bottom);

        // For example, ends 300 points apart with index 4 dip 40 + 50 + 12 = 102 below the lower
        // stage; the spread term stops growing at 840 points apart.
        var depth = BaseDip + Math.Min(MaxSpreadDip, Math.Abs(end.X - start.X) / SpreadDivisor) + (index % 3 * StaggerDip);
        var y = Math.Max(start.Y, end.Y) + depth;
        var control1 = new WorkflowPoint(start.X, y);
        var control2 = new WorkflowPoint(end.X, y);

        // Where the control points pull the rise from this slot's own bottom toward the apex, and the fall from the apex back down to the other slot's.
        var rise = y - start.Y;
        var fall = y - end.Y;
        // For a cubic with both controls at depth y, this weighting gives the parameter of the
        // lowest point; with equal rise and fall it is 0.5, the middle.
        var apex = Math.Sqrt(rise) / (Math.Sqrt(rise) + Math.Sqrt(fall));
        var lowest = WorkflowPathMath.Cubic(start, control1, control2, end, apex);

        // A stub's worth below the lowest point, so the label reads as hanging from it rather than resting on it.
        var anchor = new WorkflowPoint(lowest.X, lowest.Y + LabelGap);
        var slide = new WorkflowPoint(0, -1);
        var bounds = CurveBox(start, end, lowest).Union(LabelBox(anchor, link.Label));
        return new(link, index, start, control1, control2, end, slide, depth, lowest, anchor, bounds);
    }

    /// <summary>The box a label on this path occupies, centered on its anchor.</summary>
    private static WorkflowRect LabelBox(WorkflowPoint anchor, string label)
    {
        var (width, height) = WorkflowEdgeRouter.LabelSize(label);
        return new(anchor.X - width / 2, anchor.Y, width, height);
    }

    /// <summary>The bounding box of the curve through <paramref name="start"/>, <paramref name="lowest"/> and <paramref name="end"/>.</summary>
    private static WorkflowRect CurveBox(WorkflowPoint start, WorkflowPoint end, WorkflowPoint lowest)
    {
        var transverse = Math.Min(start.Y, end.Y);
        // The height runs from the higher end down to the lowest point, so the box covers the
        // whole dip but not the label below it.
        return new(Math.Min(start.X, end.X), transverse, Math.Abs(end.X - start.X), lowest.Y - transverse);
    }
}
