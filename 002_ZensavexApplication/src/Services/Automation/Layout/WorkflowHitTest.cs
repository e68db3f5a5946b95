using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Layout;

/// <summary>
/// Hit-testing for the editor canvas: port discs, then node bodies, edge label boxes, the edge
/// curves, then loop bodies — in that priority.
/// </summary>
public static class WorkflowHitTest
{
    /// <summary>Hit radius around an output-port dot.</summary>
    public const double PortHitRadius = 9;

    /// <summary>
    /// The topmost thing under <paramref name="world"/>, or <see cref="WorkflowHit.None"/>.
    /// <paramref name="tolerance"/> is the edge-curve pick slop in world units (the screen pixel
    /// width divided by the zoom).
    /// <paramref name="portsLive"/> gates whether output-port discs are hit-testable. Default
    /// <c>false</c>; callers pass <c>true</c> only while something is actually connectable.
    /// </summary>
    public static WorkflowHit At(WorkflowScene scene, WorkflowPoint world, double tolerance, bool portsLive = false)
    {
        ArgumentNullException.ThrowIfNull(scene);

        if (portsLive)
        {
            // Nodes are scanned from the last to the first, so the node drawn last, which is the
            // one on top, wins when discs overlap.
            for (var i = scene.Nodes.Length - 1; i >= 0; i--)
            {
                if (scene.Nodes[i].HasOut && world.DistanceTo(scene.Nodes[i].Out) <= PortHitRadius)
                    return WorkflowHit.ForPort(scene.Nodes[i].Id);
            }
        }

        for (var i = scene.Nodes.Length - 1; i >= 0; i--)
        {
            if (scene.Nodes[i].Bounds.Contains(world)) return WorkflowHit.ForNode(scene.Nodes[i].Id);
        }

        for (var i = scene.Edges.Length - 1; i >= 0; i--)
        {
            if (scene.Edges[i].LabelBox.Contains(world)) return WorkflowHit.ForEdge(scene.Edges[i].Edge);
        }

        // Edge curves do not take the first hit: the nearest curve within tolerance wins, and the
        // label boxes above take priority over any curve.
        WorkflowSceneEdge? pick = null;
        var pickDistance = double.PositiveInfinity;
        foreach (var edge in scene.Edges)
        {
            var d = DistanceTo(edge, world);
            // With <= a later edge at an equal distance replaces an earlier one, matching the
            // top-down order of the loops above. A negative tolerance rejects every curve.
            if (d <= tolerance && d <= pickDistance)
            {
                pick = edge;
                pickDistance = d;
            }
        }

        if (pick is not null) return WorkflowHit.ForEdge(pick.Edge);

        // Loops come last, so a node or edge drawn inside a loop body is always picked before the
        // loop itself.
        WorkflowSceneLoop? hitLoop = null;
        foreach (var loop in scene.Loops)
        {
            // Stacked or nested loops: the tightest one wins.
            if (loop.Bounds.Contains(world))
                if (hitLoop is null || Area(loop.Bounds) <= Area(hitLoop.Bounds))
                    hitLoop = loop;
        }

        return hitLoop is not null ? WorkflowHit.ForLoop(hitLoop.Id) : WorkflowHit.None;
    }

    /// <summary>The distance from <paramref name="point"/> to the nearest part of the edge curve.</summary>
    public static double DistanceTo(WorkflowSceneEdge edge, WorkflowPoint point)
    {
        ArgumentNullException.ThrowIfNull(edge);

        var best = double.PositiveInfinity;
        WorkflowPoint? previous = null;
        foreach (var p in WorkflowPathMath.Flatten(edge.Start, edge.Segments))
        {
            // The first sampled point has no segment before it, so its own distance is used. An
            // edge with no segments therefore measures to its start point alone.
            best = Math.Min(best, previous is not { } a ? point.DistanceTo(p) : WorkflowPathMath.SegmentDistance(a, p, point));
            previous = p;
        }

        // This distance is to the sampled polyline, not the true curve. On a bend it can differ
        // from the curve by the sampling error.
        return best;
    }

    private static double Area(WorkflowRect rect) => rect.Width * rect.Height;
}
