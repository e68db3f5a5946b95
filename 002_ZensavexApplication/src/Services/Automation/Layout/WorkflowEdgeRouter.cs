using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Layout;

///<summary>
/// Routes workflow edges: a flow edge as a single curve, a back or failure edge along a lane above or
/// below the cards, every lane corner rounded.
///</summary>
public static class WorkflowEdgeRouter
{
    /// <summary>The horizontal output stub, in pixels.</summary>
    public const double Stub = 18.0;

    /// <summary>The turn radius, in pixels — large enough to read, small enough to stay round.</summary>
    public const double CornerRadius = 14.0;

    /// <summary>The clearance a lane keeps above or below any body it passes.</summary>
    public const double LaneGap = 34.0;

    /// <summary>The clear room between two lanes on neighbouring lines.</summary>
    public const double LaneStep = 20.0;

    /// <summary>The daylight kept between a lane's run and a node it passes.</summary>
    public const double LaneClear = 8.0;

    /// <summary>The largest spacing between two lane anchors on one side of a node.</summary>
    public const double AnchorSpread = 18.0;

    /// <summary>The tension, in pixels, that keeps a straight edge from collapsing.</summary>
    public const double MinCurve = 34.0;

    /// <summary>The tension a long edge's bow is capped at, in pixels.</summary>
    public const double MaxCurve = 130.0;

    /// <summary>The bow apart between repeated flow edges on one pair of nodes, in pixels.</summary>
    public const double DuplicateBow = 18.0;

    /// <summary>The estimated width of one label character, in pixels.</summary>
    public const double LabelCharWidth = 6.4;

    /// <summary>The padding either side of a label's text, in pixels.</summary>
    public const double LabelPadding = 14.0;

    /// <summary>The height of a label capsule, in pixels.</summary>
    public const double LabelHeight = 18.0;

    /// <summary>The daylight kept between a label and any node.</summary>
    public const double LabelClearance = 2.0;

    /// <summary>The step, in pixels, of each attempt that lifts a blocked label clear.</summary>
    public const double LabelLiftStep = 6.0;

    /// <summary>How high above its edge's midpoint a label may sit before the midpoint keeps the label.</summary>
    public const double LabelMaxLift = 72.0;

    /// <summary>
    /// Used both as an absolute distance tolerance and, in OnOneLine, as a tolerance on a
    /// normalized cross product.
    /// </summary>
    private const double Epsilon = 1.0e-9;

    /// <summary>The room a vertical keeps beside the cards it passes.</summary>
    private const double ClimbClearance = 4.0;

    /// <summary>The most step revisions one leg of a lane may try.</summary>
    private const int MaxStepTries = 3;

    /// <summary>The kind a connection is drawn as, from its headline rather than its exit toggles.</summary>
    public static WorkflowSceneEdgeKind KindOf(WorkflowEdge edge)
    {
        ArgumentNullException.ThrowIfNull(edge);
        return edge.IsFailure ? WorkflowSceneEdgeKind.Failure
            : edge.IsBack ? WorkflowSceneEdgeKind.Back
            : WorkflowSceneEdgeKind.Flow;
    }

    ///<summary>
    /// The caption an edge carries: its own label, else its case value, else the key of a documented port exit
    /// when the source's mode offers more than one such exit. A failure edge without its own label carries none.
    ///</summary>
    public static string? LabelOf(WorkflowEdge edge, WorkflowNode from)
    {
        ArgumentNullException.ThrowIfNull(edge);
        ArgumentNullException.ThrowIfNull(from);
        // An explicit label wins even on a failure edge; a blank one counts as absent.
        if (!string.IsNullOrWhiteSpace(edge.Label)) return edge.Label;
        if (edge.IsFailure) return null;
        if (edge.CaseValue is { } c) return string.IsNullOrWhiteSpace(c.Value) ? null : c.Value;

        var spec = from.Spec;
        if (spec is null) return null;
        var mode = spec.ModeOf(from.Mapping);
        var exit = spec.FindExit(edge.ExitKey);
        var documented = exit ?? WorkflowNodeCatalog.FindAnyExit(edge.ExitKey);
        if (documented?.Shape != WorkflowExitShape.Port) return null;
        // An exit the mode does not list or offer is shown by its key, so an edge on an unexpected
        // port stays readable.
        if (exit is null || !exit.AppliesTo(mode)) return edge.ExitKey;
        // When the mode offers a single applicable exit, its key is left off because there is
        // nothing to tell apart.
        return spec.Exits.Count(e => e.AppliesTo(mode)) <= 1 ? null : edge.ExitKey;
    }

    ///<summary>
    /// The footprint of a label's capsule in scene pixels — shared by the placement below and
    /// the viewer's measuring pass, so the two are never re-derived apart.
    ///</summary>
    public static (double Width, double Height) LabelSize(string label)
    {
        ArgumentNullException.ThrowIfNull(label);
        // A 10-character caption is 10 × 6.4 + 14 = 78 px wide and 18 px tall.
        return (label.Length * LabelCharWidth + LabelPadding, LabelHeight);
    }

    /// <summary>Routes every connection to a concrete path, each corner rounded.</summary>
    ///<param name="nodes">The placed nodes, with their pane indices already final.</param>
    ///<param name="edges">The connections to draw, in source order.</param>
    ///<param name="loops">The document's loop bands, whose boundaries a corridor is kept clear of.</param>
    public static ImmutableArray<WorkflowSceneEdge> Route(IReadOnlyList<WorkflowSceneNode> nodes, IReadOnlyList<WorkflowEdge> edges, IReadOnlyList<WorkflowLoop> loops) =>
        RouteAndFrame(nodes, edges, loops).Edges;

    ///<summary>
    /// Routes every connection and frames every loop: the lanes are extended, allocated and spread first,
    /// then every edge gets its path, and the captions are placed last.
    ///</summary>
    internal static Routing RouteAndFrame(IReadOnlyList<WorkflowSceneNode> nodes, IReadOnlyList<WorkflowEdge> edges, IReadOnlyList<WorkflowLoop> loops)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(edges);
        ArgumentNullException.ThrowIfNull(loops);

