using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Layout;

/// <summary>
/// Assembles the rendered scene: node rectangles, routed edges, and the loop frames that ride above their
/// member nodes. The frames are derived, not stored.
///
/// Each loop's frame starts as the <i>layout core</i> of its own members inflated by the padding insets
/// (24, 24, 24, 44). It then pulls in away from every node it does not own that it overlaps, keeping a
/// <see cref="FrameClear"/> gap to that node and never crossing its own core. Frames whose cores are apart
/// but whose rects still overlap are split between them. Nodes are visited in sorted id order, so equal
/// input gives equal frames.
/// </summary>
public static class WorkflowSceneBuilder {
    /// <summary>Padding left of a loop frame around its member nodes.</summary>
    public const double FramePadLeft = 24d;
    /// <summary>Padding above a frame.</summary>
    public const double FramePadTop = 24d;
    /// <summary>Padding right of a frame.</summary>
    public const double FramePadRight = 24d;
    /// <summary>Padding under a frame.</summary>
    public const double FramePadBottom = 44d;
    /// <summary>Gap kept between a pulled-in frame edge and a node the frame does not own.</summary>
    public const double FrameClear = 4d;
    /// <summary>The room between a frame and its core that a title band needs.</summary>
    public const double FrameTitleRoom = 20d;
    /// <summary>The prefix of a frame's title.</summary>
    public const string FrameTitlePrefix = "LOOP · ";
    /// <summary>Subtitle when a loop sets no cap.</summary>
    public const string NoLimitSubtitle = "no limit set";

    /// <summary>Builds the scene for a graph, optionally honouring fixed node positions.</summary>
    public static WorkflowScene Build(WorkflowGraph graph, IReadOnlyDictionary<string, WorkflowPoint>? positions = null) {
        // A null graph is a caller error. An empty node list is not: it gives the shared empty
        // scene with no content rect.
        ArgumentNullException.ThrowIfNull(graph);

        if (graph.Nodes.IsEmpty)
            return WorkflowScene.Empty;

        // Automatic placement fills every position the caller did not pin.
        var laid = WorkflowAutoLayout.Positions(graph);

        // The node rectangles.
        var nodesBuilder = ImmutableArray.CreateBuilder<WorkflowSceneNode>(graph.Nodes.Length);
        var byId = new Dictionary<string, WorkflowSceneNode>(StringComparer.Ordinal);
        foreach (var node in graph.Nodes) {
            // A pinned position takes precedence over the automatic one. Only the origin is
            // pinned, and the size always comes from the node itself.
            var origin = positions is not null && positions.TryGetValue(node.Id, out var pinned)
                ? pinned
                : new WorkflowPoint(laid[node.Id].X, laid[node.Id].Y);
            var size = WorkflowAutoLayout.SizeOf(node);
            var sceneNode = new WorkflowSceneNode(node, new WorkflowRect(origin.X, origin.Y, size.Width, size.Height), HasOut: node.Spec is not null && !node.Spec.EndsRun);
            nodesBuilder.Add(sceneNode);
            // When ids repeat, every node is still drawn, but edges resolve to the first node with
            // that id.
            byId.TryAdd(node.Id, sceneNode); // first wins
        }
        // MoveToImmutable needs the count to equal the capacity, which holds because exactly one
        // entry is added per graph node.
        var nodes = nodesBuilder.MoveToImmutable();

        // Edges whose ends both exist, routed.
        var usableEdges = graph.Edges.Where(e => byId.ContainsKey(e.From) && byId.ContainsKey(e.To)).ToList();
        // Edges with a missing end are dropped before routing, so the router never sees a dangling
        // id.
        var routing = WorkflowEdgeRouter.RouteAndFrame(nodes, usableEdges, graph.Loops);
        var edges = routing.Edges;

        // Loop frames as the router placed them, each with its title band.
        var loopsBuilder = ImmutableArray.CreateBuilder<WorkflowSceneLoop>(routing.Frames.Length);
        foreach (var framed in routing.Frames) {
            var loop = framed.Loop;
            // A blank or whitespace name falls back to the loop id, so every frame title has some
            // text.
            var name = string.IsNullOrWhiteSpace(loop.Name) ? loop.Id : loop.Name;
            // The invariant culture keeps the cap's digits the same whatever the UI locale is.
            var subtitle = loop.MaxIterations is { } cap
                ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"max {cap}")
                : NoLimitSubtitle;
            loopsBuilder.Add(new WorkflowSceneLoop(loop, framed.Bounds, FrameTitlePrefix + name, subtitle, framed.TitleBand));
        }