        var byId = new Dictionary<string, WorkflowSceneNode>(StringComparer.Ordinal);
        // On a duplicate id the first node wins; later ones are still obstacles in nodes but
        // cannot be an edge end.
        foreach (var node in nodes) byId.TryAdd(node.Id, node);

        var lanes = new List<Lane>();
        var resolved = new List<(WorkflowEdge Edge, WorkflowSceneNode From, WorkflowSceneNode To, Lane? Lane)>();
        foreach (var edge in edges)
        {
            // An edge naming a node that was not placed is dropped entirely, so the result can
            // hold fewer edges than the input.
            if (!byId.TryGetValue(edge.From, out var from) || !byId.TryGetValue(edge.To, out var to)) continue;
            var kind = KindOf(edge);
            Lane? lane = null;
            // A self-loop is routed on a lane even when its kind is Flow; it takes the top side,
            // since only a failure goes to the bottom.
            if (kind is WorkflowSceneEdgeKind.Back or WorkflowSceneEdgeKind.Failure || ReferenceEquals(from, to))
            {
                lane = new(edge, kind, kind == WorkflowSceneEdgeKind.Failure ? LaneSide.Bottom : LaneSide.Top, from, to);
                lanes.Add(lane);
            }

            resolved.Add((edge, from, to, lane));
        }

        // Touches is built before Extend because each lane's anchor window depends on how many
        // lane ends share its node's side.
        var touches = Touches(lanes);
        foreach (var lane in lanes) Extend(lane, touches, nodes);
        // Frames must exist before Allocate so that lanes a loop owns are placed first and other
        // lanes can avoid finished frames.
        var framed = Frames(loops, byId, lanes);
        Allocate(lanes, nodes, framed);
        // Spread runs only after Allocate because the fan-off order reads each lane's steps, climb
        // and run height, which are set during placement.
        foreach (var (key, side) in touches) Spread(key, side);

        var duplicates = new Dictionary<(string, string), int>();
        var paths = new WorkflowSceneEdge[resolved.Count];
        for (var index = 0; index < resolved.Count; index++)
        {
            var (edge, from, to, lane) = resolved[index];
            var label = LabelOf(edge, from.Node);
            if (lane is not null)
            {
                paths[index] = LaneRoute(lane, label);
                continue;
            }

            // Flow edges on the same pair fan their own bows, one each way, so two connections
            // between the same nodes never draw the same curve.
            var pair = (edge.From, edge.To);
            var order = duplicates.GetValueOrDefault(pair);
            duplicates[pair] = order + 1;
            paths[index] = FlowRoute(edge, from, to, order, label);
        }

        // Captions whose anchor sits on a node are placed first, then the rest, in source order,
        // each kept clear of the captions already placed.
        var pills = new List<WorkflowRect>();
        // Captions already overlapping a node at their anchor sort first (key 0) so they get the
        // first pick of clear room; null captions go last and are passed through unchanged.
        foreach (var index in Enumerable.Range(0, paths.Length)
            .OrderBy(i => paths[i].Label is null || IsFreeOfNodes(LabelBox(paths[i].LabelAnchor, paths[i].Label!), nodes) ? 1 : 0)
            .ThenBy(i => paths[i].Edge.From, StringComparer.Ordinal)
            .ThenBy(i => paths[i].Edge.Slot, StringComparer.Ordinal)
            .ThenBy(i => i))
        {
            paths[index] = PlaceLabel(paths[index], nodes, pills);
            if (paths[index].Label is not null) pills.Add(paths[index].LabelBox);
        }

        // Obstacle is non-null here because Allocate's final Settle frames every frame once all
        // lanes are placed, and Settle also runs before the loop when there are no lanes.
        return new Routing([.. paths], [.. framed.Select(f => new LoopFrame(f.Loop, f.Obstacle!.Value, f.TitleBand))]);
    }

    /// <summary>Keeps an edge's caption off every node and every placed caption.</summary>
    ///<remarks>
    /// The midpoint comes first when clear; otherwise the first clear point of <see cref="LabelFallbacks" />
    /// along the path, then the first clear lift straight up from the midpoint, and failing all of them the
    /// midpoint itself.
    ///</remarks>
    private static WorkflowSceneEdge PlaceLabel(WorkflowSceneEdge edge, IReadOnlyList<WorkflowSceneNode> nodes, List<WorkflowRect> pills)
    {
        // Only captioned edges are moved; an edge without a label keeps its computed anchor and
        // empty box.
        if (edge.Label is not { } label) return edge;

        var midpoint = edge.LabelAnchor;
        bool Clear(WorkflowPoint centre)
        {
            var box = LabelBox(centre, label);
            return IsFreeOfNodes(box, nodes)
                && !pills.Exists(p => box.Inflate(LabelClearance, LabelClearance, LabelClearance, LabelClearance).Intersects(p));
        }

        // The first free lift, stepping up from the midpoint, or null when none within the cap is free.
        WorkflowPoint? TallestFreeSpot()
        {
            // The epsilon lets the last step land exactly on LabelMaxLift despite accumulated
            // rounding: with 6 px steps the lifts tried are 6, 12 … 72.
            for (var lift = LabelLiftStep; lift <= LabelMaxLift + Epsilon; lift += LabelLiftStep)
            {
                var up = new WorkflowPoint(midpoint.X, midpoint.Y - lift);
                if (Clear(up)) return up;
            }

            return null;
        }

        var anchor = midpoint;
        if (!Clear(midpoint))
        {
            // The fallbacks are fractions of the whole path, tried in the order 0.35, 0.65, 0.2,
            // 0.8, before any vertical lift.
            anchor = LabelFallbacks.Select(f => WorkflowPathMath.PointAt(edge.Start, edge.Segments, f))
                .Where(Clear)
                .Select(p => (WorkflowPoint?)p).FirstOrDefault() ?? TallestFreeSpot() ?? midpoint;
        }

        return edge with { LabelAnchor = anchor, LabelBox = LabelBox(anchor, label) };
    }

    private static WorkflowRect LabelBox(WorkflowPoint centre, string label)
    {
        var (width, height) = LabelSize(label);
        return new(centre.X - width / 2, centre.Y - height / 2, width, height);
    }

    private static bool IsFreeOfNodes(WorkflowRect pill, IReadOnlyList<WorkflowSceneNode> nodes)
    {
        var box = pill.Inflate(LabelClearance, LabelClearance, LabelClearance, LabelClearance);
        return !nodes.Any(n => box.Intersects(n.Bounds));
    }

    /// <summary>A flow connection: a cubic from the source's output to the target's input, a horizontal tension away from each
    /// node, its bow parted only for repeated edges on the same pair.</summary>
    ///<remarks>
    /// The order-zero bow is zero, so a first connection between two elements on one altitude
    /// draws a straight curve.
    /// </remarks>
    private static WorkflowSceneEdge FlowRoute(WorkflowEdge edge, WorkflowSceneNode from, WorkflowSceneNode to, int order, string? label)
    {
        var start = from.Out;
        var end = to.In;

        // Tension is half-ish the Manhattan distance, clamped: a 120 px run plus a 24 px rise
        // gives 144 / 2.4 = 60; a 10 px hop is lifted to 34, a 600 px span capped at 130.
        var tension = Math.Clamp((Math.Abs(end.X - start.X) + Math.Abs(end.Y - start.Y)) / 2.4, MinCurve, MaxCurve);
        // Orders 0, 1, 2, 3, 4 give bows 0, +18, -18, +36, -36, so the first edge stays unbowed
        // and later ones alternate sides at growing distance.
        var bow = DuplicateBow * (order % 2 == 1 ? (order + 1) / 2 : -(order / 2));

        var c1 = new WorkflowPoint(start.X + tension, start.Y + bow);
        var c2 = new WorkflowPoint(end.X - tension, end.Y + bow);

        // The arrow direction is taken from the second control point, so it matches the curve's
        // final tangent; with tension at least MinCurve the vector is never zero.
        var normal = end - c2;

        return new(
            edge,
            WorkflowSceneEdgeKind.Flow,
            start,
            [WorkflowSceneSegment.Cubic(c1, c2, end)],
            end,
            normal * (1.0 / normal.Length),
            label,
            WorkflowPathMath.Cubic(start, c1, c2, end, 0.5),
            null,
            WorkflowRect.Empty,
            WorkflowRect.Empty);
    }

    // MARK: - Lanes

    /// <summary>The lane ends on each side of each node: every lane's target, and a bottom lane's source as well.</summary>
    private static Dictionary<SideKey, List<Touch>> Touches(List<Lane> lanes)
    {
        var sides = new Dictionary<SideKey, List<Touch>>();
        void Add(SideKey key, Touch touch) =>
            (sides.ContainsKey(key) ? sides[key] : sides[key] = []).Add(touch);

        foreach (var lane in lanes)
        {
            // A top lane's source end leaves from the output port and never takes an anchor on the
            // source's top side; only bottom lanes add a start touch.
            if (lane.Side == LaneSide.Bottom) Add(new(lane.From, LaneSide.Bottom), new(lane, true));
            Add(new(lane.To, lane.Side), new(lane, false));
        }

        return sides;
    }

    /// <summary>The column a top lane climbs: a <see cref="Stub" /> right of the source's output, moved right of every card
    /// standing between the source's output row and the lane's run.</summary>
    private static double ClimbOf(WorkflowSceneNode from, double runY, IReadOnlyList<WorkflowSceneNode> nodes)
    {
        var from_bottom = from.Out.Y;
        var low = from.Out.X + Stub;
        var climb = low;
        // The pass count bounds the search at one more than the number of nodes, since each pass
        // moves the climb past at least one further card.
        for (var pass = 0; pass <= nodes.Count; pass++)
        {
            // Everything this climb could have to pass, from the output stub's own height up to the lane's.
            var range = climb;
            // A card blocks the climb only when it lies vertically between the lane's run and the
            // output row and horizontally within ClimbClearance of the column.
            var blockers = nodes.Where(n => !ReferenceEquals(n, from)
                && n.Bounds.Y < from_bottom && n.Bounds.Bottom > runY
                && n.Bounds.X - ClimbClearance <= range && range <= n.Bounds.Right + ClimbClearance).ToList();
            if (blockers.Count == 0) return climb;

            var next = blockers.Max(n => n.Bounds.Right) + Stub;

            // A climb whose stub would run into a card on the source's own row falls back to the bare stub.
            if (nodes.Any(n => !ReferenceEquals(n, from) && n.Bounds.Y <= from_bottom && from_bottom <= n.Bounds.Bottom
                && n.Bounds.X < next && from.Out.X < n.Bounds.Right))
                return low;

            climb = next;
        }

        // No fixed point within the pass bound: the bare stub.
        return low;
    }

    // MARK: - Joining the nodes

    /// <summary>The spacing of the anchors on one side of a node: at most <see cref="AnchorSpread" />, and narrow enough
    /// that every anchor fits the node; zero for a single anchor.</summary>
    private static double Spacing(SideKey key, int count) =>
        count < 2 ? 0 : Math.Min(AnchorSpread, key.Node.Bounds.Width / (count + 1));

    /// <summary>How far the outermost lane on <paramref name="key" />'s side sits from its centre.</summary>
    private static double MaxOffset(SideKey key, Dictionary<SideKey, List<Touch>> sides)
    {
        var count = sides.TryGetValue(key, out var touches) ? touches.Count : 0;
        // For 3 ends at spacing 18 the outermost sits (3 - 1) / 2 × 18 = 18 from the centre; for
        // one end the offset is 0.
        return (count - 1) / 2.0 * Spacing(key, count);
    }

    /// <summary>Sets a lane's anchor windows — the target's, and a bottom lane's source — or a top lane's climb, and the
    /// extent its run covers before it is allocated.</summary>
    private static void Extend(Lane lane, Dictionary<SideKey, List<Touch>> sides, IReadOnlyList<WorkflowSceneNode> nodes)
    {
        var centre = Centre(lane.To);
        var extent = MaxOffset(new(lane.To, lane.Side), sides);
        (lane.TargetLeft, lane.TargetRight) = (centre - extent, centre + extent);

        // A top lane's climb is first estimated against its start height; Place later widens it
        // against the run height it settles on.
        if (lane.IsTop) lane.ClimbX = ClimbOf(lane.From, StartHeight(lane), nodes);
        else
        {
            var source = Centre(lane.From);
            var sourceExtent = MaxOffset(new(lane.From, LaneSide.Bottom), sides);
            (lane.SourceLeft, lane.SourceRight) = (source - sourceExtent, source + sourceExtent);
        }

        // Until a lane is allocated its run is estimated from its windows and its climb, without any step.
        (lane.Left, lane.Right) = Extent(lane, lane.ClimbX, null, null);
    }

    /// <summary>The horizontal extent a lane's run covers: the climb column of a top lane, or a bottom lane's source step
    /// column or source window, joined with the target step column or the target window.</summary>
    private static (double Left, double Right) Extent(Lane lane, double climb, Step? source, Step? target)
    {
        double left, right;
        if (lane.IsTop)
        {
            left = right = climb;
        }
        else if (source is { } s)
        {
            left = right = s.Column;
        }
        else
        {
            left = lane.SourceLeft;
            right = lane.SourceRight;
        }

        var (targetLeft, targetRight) = target is { } t ? (t.Column, t.Column) : (lane.TargetLeft, lane.TargetRight);
        return (Math.Min(left, targetLeft), Math.Max(right, targetRight));
    }

    /// <summary>One frame per loop with at least one placed member: the members' bounding box and the top lanes that run
    /// between two of its members.</summary>
    private static List<Frame> Frames(IReadOnlyList<WorkflowLoop> loops, Dictionary<string, WorkflowSceneNode> byId, List<Lane> lanes)
    {
        var frames = new List<Frame>();
        foreach (var loop in loops)
        {
            var members = new HashSet<string>(loop.Members.Where(byId.ContainsKey), StringComparer.Ordinal);
            if (members.Count == 0) continue;
            var box = members.Aggregate(WorkflowRect.Empty, (b, id) => b.Union(byId[id].Bounds));
            frames.Add(new(loop, members, box, lanes.Where(l => Frame.Owns(members, l)).ToList()));
        }

        return frames;
    }

    /// <summary>Places every lane, top lanes before bottom lanes, and frames every loop once the lanes it owns are placed.
    /// Within a side, lanes a loop owns go first, then narrow before wide, then in source order.</summary>
    private static void Allocate(List<Lane> lanes, IReadOnlyList<WorkflowSceneNode> nodes, List<Frame> frames)
    {
        var final = false;
        // Settle is idempotent after the final framing; the final flag keeps later calls from
        // reframing and overwriting the frames.
        void Settle()
        {
            if (final) return;
            // TrueForAll is true on an empty list, so with no loops the final framing runs at once
            // with empty inputs.
            if (frames.TrueForAll(f => f.IsComplete))
            {
                // Every lane is placed: all frames are framed together, once.
                var areas = WorkflowSceneBuilder.FramesAround([.. frames.Select(f => f.Core())], [.. frames.Select(f => f.Members)], nodes);
                for (var i = 0; i < frames.Count; i++)
                {
                    frames[i].Obstacle = areas[i].Bounds;
                    frames[i].TitleBand = areas[i].TitleBand;
                }

                final = true;
                return;
            }

            // Until then a frame whose own lanes are all placed takes a provisional obstacle.
            foreach (var frame in frames.Where(f => f.Obstacle is null && f.IsComplete))
                frame.Obstacle = WorkflowSceneBuilder.FramesAround([frame.Core()], [frame.Members], nodes)[0].Bounds;
        }

        Settle();

        foreach (var side in new[] { LaneSide.Top, LaneSide.Bottom })
        {
            var allocated = new List<Lane>();
            // Width is the pre-allocation estimate from Extend; narrow lanes placed first take the
            // lines nearest the cards.
            foreach (var lane in lanes.Where(l => l.Side == side)
                .OrderBy(l => frames.Any(f => f.Owns(l)) ? 0 : 1)
                .ThenBy(l => l.Width)
                .ThenBy(l => l.Edge.From, StringComparer.Ordinal)
                .ThenBy(l => l.Edge.Slot, StringComparer.Ordinal)
                .ToList())
            {
                Place(lane, nodes, frames, allocated);
                lane.IsAllocated = true;
                allocated.Add(lane);
                Settle();
            }
        }
    }

    /// <summary>Settles one lane's <see cref="Lane.Left"/>/<see cref="Lane.Right"/> and <see cref="Lane.Y"/> against the nodes,
    /// frames and lanes it would run beside, then (for a top lane) its climb, and a step for either leg a card stands in.</summary>
    private static void Place(Lane lane, IReadOnlyList<WorkflowSceneNode> nodes, List<Frame> frames, List<Lane> allocated)
    {
        // A lane never avoids the frame of a loop that owns it, since its run is part of that
        // frame's core.
        var containment = frames.Where(f => f.Obstacle is not null && !f.Owns(lane)).Select(f => f.Obstacle!.Value).ToList();
        var climb = lane.IsTop ? lane.From.Out.X + Stub : 0;
        Step? source = null, target = null;
        var sourceTries = 0;
        var targetTries = 0;
        double y = 0, left = 0, right = 0;
        // The pass cap guarantees termination even if climb and step revisions keep alternating.
        for (var pass = 0; pass < 8 * (nodes.Count + 2); pass++)
        {
            (left, right) = Extent(lane, climb, source, target);
            y = Height(lane, left, right, nodes, containment, allocated);
            // Climb only ever grows, so this branch cannot repeat forever for one run height.
            if (lane.IsTop && ClimbOf(lane.From, y, nodes) is var wider && wider > climb)
            {
                climb = wider;
                continue;
            }

            // Either leg may need its own step around a card between its node and the run; the source leg of a
            // bottom lane is revised first.
            if (!lane.IsTop && Revise(ref source, ref sourceTries, SourceLeg(lane, target), y, nodes)) continue;
            if (Revise(ref target, ref targetTries, TargetLeg(lane, climb, source), y, nodes)) continue;
            break;
        }

        // The lane's fields are assigned once, after the final run is settled.
        (lane.Y, lane.Left, lane.Right) = (y, left, right);
        (lane.ClimbX, lane.SourceStep, lane.TargetStep) = (climb, source, target);
    }

    /// <summary>The lane's run height: a lane gap beyond its endpoints, moved past every card its extent would run into,
    /// out of every frame it would cross, and off the line of every allocated lane beside it.</summary>
    private static double Height(Lane lane, double left, double right, IReadOnlyList<WorkflowSceneNode> nodes, List<WorkflowRect> frames, List<Lane> allocated)
    {
        var upward = lane.IsTop;
        var candidate = StartHeight(lane);
        // Cards, frames and lanes are collected once for the extent; the candidate height is then
        // pushed until no check moves it.
        var touched = nodes.Where(n => n.Bounds.X <= right && left <= n.Bounds.Right).ToList();
        var bands = frames.Where(box => box.X <= right && left <= box.Right).ToList();
        var occupied = allocated.Where(o => o.Left <= right && left <= o.Right).ToList();

        var moved = true;
        while (moved)
        {
            moved = false;
            var here = candidate;
            var blocked = touched.Where(n => n.Bounds.Y - LaneClear <= here && here <= n.Bounds.Bottom + LaneClear).ToList();
            if (blocked.Count > 0)
            {
                // Clearing to LaneGap past the blocked cards' outer edge places the run beyond
                // them, not merely outside the LaneClear band.
                candidate = upward ? blocked.Min(n => n.Bounds.Y) - LaneGap : blocked.Max(n => n.Bounds.Bottom) + LaneGap;
                moved = true;
            }

            // A run inside a frame moves out past it: above it for a top lane, below it for a bottom lane.
            foreach (var box in bands)
            {
                if (upward && candidate > box.Y - LaneStep && candidate <= box.Bottom) { candidate = box.Y - LaneStep; moved = true; }
                else if (!upward && candidate >= box.Y && candidate < box.Bottom + LaneStep) { candidate = box.Bottom + LaneStep; moved = true; }
            }

            // A run too close to an allocated lane's line moves one lane step on.
            var here2 = candidate;
            // Moving always away from the cards keeps the loop monotone, so it ends once the run
            // is clear of every close neighbour.
            if (occupied.Exists(o => Math.Abs(o.Y - here2) < LaneStep)) { candidate += upward ? -LaneStep : LaneStep; moved = true; }
        }

        return candidate;
    }

    /// <summary>The source leg of <paramref name="lane" /> at <paramref name="target" /> — its node, the source's bottom,
    /// its anchor window, and the column at the far end of the run.</summary>
    private static Leg SourceLeg(Lane lane, Step? target) => new(lane.From, lane.From.Bounds.Bottom, lane.SourceLeft, lane.SourceRight, target?.Column ?? Centre(lane.To));

    /// <summary>The target leg of <paramref name="lane" /> at <paramref name="climb" /> and <paramref name="source" /> — the descent
    /// into the target's top, or the rise into its bottom, and the column at the far end of the run.</summary>
    private static Leg TargetLeg(Lane lane, double climb, Step? source) => lane.IsTop
        ? new(lane.To, lane.To.Bounds.Y, lane.TargetLeft, lane.TargetRight, climb)
        : new(lane.To, lane.To.Bounds.Bottom, lane.TargetLeft, lane.TargetRight, source?.Column ?? Centre(lane.From));

    /// <summary>
    /// Tests one leg against the cards it passes — clear as it is, or a new step that clears it. Returns true when the step
    /// changed, so the caller runs the placement again.
    /// </summary>
    private static bool Revise(ref Step? step, ref int tries, Leg leg, double runY, IReadOnlyList<WorkflowSceneNode> nodes)
    {
        // A current step is kept while it stays clear; without a step, the leg is fine when
        // nothing blocks it.
        if (step is { } at ? IsClear(leg, at, runY, nodes) : !Blockers(leg, runY, nodes).Any()) return false;
        // A leg revises at most MaxStepTries times; past that it falls back to no step.
        var next = tries >= MaxStepTries ? null : StepOf(leg, runY, nodes);
        tries++;
        // Returning false when the step is unchanged stops Place from looping on the same
        // configuration.
        if (Nullable.Equals(next, step)) return false;
        step = next;
        return true;
    }

    /// <summary>The cards, other than the leg's own node, standing in the leg's window between its node's side and the
    /// lane's run.</summary>
    private static IEnumerable<WorkflowSceneNode> Blockers(Leg leg, double runY, IReadOnlyList<WorkflowSceneNode> nodes)
    {
        var (low, high) = (Math.Min(leg.SideY, runY), Math.Max(leg.SideY, runY));
        return nodes.Where(n => !ReferenceEquals(n, leg.Node)
            && n.Bounds.X - ClimbClearance <= leg.Right && leg.Left <= n.Bounds.Right + ClimbClearance
            && n.Bounds.Y < high && n.Bounds.Bottom > low);
    }

    /// <summary>A step around the blockers of a leg: halfway into the gap between the leg's side and the nearest blocker
    /// (at most a lane gap), on a column a <see cref="Stub" /> left or right of the blockers — first on the side the run's
    /// far end lies on. Null when no such step is clear.</summary>
    private static Step? StepOf(Leg leg, double runY, IReadOnlyList<WorkflowSceneNode> nodes)
    {
        var blockers = Blockers(leg, runY, nodes).ToList();
        if (blockers.Count == 0) return null;

        var below = runY < leg.SideY;
        // Near is the gap from the leg's own side to the closest blocker; zero or negative means
        // the blocker touches the node, and no step fits.
        var near = below ? leg.SideY - blockers.Max(n => n.Bounds.Bottom) : blockers.Min(n => n.Bounds.Y) - leg.SideY;
        if (near <= 0) return null;
        // The step sits halfway into that gap, capped at LaneGap: a 50 px gap gives a step 25 px
        // from the side, a 100 px gap gives 34.
        var height = leg.SideY + (below ? -1 : 1) * Math.Min(LaneGap, near / 2);

        var clear = blockers.Min(n => n.Bounds.X) - Stub;
        var clearEdge = blockers.Max(n => n.Bounds.Right) + Stub;
        // The side toward the run's far end is tried first, so the step does not double back
        // across the blockers.
        foreach (var column in leg.Other >= (leg.Left + leg.Right) / 2 ? new[] { clearEdge, clear } : new[] { clear, clearEdge })
        {
            var step = new Step(height, column);
            if (IsClear(leg, step, runY, nodes)) return step;
        }

        return null;
    }

    /// <summary>A step clears a leg when no card stands in its way: not in its horizontal run (between the leg's window and
    /// the step's column, at the step's height) nor up its column (from the step's height to the lane's).</summary>
    private static bool IsClear(Leg leg, Step step, double runY, IReadOnlyList<WorkflowSceneNode> nodes)
    {
        var left = Math.Min(leg.Left, step.Column);
        var right = Math.Max(leg.Right, step.Column);
        var low = Math.Min(step.Y, runY);
        var high = Math.Max(step.Y, runY);
        foreach (var n in nodes)
        {
            var box = n.Bounds;
            // Level catches a card across the step's horizontal at its height; across catches a
            // card on the step's vertical between the step and the run.
            var level = box.X - ClimbClearance <= right && left <= box.Right + ClimbClearance && box.Y - ClimbClearance <= step.Y && step.Y <= box.Bottom + ClimbClearance;
            var across = box.X - ClimbClearance <= step.Column && step.Column <= box.Right + ClimbClearance && box.Y < high && box.Bottom > low;
            if (level || across) return false;
        }

        return true;
    }

    /// <summary>Spreads the lane ends on one side of a node evenly about its centre: ends heading left first, nearest
    /// fan-off first, ends heading right after them, farthest fan-off first; ties in source order, sources before targets.</summary>
    private static void Spread(SideKey key, List<Touch> touches)
    {
        var centre = Centre(key.Node);
        var sideY = key.Side == LaneSide.Top ? key.Node.Bounds.Y : key.Node.Bounds.Bottom;

        // Ends heading left sort nearest fan-off first and ends heading right farthest first, so
        // their legs nest and never cross.
        var ordered = touches.Select(t => (t, away: OtherEnd(t) < centre, fan: Math.Abs(ReachY(t) - sideY))).OrderBy(t => t.away ? 0 : 1)
            .ThenBy(t => t.away ? t.fan : -t.fan).ThenBy(t => t.t.Lane.Edge.From, StringComparer.Ordinal)
            .ThenBy(t => t.t.Lane.Edge.Slot, StringComparer.Ordinal).ThenBy(t => t.t.IsStart ? 0 : 1)
            .Select(t => t.t).ToList();

        // A single end sits on the centre, two a spacing apart either side of it, and so on.
        var spacing = Spacing(key, ordered.Count);
        for (var index = 0; index < ordered.Count; index++)
        {
            // For four ends at spacing 18 the offsets are -27, -9, +9, +27 about the centre.
            var anchor = centre + (index - (ordered.Count - 1) / 2.0) * spacing;
            if (ordered[index].IsStart) ordered[index].Lane.StartX = anchor;
            else ordered[index].Lane.EndX = anchor;
        }
    }

    /// <summary>The column a lane end heads to: a source to its step or the target step column, else the target's centre; a
    /// target to its step, the climb, or the source step column, else the source's centre.</summary>
    private static double OtherEnd(Touch touch)
    {
        var lane = touch.Lane;
        if (touch.IsStart) return lane.SourceStep?.Column ?? lane.TargetStep?.Column ?? Centre(lane.To);
        return lane.TargetStep?.Column ?? (lane.IsTop ? lane.ClimbX : lane.SourceStep?.Column ?? Centre(lane.From));
    }

    /// <summary>The height a lane end fans off at: its step's height, or the lane's run when it has no step.</summary>
    private static double ReachY(Touch touch)
    {
        var step = touch.IsStart ? touch.Lane.SourceStep : touch.Lane.TargetStep;
        return step?.Y ?? touch.Lane.Y;
    }

    private static double Centre(WorkflowSceneNode node) => node.Bounds.X + node.Bounds.Width / 2;

    private static double StartHeight(Lane lane) => lane.IsTop
        ? Math.Min(lane.From.Bounds.Y, lane.To.Bounds.Y) - LaneGap
        : Math.Max(lane.From.Bounds.Bottom, lane.To.Bounds.Bottom) + LaneGap;

    // MARK: - Building the path

    /// <summary>The bends along a routed lane as one path: out of the source into the run, across it, and in at the target,
    /// each bend rounded.</summary>
    private static WorkflowSceneEdge LaneRoute(Lane lane, string? label)
    {
        WorkflowPoint start, end;
        var bends = new List<WorkflowPoint>(9);
        if (lane.IsTop)
        {
            // Out of the source's output, along to the climb column, up to the run.
            start = lane.From.Out;
            end = new(lane.EndX, lane.To.Bounds.Y);
            bends.Add(start);
            // The climb column keeps the output row's height, so the first leg is a horizontal
            // stub out of the output.
            bends.Add(new(lane.ClimbX, start.Y));
            bends.Add(new(lane.ClimbX, lane.Y));
        }
        else
        {
            // Down from the source's bottom anchor to the run, around the source step when there is one.
            start = new(lane.StartX, lane.From.Bounds.Bottom);
            end = new(lane.EndX, lane.To.Bounds.Bottom);
            bends.Add(start);
            if (lane.SourceStep is { } s)
            {
                bends.Add(new(lane.StartX, s.Y));
                bends.Add(new(s.Column, s.Y));
                bends.Add(new(s.Column, lane.Y));
            }
            else bends.Add(new(lane.StartX, lane.Y));
        }

        // Last is the point where the vertical leg reaches the run; with run below it bounds the
        // run's horizontal segment for the caption.
        var last = bends[^1];
        WorkflowPoint run;
        if (lane.TargetStep is { } t)
        {
            run = new(t.Column, lane.Y);
            bends.Add(run);
            bends.Add(new(t.Column, t.Y));
            bends.Add(new(lane.EndX, t.Y));
        }
        else
        {
            run = new(lane.EndX, lane.Y);
            bends.Add(run);
        }

        bends.Add(end);

        // Simplification can merge the run into a neighbouring straight piece or drop it when it
        // has zero length.
        var path = Simplified(bends);

        // The caption sits on the middle of the run.
        var height = lane.Y;
        var pill = WorkflowRect.FromCorners(last, run);
        var anchor = new WorkflowPoint((last.X + run.X) / 2, lane.Y);

        // When the run no longer stands as one segment of the path, the caption moves to the longest piece instead.
        if (!Holds(path, last, run) && LongestPiece(path) is { } piece)
        {
            anchor = new((piece.From.X + piece.To.X) / 2, (piece.From.Y + piece.To.Y) / 2);
            height = anchor.Y;
            pill = WorkflowRect.FromCorners(piece.From, piece.To);
        }

        return new(
            lane.Edge,
            lane.Kind,
            start,
            Rounded(path),
            end,
            lane.IsTop ? new(0, 1) : new(0, -1),
            label,
            anchor,
            height,
            pill,
            WorkflowRect.Empty);
    }

    /// <summary>Duplicate anchors and straight bends removed.</summary>
    private static List<WorkflowPoint> Simplified(List<WorkflowPoint> points)
    {
        var result = new List<WorkflowPoint>(points.Count);
        foreach (var point in points)
        {
            if (result.Count > 0 && result[^1].DistanceTo(point) < Epsilon) continue;
            result.Add(point);
            // Repeated merging handles several collinear points in a row, such as a zero-length
            // step between two verticals.
            while (result.Count >= 3 && OnOneLine(result[^3], result[^2], result[^1]))
            {
                result.RemoveAt(result.Count - 2);

                // Removing the middle point can leave two coincident points; the duplicate goes.
                if (result[^2].DistanceTo(result[^1]) < Epsilon) result.RemoveAt(result.Count - 1);
            }
        }

        return result;
    }

    ///<summary>
    /// True when <paramref name="a"/> and <paramref name="b"/> both lie on one segment of <paramref name="path"/>.
    ///</summary>
    private static bool Holds(List<WorkflowPoint> path, WorkflowPoint a, WorkflowPoint b)
    {
        // Coincident points hold only when the path has that point as a vertex.
        if (a.DistanceTo(b) < Epsilon) return path.Exists(p => p.DistanceTo(a) < Epsilon);

        bool Within(WorkflowPoint from, WorkflowPoint to, WorkflowPoint point)
        {
            // The collinearity tolerance grows with segment length because the cross product
            // scales with it.
            var tolerance = Epsilon * Math.Max(1.0, (to - from).Length);
            return Math.Abs(Cross(to - from, point - from)) < tolerance
                && point.X >= Math.Min(from.X, to.X) - Epsilon && point.X <= Math.Max(from.X, to.X) + Epsilon
                && point.Y >= Math.Min(from.Y, to.Y) - Epsilon && point.Y <= Math.Max(from.Y, to.Y) + Epsilon;
        }

        for (var index = 1; index < path.Count; index++)
        {
            if (Within(path[index - 1], path[index], a) && Within(path[index - 1], path[index], b)) return true;
        }

        return false;
    }

    /// <summary>The endpoints of the longest horizontal segment of <paramref name="path"/>, or of its longest segment when
    /// none is horizontal; null when it has no segment.</summary>
    private static (WorkflowPoint From, WorkflowPoint To)? LongestPiece(List<WorkflowPoint> path)
    {
        (WorkflowPoint, WorkflowPoint)? best = null;
        var bestRank = (Horizontal: false, Length: -1.0);
        for (var index = 1; index < path.Count; index++)
        {
            var rank = (Horizontal: Math.Abs(path[index].Y - path[index - 1].Y) < Epsilon, Length: path[index - 1].DistanceTo(path[index]));
            // Any horizontal segment beats every non-horizontal one; within a class a longer one
            // wins only by more than Epsilon, so the first of equal lengths stays.
            if ((rank.Horizontal && !bestRank.Horizontal) || (rank.Horizontal == bestRank.Horizontal && rank.Length > bestRank.Length + Epsilon))
            {
                best = (path[index - 1], path[index]);
                bestRank = rank;
            }
        }

        return best;
    }

    private static bool OnOneLine(WorkflowPoint a, WorkflowPoint b, WorkflowPoint c)
    {
        var first = b - a;
        var second = c - b;
        // The cross product is normalized by both lengths, so the test compares the sine of the
        // turn angle, not its raw area; duplicates are removed first, so neither length is zero
        // here.
        return Math.Abs(Cross(first, second)) / (first.Length * second.Length) < Epsilon;
    }

    private static double Cross(WorkflowPoint u, WorkflowPoint v) => u.X * v.Y - u.Y * v.X;

    /// <summary>The path as segments, every bend rounded with a quadratic corner whose radius is at most
    /// <see cref="CornerRadius" /> and half the shorter of its two segments.</summary>
    private static ImmutableArray<WorkflowSceneSegment> Rounded(List<WorkflowPoint> path)
    {
        var builder = ImmutableArray.CreateBuilder<WorkflowSceneSegment>();
        var cursor = path[0];
        for (var index = 1; index < path.Count - 1; index++)
        {
            var point = path[index];
            var toward = point - path[index - 1];
            var away = path[index + 1] - point;
            // Half the shorter neighbouring segment is the cap so two corners sharing a segment
            // never overlap: a 20 px segment allows at most a 10 px radius at each end.
            var radius = Math.Min(CornerRadius, Math.Min(toward.Length, away.Length) / 2);
            var entry = point - toward * (radius / toward.Length);
            var departure = point + away * (radius / away.Length);

            // When the previous corner ends exactly where this one begins, no zero-length line is
            // emitted.
            if (cursor.DistanceTo(entry) >= Epsilon) builder.Add(WorkflowSceneSegment.Line(entry));
            builder.Add(WorkflowSceneSegment.Quadratic(point, departure));
            cursor = departure;
        }

        // A two-point path has no corners, so it still gets its single closing line.
        if (builder.Count == 0 || cursor.DistanceTo(path[^1]) >= Epsilon) builder.Add(WorkflowSceneSegment.Line(path[^1]));
        return builder.ToImmutable();
    }

    // MARK: - Labels

    ///<summary>The fractions along its path a caption tries, in order, when its own anchor is blocked.</summary>
    private static readonly double[] LabelFallbacks = [0.35, 0.65, 0.2, 0.8];

    /// <summary>The routed edges and each loop's frame.</summary>
    internal sealed record Routing(ImmutableArray<WorkflowSceneEdge> Edges, ImmutableArray<LoopFrame> Frames);

    /// <summary>One document loop, the frame drawn around it and its title band.</summary>
    internal readonly record struct LoopFrame(WorkflowLoop Loop, WorkflowRect Bounds, WorkflowSceneTitleBand TitleBand);

    /// <summary>The side of the cards a lane runs on: a back edge above, a failure below.</summary>
    private enum LaneSide { Top, Bottom }

    // MARK: - The search

    private sealed record Touch(Lane Lane, bool IsStart);

    ///<summary>
    /// One routed connection drawn along a lane.
    /// </summary>
    ///<remarks>
    /// A top lane climbs out of its source on a column, runs above the cards, and descends into its
    /// target; a bottom lane runs below them. <see cref="Y" /> is the run's horizontal line.
    ///</remarks>
    private sealed class Lane(WorkflowEdge edge, WorkflowSceneEdgeKind kind, LaneSide side, WorkflowSceneNode from, WorkflowSceneNode to)
    {
        public WorkflowEdge Edge { get; } = edge;
        public WorkflowSceneEdgeKind Kind { get; } = kind;

        /// <summary>Whether the lane runs above the cards (a return) or below them (a failure).</summary>
        public LaneSide Side { get; } = side;
        public WorkflowSceneNode From { get; } = from;
        public WorkflowSceneNode To { get; } = to;
        public bool IsTop => Side == LaneSide.Top;

        /// <summary>The target's anchor window.</summary>
        public double TargetLeft { get; set; }
        public double TargetRight { get; set; }
        public double SourceLeft { get; set; }
        public double SourceRight { get; set; }

        /// <summary>The horizontal extent of the run.</summary>
        public double Left { get; set; }
        public double Right { get; set; }
        public double Width => Right - Left;

        public double Y { get; set; }

        /// <summary>True once the lane is placed, so later lanes are placed around it.</summary>
        public bool IsAllocated { get; set; }

        /// <summary>The column a top lane climbs.</summary>
        public double ClimbX { get; set; }

        /// <summary>The step a bottom lane's source leg takes, or null when the leg is clear.</summary>
        public Step? SourceStep { get; set; }

        /// <summary>The step a lane's target leg takes, or null when the leg is clear.</summary>
        public Step? TargetStep { get; set; }

        public double StartX { get; set; }

        public double EndX { get; set; }

        /// <summary>The part of the lane a loop's frame must hold: the target step's horizontal, or the run itself.</summary>
        public WorkflowRect CoreRun => TargetStep is { } t
            ? WorkflowRect.FromCorners(new(Math.Min(TargetLeft, t.Column), t.Y), new(Math.Max(TargetRight, t.Column), t.Y))
            : new(Left, Y, Width, 0);
    }

    ///<summary>
    /// A short horizontal step a lane's leg takes around a card: its height and the column it moves to.
    ///</summary>
    private readonly record struct Step(double Y, double Column);

    /// <summary>One vertical leg of a lane: its node, that node's side, its anchor window, and the column at the far end.</summary>
    private readonly record struct Leg(WorkflowSceneNode Node, double SideY, double Left, double Right, double Other);
    private readonly record struct SideKey(WorkflowSceneNode Node, LaneSide Side);

    ///<summary>One loop's area: its members' bounding box and the top lanes that run between two of its members.</summary>
    private sealed class Frame(WorkflowLoop loop, HashSet<string> members, WorkflowRect memberBox, List<Lane> own)
    {
        public WorkflowLoop Loop { get; } = loop;
        public HashSet<string> Members { get; } = members;

        /// <summary>True when a top lane runs between two of <paramref name="members" />.</summary>
        public static bool Owns(HashSet<string> members, Lane lane) =>
            lane.IsTop && members.Contains(lane.From.Id) && members.Contains(lane.To.Id);

        /// <summary>True when a top lane runs between two of this frame's members.</summary>
        public bool Owns(Lane lane) => Owns(Members, lane);

        /// <summary>True once every lane this frame owns is allocated.</summary>
        public bool IsComplete => own.TrueForAll(l => l.IsAllocated);

        /// <summary>The member cards joined with the run of every lane this frame owns.</summary>
        public WorkflowRect Core()
        {
            var box = memberBox;
            foreach (var lane in own) box = box.Union(lane.CoreRun);
            return box;
        }

        /// <summary>The frame other lanes keep out of, once it is known.</summary>
        public WorkflowRect? Obstacle { get; set; }

        /// <summary>The frame's title band.</summary>
        public WorkflowSceneTitleBand TitleBand { get; set; }
    }
}