        // The scene's content.
        var content = WorkflowRect.Empty;
        // The content rect is the union of nodes, edge paths and frames. Frames extend past their
        // members, by 44 below for example, and Fit needs that area too.
        foreach (var sceneNode in nodes)
            content = content.Union(sceneNode.Bounds);
        foreach (var sceneEdge in edges)
            content = content.Union(WorkflowPathMath.Bounds(sceneEdge.Start, sceneEdge.Segments));
        foreach (var sceneLoop in loopsBuilder)
            content = content.Union(sceneLoop.Bounds);

        return new WorkflowScene(nodes, edges, loopsBuilder.MoveToImmutable(), content);
    }

    /// <summary>The padded rect for a frame hugging a core.</summary>
    public static WorkflowRect Pad(WorkflowRect content) => content.Inflate(FramePadLeft, FramePadTop, FramePadRight, FramePadBottom);

    /// <summary>
    /// Sizes one frame per core. Each frame starts as its padded core and pulls in away from the nodes it does
    /// not own, held <see cref="FrameClear"/> clear of them and never inside its own core. Then every pair of
    /// frames whose cores are apart but whose rects overlap is split between the two cores.
    /// </summary>
    internal static ImmutableArray<(WorkflowRect Bounds, WorkflowSceneTitleBand TitleBand)> FramesAround(
        IReadOnlyList<WorkflowRect> cores, IReadOnlyList<IReadOnlySet<string>> members,
        IReadOnlyList<WorkflowSceneNode> nodes) {
        // Sorting by ordinal id fixes the visiting order, so the same input always gives the same
        // frames whatever order the nodes arrive in.
        var byNode = nodes.OrderBy(n => n.Id, StringComparer.Ordinal).ToList();
        var pulled = new Sides[cores.Count];
        for (var k = 0; k < cores.Count; k++) {
            var own = members[k];
            // Every frame starts from its padded core. For example, core (0,0,100,50) pads to
            // (-24,-24,148,118) and is then pulled in away from foreign nodes.
            pulled[k] = PullIn(Sides.Of(Pad(cores[k])), cores[k], byNode.Where(n => !own.Contains(n.Id)).ToList());
        }
        // Frames with separate cores but overlapping rects split the space between them.
        for (var a = 0; a < cores.Count; a++) {
            for (var b = a + 1; b < cores.Count; b++) {
                // Frames whose cores touch are left overlapping, because there is no gap between
                // their cores to divide.
                if (cores[a].Intersects(cores[b]) || !pulled[a].Rect.Intersects(pulled[b].Rect))
                    continue;
                (pulled[a], pulled[b]) = Split(pulled[a], cores[a], pulled[b], cores[b]);
            }
        }
        var builder = ImmutableArray.CreateBuilder<(WorkflowRect Bounds, WorkflowSceneTitleBand TitleBand)>(cores.Count);
        for (var k = 0; k < cores.Count; k++) {
            var frame = pulled[k];
            // Title band: Above, unless the frame keeps room above its core but not below it.
            var core = cores[k];
            // The band goes Above when there are at least 20 px to spare below the core. It goes
            // Below only when there is room above the core but not below it. With no room on
            // either side it stays Above.
            var title = frame.Bottom - core.Bottom >= FrameTitleRoom
                ? WorkflowSceneTitleBand.Above
                : core.Y - frame.Top >= FrameTitleRoom
                    ? WorkflowSceneTitleBand.Below
                    : WorkflowSceneTitleBand.Above;
            builder.Add((frame.Rect, title));
        }
        return builder.MoveToImmutable();
    }

    /// <summary>One frame's edges as four coordinates.</summary>
    private readonly record struct Sides(double Left, double Top, double Right, double Bottom) {
        /// <summary>
        /// This converts between x/y/width/height and edge coordinates, so each side can move on
        /// its own without the others shifting.
        /// </summary>
        public static Sides Of(WorkflowRect rect) => new(rect.X, rect.Y, rect.Right, rect.Bottom);
        public WorkflowRect Rect => new(Left, Top, Right - Left, Bottom - Top);
    }

    /// <summary>
    /// Pulls one frame's edges away from the foreign nodes it overlaps: for each such node, every side that
    /// lies beyond the node is tried receding to <see cref="FrameClear"/> past it (never past the core), and
    /// the candidate with the least total swing wins. Repeats until no foreign node overlaps the frame.
    /// Deterministic: nodes arrive sorted, ties keep a fixed side order.
    /// </summary>
    private static Sides PullIn(Sides frame, WorkflowRect core, List<WorkflowSceneNode> others) {
        var moved = true;
        while (moved) {
            moved = false;
            foreach (var other in others) {
                var r = other.Bounds;
                // Nodes that touch the core are skipped, because no edge could recede past them
                // without cutting into the core.
                if (!frame.Rect.Intersects(r) || r.Intersects(core)) // already excluded from the others, but kept defensive
                    continue;
                WorkflowSceneBuilder.Sides? best = null;
                var least = double.PositiveInfinity;
                // The candidate with the least total swing wins.
                void Try(Sides candidate) {
                    // Each term is how far one side moved inward, so the sum is the total loss of
                    // frame area along the edges. A side that does not move adds 0.
                    var swing = (candidate.Top - frame.Top) + (frame.Bottom - candidate.Bottom) + (candidate.Left - frame.Left) + (frame.Right - candidate.Right);
                    if (swing < least) { least = swing; best = candidate; }
                }
                // A side is a candidate only when the node lies wholly beyond the core on that
                // side. Min and Max stop the edge from receding past the core.
                if (r.Bottom < core.Y)     // above: recede the top edge below it
                    Try(frame with { Top = Math.Min(core.Y, r.Bottom + FrameClear) });
                if (r.Y > core.Bottom)    // below
                    Try(frame with { Bottom = Math.Max(core.Bottom, r.Y - FrameClear) });
                if (r.Right < core.X)     // left
                    Try(frame with { Left = Math.Min(core.X, r.Right + FrameClear) });
                if (r.X > core.Right)     // right
                    Try(frame with { Right = Math.Max(core.Right, r.X - FrameClear) });
                // After a pull the pass starts over, since moving one edge can change which of the
                // other nodes still overlap.
                frame = best!.Value;
                moved = true;
            }
        }
        return frame;
    }

    /// <summary>
    /// Splits an overlapping pair of frames at the middle of the gap between their cores, along the axis on
    /// which the cores lie farther apart; each frame stops 2 px short of the middle and never inside its core.
    /// </summary>
    private static (Sides A, Sides B) Split(Sides a, WorkflowRect coreA, Sides b, WorkflowRect coreB) {
        // This is the gap between the cores on each axis, and it is negative where they overlap on
        // that axis. The split runs along the axis with the larger gap.
        var verticalSeparation = Math.Max(coreB.Y - coreA.Bottom, coreA.Y - coreB.Bottom);
        var horizontalSeparation = Math.Max(coreB.X - coreA.Right, coreA.X - coreB.Right);
        if (verticalSeparation >= horizontalSeparation) {
            if (coreA.Bottom < coreB.Y) {
                // For example, coreA.Bottom 100 and coreB.Y 140 give a middle of 120. A then ends
                // at no more than 118 and B starts at no less than 122, and neither edge goes
                // inside its own core.
                var mid = (coreA.Bottom + coreB.Y) / 2.0;
                return (a with { Bottom = Math.Max(coreA.Bottom, Math.Min(a.Bottom, mid - 2)) },
                        b with { Top = Math.Min(coreB.Y, Math.Max(b.Top, mid + 2)) });
            }
            // Here B lies above A, so A's top and B's bottom meet at the middle of the gap.
            var midLow = (coreB.Bottom + coreA.Y) / 2.0;
            return (a with { Top = Math.Min(coreA.Y, Math.Max(a.Top, midLow + 2)) },
                    b with { Bottom = Math.Max(coreB.Bottom, Math.Min(b.Bottom, midLow - 2)) });
        }
        if (coreA.Right < coreB.X) {
            var mid = (coreA.Right + coreB.X) / 2.0;
            return (a with { Right = Math.Max(coreA.Right, Math.Min(a.Right, mid - 2)) },
                    b with { Left = Math.Min(coreB.X, Math.Max(b.Left, mid + 2)) });
        }
        // Here B lies left of A, so A's left and B's right meet at the middle of the gap.
        var midRight = (coreB.Right + coreA.X) / 2.0;
        return (a with { Left = Math.Min(coreA.X, Math.Max(a.Left, midRight + 2)) },
                b with { Right = Math.Max(coreB.Right, Math.Min(b.Right, midRight - 2)) });
    }
}
