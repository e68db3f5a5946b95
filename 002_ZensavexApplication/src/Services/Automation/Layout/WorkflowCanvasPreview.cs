using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Zensavex.Application.Services.Automation.Layout;

/// <summary>
/// Lays a loaded flow out the way the app's workflow canvas does, without running a Blazor circuit.
/// </summary>
/// <remarks>
/// The cards are placed in reading order on two columns that zig-zag down the rows. An arrow to the
/// next card in that order is drawn straight; any other runs down a card's flank, through a gap
/// between rows or through a gutter lane beside a column. Each arrow's word is then seated at the
/// first of its candidate places that is clear of the cards, the words already placed and, tier by
/// tier, the other arrows.
/// </remarks>
public static class WorkflowCanvasPreview
{
    /// <summary>A card's width.</summary>
    public const double NodeWidth = 220;

    /// <summary>One card's height; every card draws the same dot, header and colour band, so every card reads the same.</summary>
    public const double RowHeight = 56;

    /// <summary>The horizontal gap beside a card, where the flow's arrows run.</summary>
    public const double ColumnGap = 72;

    /// <summary>The vertical gap between two rows.</summary>
    public const double RowGap = 52;

    /// <summary>How far from a card's middle an arrow's leg leaves its top or bottom edge.</summary>
    public const double LegOffset = 56;

    /// <summary>The air between a column's outer edge and its first gutter lane.</summary>
    public const double LaneInset = 18;

    /// <summary>The space between two lanes, so two that must cross do so at a visible angle.</summary>
    public const double LaneStep = 12;

    /// <summary>
    /// How far parallel arrows spread apart around a card's side, along the side, so two arrows with
    /// the same fix do not draw one line.
    /// </summary>
    public const double AnchorSpread = 10;

    /// <summary>The air between a word and the card above or below it.</summary>
    public const double LabelGap = 6;

    /// <summary>
    /// This is unused in the file shown here.
    /// </summary>
    public const double CornerRoom = 10;

    /// <summary>The air a stroke keeps from the sides of a card it passes.</summary>
    private const double LegClearance = 4;

    /// <summary>
    /// These are the proportions of a stretch's free length tried for a lane word, in this order:
    /// the middle first, then outward both ways.
    /// </summary>
    private static readonly double[] AlongRun = [.5, .35, .65, .2, .8];

    /// <summary>Where the right column starts.</summary>
    public static double RightColumnX => NodeWidth + ColumnGap;

    /// <summary>The distance from one row's top to the next row's top.</summary>
    public static double RowPitch => RowHeight + RowGap;

    /// <summary>
    /// The column and row of the card at <paramref name="index"/> in reading order: three cards to
    /// each pair of rows, the pairs alternating which column they start in.
    /// </summary>
    public static (int Column, int Row) CellOf(int index)
    {
        // Rows come in pairs per block of three cards. Indices 0, 1, 2 fill (0,0), (1,0), (1,1);
        // indices 3, 4, 5 fill (1,2), (0,2), (0,3); index 6 starts again at (0,4). Each pair's
        // second row holds one card, which leaves the other column free for arrows.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // This is 0 or 1, alternating every three cards, so each block of three starts on the side
        // where the last block ended.
        int column = index / 3 % 2;
        // This is the first row of the block; every three cards take two rows.
        int column2 = 2 * (index / 3);

        return (index % 3) switch
        {
            0 => (column, column2),
            1 => (1 - column, column2),
            _ => (1 - column, column2 + 1),
        };
    }

    /// <summary>
    /// Rows are a fixed pitch apart: with RowHeight 56 and RowGap 52, row 2 starts at 216.
    /// </summary>
    private static double RowTop(int row) => row * RowPitch;

    /// <summary>
    /// Lays <paramref name="graph"/> out as the canvas does and routes every arrow and gutter among
    /// the cards, the same work the workflow-preview endpoint does before it answers.
    /// </summary>
    /// <param name="graph">The loaded flow: the <c>graph#</c> block a workflow file is read to.</param>
    public static WorkflowScene Build(WorkflowGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        // An empty flow returns the shared empty scene before any dictionary or router is built,
        // so every later step may assume at least one card.
        if (graph.Nodes.IsEmpty)
        {
            return WorkflowScene.Empty;
        }

        // Ids compare ordinally. When two nodes share an id, TryAdd keeps the first one met and
        // later ones are dropped from the layout.
        Dictionary<string, WorkflowNode> nodes = new(StringComparer.Ordinal);

        foreach (WorkflowNode node in graph.Nodes)
        {
            nodes.TryAdd(node.Id, node);
        }

        ImmutableArray<WorkflowStage> stages = WorkflowStageOutline.Build(graph);
        // The order holds every id in `nodes` exactly once, so `ranks` below has an entry for
        // every card that gets drawn.
        List<string> order = ReadingOrder(graph, nodes, stages);

        // Each card's rank in reading order, which decides its cell.
        Dictionary<string, int> ranks = new(StringComparer.Ordinal);

        for (int index = 0; index < order.Count; index++)
        {
            ranks[order[index]] = index;
        }

        ImmutableArray<WorkflowSceneNode>.Builder built = ImmutableArray.CreateBuilder<WorkflowSceneNode>(nodes.Count);
        Dictionary<string, (int Column, int Row)> cells = new(StringComparer.Ordinal);
        Dictionary<string, WorkflowSceneNode> byId = new(StringComparer.Ordinal);

        foreach (WorkflowNode node in graph.Nodes)
        {
            // This skips a node whose id was already taken by an earlier node, so a duplicate id
            // never gets a second card or cell.
            if (!ReferenceEquals(nodes[node.Id], node))
            {
                continue;
            }

            var cell = CellOf(ranks[node.Id]);
            // The card's height comes from the auto layout, but BoxOf caps it at one row. The flag
            // is true only when the node has a spec that says it does not end the run; a missing
            // spec gives false.
            WorkflowSceneNode scenery = new(node, BoxOf(cell, WorkflowAutoLayout.SizeOf(node).Height), node.Spec?.EndsRun == false);
            built.Add(scenery);
            cells[node.Id] = cell;
            byId[node.Id] = scenery;
        }
        var nodesScene = built.ToImmutable();

        // One word per flow-only arrow, chosen in the flow file, so a router laying an arrow and a
        // bookkeeping line onto the same board reads the same two words the canvas does.
        Dictionary<(string Node, string Slot), string> outcomes = OutcomeWords(stages);

        // An arrow to the next card in reading order is drawn straight; any other runs in a lane.
        Router router = new(nodesScene, cells);
        // This holds (from, to) pairs that already have a straight arrow. A second flow edge
        // between the same two cards fails the Add and is routed in a lane instead, so the two
        // never draw over one another.
        HashSet<(string, string)> drawn = [];
        List<Route> routes = new(graph.Edges.Length);

        foreach (WorkflowEdge edge in graph.Edges)
        {
            // An edge whose end names no drawn card is dropped rather than routed, because the
            // router needs both cells.
            if (!byId.TryGetValue(edge.From, out WorkflowSceneNode from) || !byId.TryGetValue(edge.To, out WorkflowSceneNode to))
            {
                continue;
            }

            WorkflowSceneEdgeKind kind = WorkflowEdgeRouter.KindOf(edge);

            // A flow arrow carries the word of the flow file; a bookkeeping line or a fold has none,
            // and the router's own label answers only on a routing screen.
            string? label = outcomes.TryGetValue((edge.From, edge.Slot), out string? word) ? word : WorkflowEdgeRouter.LabelOf(edge, from.Node);

            // Straight only when the target is exactly one rank later. Any other forward jump,
            // even one that lands on an adjacent cell, goes through Lane.
            if (kind == WorkflowSceneEdgeKind.Flow && ranks[edge.To] == ranks[edge.From] + 1 && drawn.Add((edge.From, edge.To)))
            {
                routes.Add(router.Straight(edge, from, to, label));
                continue;
            }

            // A flow arrow to a card read earlier is a step backwards, the same as a back edge.
            kind = kind == WorkflowSceneEdgeKind.Flow && ranks[edge.To] <= ranks[edge.From] ? WorkflowSceneEdgeKind.Back : kind;
            // A lane word also names the target card, for example "yes → Send mail", because a
            // lane can run far from its target. A null label stays null, so no arrow text is built
            // around it.
            routes.Add(router.Lane(edge, kind, from, to, label is null ? null : $"{label}{Arrow}{NameOf(to.Node)}"));
        }
        // Labels are placed only after every route exists, because a word's clearance is checked
        // against all strokes, not just the ones routed before it.
        ImmutableArray<WorkflowSceneEdge> placed = new Labels(nodesScene, routes).Place();

        // The bounds start empty and take in every card and every stroke. Word pills are not
        // included, so a word placed outside the frame can reach past these bounds.
        WorkflowRect bounds = WorkflowRect.Empty;

        foreach (WorkflowSceneNode node in nodesScene)
        {
            bounds = bounds.Union(node.Bounds);
        }

        foreach (WorkflowSceneEdge edge in placed)
        {
            bounds = bounds.Union(WorkflowPathMath.Bounds(edge.Start, edge.Segments));
        }

        return new WorkflowScene(nodesScene, placed, [], bounds);
    }

    /// <summary>
    /// A blank name falls back to the id. Line breaks become spaces so the arrow text stays on one
    /// line.
    /// </summary>
    private static string NameOf(WorkflowNode node) => string.IsNullOrWhiteSpace(node.Name) ? node.Id : node.Name.ReplaceLineEndings(" ").Trim();

    private const string Arrow = " → ";

    // The middle of the gap above a row.
    private static double GapY(int row) => RowTop(row) - RowGap / 2;
    /// <summary>
    /// The cell gives the column's left edge and the row's top. The height is the node's own
    /// height, capped below.
    /// </summary>
    private static WorkflowRect BoxOf((int Column, int Row) cell, double height)
    {
        // A card is no taller than `RowHeight` and sits centred in its row, so a row's arrows stay level.
        double column = Math.Min(height, RowHeight);

        // Example: a card 40 high sits at its row top + (56 − 40) / 2 = 8, so its middle lines up
        // with every other card in the row.
        return new(cell.Column * RightColumnX, RowTop(cell.Row) + (RowHeight - column) / 2, NodeWidth, column);
    }

    private static WorkflowPoint Centre(WorkflowSceneNode node) => node.Bounds.Centre;

    // The offset of the nth arrow on one side: alternately either side of the middle, a step farther each pair.
    private static double Spread(int n) => n == 0 ? 0 : (n % 2 == 1 ? -1 : 1) * ((n + 1) / 2) * AnchorSpread;

    /// <summary>What a word may lie over in a tier: nothing, the lane routes, or any line.</summary>
    private enum Covers
    {
        Nothing,
        Lanes,
        Lines,
    }

    /// <summary>One arrow's route in the canvas's own terms: the account the scene is drawn from.</summary>
    private sealed record Route(
        WorkflowEdge Edge,
        WorkflowSceneEdgeKind Kind,
        WorkflowPoint Start,
        ImmutableArray<WorkflowSceneSegment> Segments,
        WorkflowPoint Direction,
        string? Label,
        RouteShape Shape,
        IReadOnlyList<WorkflowPoint> Places,
        double? Lane,
        WorkflowRect LaneRun)
    {
        /// <summary>Where the route ends.</summary>
        public WorkflowPoint End => Segments[^1].To;

        /// <summary>Whether the route is a straight arrow rather than a lane.</summary>
        public bool IsArrow => Shape is RouteShape.Across or RouteShape.Down;

        /// <summary>Every stroke the route draws, the vertical runs as well as the horizontal ones.</summary>
        public IEnumerable<WorkflowRect> Pieces()
        {
            // Each yielded rectangle covers one segment between its two end points. It assumes
            // straight segments, which is all this router builds.
            WorkflowPoint from = Start;

            foreach (WorkflowSceneSegment to in Segments)
            {
                yield return WorkflowRect.FromCorners(from, to.To);
                from = to.To;
            }
        }
    }

    /// <summary>The left and right edges of everything drawn: the cards and every route's strokes.</summary>
    private static (double Left, double Right) FrameOf(ImmutableArray<WorkflowSceneNode> nodes, List<Route> routes)
    {
        // The frame starts empty and grows to cover every card and every stroke; only its left and
        // right edges are used.
        WorkflowRect frame = WorkflowRect.Empty;

        foreach (WorkflowSceneNode node in nodes)
        {
            frame = frame.Union(node.Bounds);
        }

        foreach (WorkflowRect piece in routes.SelectMany(r => r.Pieces()))
        {
            frame = frame.Union(piece);
        }

        return (Left: frame.X, Right: frame.Right);
    }

    // The picker's tiers, in order: what a word may lie over, and whether it must stay inside the frame.
    private static readonly (Covers, bool InFrame)[] Tiers =
    [
        (Covers.Nothing, true),
        (Covers.Lanes, true),
        (Covers.Nothing, false),
        (Covers.Lanes, false),
        (Covers.Lines, true),
        (Covers.Lines, false),
    ];

    /// <summary>
    /// This returns the first place that passes the test, or −1 when none does, so the caller can
    /// go on to the next tier.
    /// </summary>
    private static int IndexOf(IReadOnlyList<WorkflowPoint> places, Func<WorkflowPoint, bool> free)
    {
        for (int index = 0; index < places.Count; index++)
        {
            if (free(places[index]))
            {
                return index;
            }

        }
        return -1;
    }

    private sealed class Labels(ImmutableArray<WorkflowSceneNode> nodes, List<Route> routes)
    {
        private readonly ImmutableArray<WorkflowSceneNode> _nodes = nodes;
        private readonly List<Route> _routes = routes;

        // Every pill that is settled, which a later word must not cover either.
        private readonly List<WorkflowRect> _pills = [];

        // The drawing's left and right edges, which a word should stay within.
        private readonly (double Left, double Right) _frame = FrameOf(nodes, routes);

        /// <summary>Each prepared arrow's label seated, the straight arrows' words ahead of the lanes'.</summary>
        public ImmutableArray<WorkflowSceneEdge> Place()
        {
            // A slot stays null for routes without a word. It is indexed like `_routes`, so the
            // output keeps the order the edges were routed in.
            var desired = new WorkflowPoint?[_routes.Count];

            // The straight arrows' words first, then the lanes'.
            foreach (bool arrows in new[] { true, false })
            {
                for (int index = 0; index < _routes.Count; index++)
                {
                    if (_routes[index].IsArrow != arrows || _routes[index].Label is not { } word)
                    {
                        continue;
                    }

                    desired[index] = Choose(index, word);
                }
            }

            ImmutableArray<WorkflowSceneEdge>.Builder edges = ImmutableArray.CreateBuilder<WorkflowSceneEdge>(_routes.Count);

            for (int index = 0; index < _routes.Count; index++)
            {
                Route route = _routes[index];
                WorkflowPoint? at = desired[index];
                // A route with no word still gets a label point at its middle. Its label box stays
                // empty, though, so nothing is reserved there.
                WorkflowPoint label = at ?? WorkflowPathMath.PointAt(route.Start, route.Segments, .5);
                WorkflowRect labelBox = route.Label is { } text ? Box(label, text) : WorkflowRect.Empty;

                edges.Add(new(route.Edge, route.Kind, route.Start, route.Segments, route.End, route.Direction, route.Label, label, route.Lane, route.LaneRun, labelBox));
            }
            // MoveToImmutable needs the count to equal the capacity, and exactly one edge is added
            // per route.
            return edges.MoveToImmutable();
        }

        /// <summary>
        /// The first of the route's places that is clear under the earliest tier that has one; the
        /// route's first place when no tier has one, and its middle when it offers none.
        /// </summary>
        private WorkflowPoint Choose(int index, string label)
        {
            Route route = _routes[index];
            IReadOnlyList<WorkflowPoint> places = route.Places;

            // A route that offers no places still reserves its pill, so later words do not land on
            // it.
            if (places.Count == 0)
            {
                WorkflowPoint spot = WorkflowPathMath.PointAt(route.Start, route.Segments, .5);
                _pills.Add(Box(spot, label));
                return spot;
            }

            // If no tier finds a free place, the word falls back to its first place even if it
            // overlaps something.
            WorkflowPoint best = places[0];

            foreach ((Covers covers, bool inFrame) in Tiers)
            {
                // A sideways arrow's places start on the arrow itself, so it begins at the tier
                // that lets the word lie over lanes.
                if (route.Shape == RouteShape.Across && covers == Covers.Nothing)
                {
                    // A sideways arrow skips the tiers that allow no line at all.
                    continue;
                }
                // The frame check applies only in the tiers marked InFrame, so a word may leave
                // the frame only after every in-frame tier has failed.
                int at = IndexOf(places, p =>
                    IsFree(index, Box(p, label), covers)
                    && (!inFrame || InFrame(Box(p, label))));

                if (at >= 0)
                {
                    best = places[at];
                    break;
                }
            }
            _pills.Add(Box(best, label));
            return best;
        }

        /// <summary>Whether a pill lies inside the drawing's frame, with nothing of it hanging over the edge.</summary>
        private bool InFrame(WorkflowRect pill) => pill.X >= _frame.Left && pill.Right <= _frame.Right;

        /// <summary>
        /// Whether a pill lies clear of everything it must not cover: every card, every label already
        /// settled, and, when the tier calls for them, every other route's lines or arrows.
        /// </summary>
        private bool IsFree(int index, WorkflowRect pill, Covers covers)
        {
            // The pill grows by 2 on each side, so a word never touches a card, another pill or a
            // stroke, even edge to edge.
            WorkflowRect box = pill.Inflate(2, 2, 2, 2);

            // Cards and settled pills block the word in every tier; the tier only relaxes which
            // strokes the word may cover.
            if (_nodes.Any(n => box.Intersects(n.Bounds)) || _pills.Exists(box.Intersects))
            {
                return false;
            }

            // Under the Lines tier the loop does not run at all, so any stroke may be covered. A
            // route's own strokes are always ignored.
            for (int other = 0; other < _routes.Count && covers != Covers.Lines; other++)
            {
                // Under the lanes tier a word may lie over a lane route, never over a straight arrow.
                if (other == index || (covers == Covers.Lanes && !_routes[other].IsArrow))
                {
                    continue;
                }

                if (_routes[other].Pieces().Any(box.Intersects))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>A label's pill: its text and its glyph's padding together, centred on the middle.</summary>
        private static WorkflowRect Box(WorkflowPoint centre, string label)
        {
            // The width and height come from the router's label measure, so the pill matches what
            // the canvas draws.
            var (width, height) = WorkflowEdgeRouter.LabelSize(label);
            return new(centre.X - (width / 2), centre.Y - (height / 2), width, height);
        }
    }

    private enum Side
    {
        Top,
        Bottom,
        Outer,
    }

    private enum RouteShape
    {
        Across,
        Down,
        Lane,
    }

    /// <summary>
    /// The order the cards are laid in: following the flow's arrows from the card placed last, each
    /// card once every card leading into it is placed, falling back to the stage outline's order.
    /// </summary>
    private static List<string> ReadingOrder(
        WorkflowGraph graph,
        Dictionary<string, WorkflowNode> nodes,
        ImmutableArray<WorkflowStage> stages)
    {
        // Ids are added once each, and only if they name a drawn card. Stale ids in the outline
        // are skipped.
        List<string> outline = new(nodes.Count);
        HashSet<string> listed = new(StringComparer.Ordinal);

        void Add(string id)
        {
            if (nodes.ContainsKey(id) && listed.Add(id))
            {
                outline.Add(id);
            }
        }

        // The outline's order: each card where its group is drawn, detailed ones unfolded in theirs.
        foreach (WorkflowStage stage in stages)
        {
            // A stage's folded members are listed ahead of the stage's own card.
            foreach (string member in stage.FoldedNodeIds)
            {
                Add(member);
            }

            Add(stage.NodeId);
        }

        // A card the outline did not place, kept rather than lost.
        foreach (WorkflowNode node in graph.Nodes)
        {
            Add(node.Id);
        }

        // The flow's own arrows, without the bookkeeping lines a flow drawn anyway carries next to
        // it, so a stage's cards read off the stage and the arrows' back edges do not reverse it.
        Dictionary<string, List<string>> next = new(StringComparer.Ordinal);
        Dictionary<string, HashSet<string>> before = new(StringComparer.Ordinal);

        // Back edges are left out so loops cannot make a card wait on a later one. Failure edges
        // sort after the rest, so a card's success target is tried first.
        foreach (WorkflowEdge edge in graph.Edges
            .Where(e => !e.IsBack)
            .OrderBy(e => e.IsFailure))
        {
            // Self-loops and edges to unknown cards add no ordering constraint.
            if (!nodes.ContainsKey(edge.From) || !nodes.ContainsKey(edge.To) || string.Equals(edge.From, edge.To, StringComparison.Ordinal))
            {
                continue;
            }

            if (!next.TryGetValue(edge.From, out List<string>? out_))
            {
                out_ = next[edge.From] = [];
            }

            // A repeated edge between the same pair is kept once, so the successor list has no
            // duplicates.
            if (!out_.Contains(edge.To, StringComparer.Ordinal))
            {
                out_.Add(edge.To);
            }

            if (!before.TryGetValue(edge.To, out HashSet<string>? in_))
            {
                in_ = before[edge.To] = new(StringComparer.Ordinal);
            }
            in_.Add(edge.From);
        }

        // Laid a card at a time, under the canvas's own ordering: the outline's arrows first, with
        // what an arrow reorders carried back beside the card it left.
        List<string> ranked = new(nodes.Count);

        HashSet<string> placed = new(StringComparer.Ordinal);

        Stack<string> carry = new();

        // Each pass places exactly one card, and the outline holds each card once, so the loop
        // ends with every card ranked.
        while (ranked.Count < outline.Count)
        {
            string? next_ = null;

            // This walks back up the chain of placed cards until one has a successor that is
            // ready, so a branch is finished before the layout returns to an older card.
            while (next_ is null && carry.TryPeek(out string? above))
            {
                next_ = next.TryGetValue(above, out List<string>? arrows) ? arrows.FirstOrDefault(Ready) : null;

                if (next_ is null)
                {
                    carry.Pop();
                }
            }

            // If no card is ready, which happens when the remaining forward edges form a cycle,
            // the first unplaced card in the outline goes next, so the loop always makes progress.
            next_ ??= outline.FirstOrDefault(Ready) ?? outline.First(Standing);
            placed.Add(next_);
            ranked.Add(next_);
            carry.Push(next_);

            // A card is ready once every card with a forward edge into it is placed. A card with
            // no incoming edges is ready at once.
            bool Ready(string id) => !placed.Contains(id)
                && (!before.TryGetValue(id, out HashSet<string>? cameFrom) || cameFrom.All(placed.Contains));

            bool Standing(string id) => !placed.Contains(id);
        }
        return ranked;
    }

    /// <summary>Outcome words from the stage outline's rationale sentences (flow-only: the editor's word goes on an edge it draws itself).</summary>
    private static Dictionary<(string Node, string Slot), string> OutcomeWords(ImmutableArray<WorkflowStage> stages)
    {
        Dictionary<(string, string), string> words = [];

        foreach (WorkflowStage stage in stages)
        {
            foreach (WorkflowStageOutcome outcome in stage.Outcomes)
            {
                if (!string.IsNullOrWhiteSpace(outcome.Label))
                {
                    // The first non-blank word for a (node, slot) wins, and it is trimmed. Later
                    // stages' words for the same key are ignored.
                    words.TryAdd((stage.NodeId, outcome.Slot), outcome.Label.Trim());
                }
            }
        }
        return words;
    }

    /// <summary>
    /// Where one arrow's run lies among the cards: either the one flank open to it, or the gutter lane
    /// past the quieter side, with the far columns' runs recorded so two arrows never share one.
    /// </summary>
    private sealed class Router(ImmutableArray<WorkflowSceneNode> nodes, Dictionary<string, (int Column, int Row)> cells)
    {
        private readonly ImmutableArray<WorkflowSceneNode> _nodes = nodes;
        private readonly Dictionary<string, (int Column, int Row)> _cells = cells;

        // How many runs already lie on each column's gutter, and so where the next one must go.
        private readonly int[] _gutters = new int[2];

        // How many arrows already leave or reach each side of each card.
        private readonly Dictionary<(string Node, Side Side), int> _anchors = [];

        // How many arrows already lie in each gap, so two that share a row run at different depths.
        private readonly Dictionary<int, int> _gapRuns = [];

        /// <summary>An arrow to the next card in reading order: sideways within a row, or straight down.</summary>
        public Route Straight(WorkflowEdge edge, WorkflowSceneNode from, WorkflowSceneNode to, string? label)
        {
            (int Column, int Row) cell = _cells[from.Id];
            (int Column, int Row) target = _cells[to.Id];

            // Two cards in one row: a sideways arrow from the one's side to the other's, at mid-height.
            if (cell.Row == target.Row)
            {
                // Both cards share a row and are centred in it, so one height serves both ends of
                // the arrow.
                double centreY = Centre(from).Y;

                // Whether the arrow runs to the right.
                bool rightwards = target.Column > cell.Column;

                WorkflowPoint Out = new(rightwards ? from.Bounds.Right : from.Bounds.X, centreY);
                WorkflowPoint In = new(rightwards ? to.Bounds.X : to.Bounds.Right, centreY);
                WorkflowPoint middle = (Out + In) * 0.5;

                // This is the pill height assumed for the above and below places, not a measured
                // one.
                const double height = 18;

                double top = RowTop(cell.Row);

                // On the arrow, then in the gap below the row, then in the gap above it.
                WorkflowPoint[] below = label is null
                    ? []
                    : [middle, new(middle.X, top + RowHeight + LabelGap + (height / 2)), new(middle.X, top - LabelGap - (height / 2))];

                return new(edge, WorkflowSceneEdgeKind.Flow, Out, [WorkflowSceneSegment.Line(In)], new(rightwards ? 1 : -1, 0), label, RouteShape.Across, below, null, WorkflowRect.Empty);
            }

            double x = Centre(from).X;
            WorkflowPoint Out_ = new(x, from.Bounds.Bottom);
            WorkflowPoint In_ = new(x, to.Bounds.Y);

            // The word beside the arrow's middle, to its right, then its left, then on it.
            WorkflowPoint middle_ = (Out_ + In_) * 0.5;

            // The width sets how far the side places sit from the line: 6 of air plus half the
            // word.
            double width = label is null
                ? 0
                : WorkflowEdgeRouter.LabelSize(label).Width;

            WorkflowPoint[] places = label is null
                ? []
                : [new(x + 6 + (width / 2), middle_.Y), new(x - 6 - (width / 2), middle_.Y), middle_];

            return new(edge, WorkflowSceneEdgeKind.Flow, Out_, [WorkflowSceneSegment.Line(In_)], new(0, 1), label, RouteShape.Down, places, null, WorkflowRect.Empty);
        }

        /// <summary>An arrow routed down a card's flank, through a gap between rows, or through a gutter lane.</summary>
        public Route Lane(WorkflowEdge edge, WorkflowSceneEdgeKind kind, WorkflowSceneNode from, WorkflowSceneNode to, string? label)
        {
            // A self-loop always goes to the gutter. Otherwise a direct run is tried first, and
            // the gutter is used only when every direct option is blocked.
            LanePath path = string.Equals(from.Id, to.Id, StringComparison.Ordinal)
                ? SelfLoop(from)
                : Direct(from, to) ?? Gutter(from, to);

            // LaneRun is the first level stretch at the lane height; it stays empty for pure
            // gutter or column runs, where Lane is null.
            Route route = new(edge, kind, path.Start, [.. path.Points.Select(WorkflowSceneSegment.Line)], path.Direction, label, RouteShape.Lane, [], path.Lane, path.Lane is { } y ? RunAt(path.Start, path.Points, y) : WorkflowRect.Empty);

            // Lane places are only worked out when there is a word to place.
            return label is null ? route : route with { Places = LanePlaces(route, path, label) };
        }

        /// <summary>The first stretch of a path that runs level at height <paramref name="y"/>.</summary>
        private static WorkflowRect RunAt(WorkflowPoint start, List<WorkflowPoint> points, double y)
        {
            WorkflowPoint from = start;

            foreach (WorkflowPoint to in points)
            {
                if (Math.Abs(from.Y - y) < 1e-9 && Math.Abs(to.Y - y) < 1e-9)
                {
                    return WorkflowRect.FromCorners(from, to);
                }
                from = to;
            }
            return WorkflowRect.Empty;
        }

        /// <summary>The places a lane route's word may sit, in the order they are tried.</summary>
        private static List<WorkflowPoint> LanePlaces(Route route, LanePath path, string label)
        {
            var (width, height) = WorkflowEdgeRouter.LabelSize(label);

            List<(WorkflowPoint, WorkflowPoint)> legs = [];
            WorkflowPoint at = route.Start;

            foreach (WorkflowSceneSegment segment in route.Segments)
            {
                legs.Add((at, segment.To));
                at = segment.To;
            }

            // How far above or below a level run a word sits and still stays within its gap.
            double band = (RowGap - height) / 2 - 2 - 1;
            List<WorkflowPoint> candidates = [];
            List<WorkflowPoint> beside = [];

            // The longest stretch first; the stretch down the gutter lane gets its own places below.
            foreach ((WorkflowPoint from, WorkflowPoint to) in legs.Where(r => !OnGutter(r)).OrderByDescending(r => r.Item1.DistanceTo(r.Item2)))
            {
                double length = from.DistanceTo(to);
                bool vertical = IsVertical((from, to));

                // Along a stretch the word fits on, at the same proportions of its free length.
                double fit = vertical ? height : width;
                // Ten units of air are kept at each end of the stretch. A stretch shorter than the
                // word plus 20 gets no places along it.
                double free = length - fit - 20;

                if (free >= 0)
                {
                    WorkflowPoint step = (to - from) * (1 / length);

                    foreach (double proportion in AlongRun)
                    {
                        // Example: a level stretch 200 long with a word 60 wide has 200 − 60 − 20
                        // = 120 free. At proportion .5 the word's centre sits 10 + 30 + 60 = 100
                        // from the start.
                        candidates.Add(from + (step * (10 + fit / 2 + (free * proportion))));
                    }
                }

                // An upright stretch long enough for the word: in each row gap it passes through.
                if (vertical && length >= height + 20)
                {
                    foreach (double top in GapsAlong(Math.Min(from.Y, to.Y) + 10, Math.Max(from.Y, to.Y) - 10, height))
                    {
                        candidates.Add(new(from.X, top));
                    }
                    // An upright stretch never also gets the level-run places below.
                    continue;
                }

                // The level run in the lane's gap: below and above its middle, tried after the rest.
                if (!vertical && path.Lane is { } own && Math.Abs(from.Y - own) < 1e-9)
                {
                    WorkflowPoint spot = (from + to) * 0.5;
                    beside.Add(new(spot.X, spot.Y + band));
                    beside.Add(new(spot.X, spot.Y - band));
                }
            }
            // The places above and below the level run come after every place along a stretch.
            candidates.AddRange(beside);

            // Beside the gutter lane, in each row gap it passes, sliding from its inner side over it.
            if (path.Gutter is { } column)
            {
                (WorkflowPoint one, WorkflowPoint two) = legs.FirstOrDefault(r => OnGutter(r));

                // When no leg lies on the gutter, FirstOrDefault yields two equal default points,
                // and this check skips the gutter places.
                if (one != two)
                {
                    List<double> gaps = GapsAlong(Math.Min(one.Y, two.Y), Math.Max(one.Y, two.Y), height).ToList();

                    foreach (double slide in FlagSlides)
                    {
                        // At slide 0 the word sits wholly on the inner side of the lane, 6 clear
                        // of it. At slide .5 it has moved half of (6 + width) outward, over the
                        // lane.
                        double x = column - (path.Outward * (6 + width / 2)) + (path.Outward * (6 + width) * slide);

                        foreach (double y in gaps)
                        {
                            candidates.Add(new(x, y));
                            candidates.Add(new(x, y - band));
                            candidates.Add(new(x, y + band));
                        }
                    }
                }
            }

            // These upright places are used only for routes without a gutter, or when the gutter
            // offered nothing.
            if (path.Gutter is null || candidates.Count == 0)
            {
                // Beside the middle of the longest upright stretch, toward the drawing's middle first.
                (WorkflowPoint one, WorkflowPoint two) = legs.Where(IsVertical).OrderByDescending(r => r.Item1.DistanceTo(r.Item2)).FirstOrDefault();

                if (one != two)
                {
                    WorkflowPoint spot = (one + two) * 0.5;

                    int side = spot.X < 256 ? 1 : -1;

                    candidates.Add(new(spot.X + side * (6 + width / 2), spot.Y));
                    candidates.Add(new(spot.X - side * (6 + width / 2), spot.Y));
                }
            }
            // The route's middle is always the last candidate, so a route with a word never has an
            // empty list.
            candidates.Add(WorkflowPathMath.PointAt(route.Start, route.Segments, .5));
            return candidates;

            static bool IsVertical((WorkflowPoint From, WorkflowPoint To) run) => Math.Abs(run.From.X - run.To.X) < 1e-9;

            bool OnGutter((WorkflowPoint From, WorkflowPoint To) run) =>
                IsVertical(run) && path.Gutter is { } gutter && Math.Abs(run.From.X - gutter) < 1e-9;
        }

        /// <summary>How far a word beside a gutter slides toward it, as a share of its width.</summary>
        private static readonly double[] FlagSlides = [0, .125, .25, .375, .5];

        /// <summary>The row gaps between two heights that hold a word of the given height, the nearest the middle first.</summary>
        private static IEnumerable<double> GapsAlong(double top, double bottom, double height)
        {
            double middle = (top + bottom) / 2;

            // This covers the gap above every row from row 1 to just past the lower height. The
            // filter keeps only gaps whose whole word height fits strictly between the two
            // heights.
            return Enumerable.Range(1, Math.Max(0, (int)Math.Ceiling(bottom / RowPitch) + 1))
                .Select(row => GapY(row))
                .Where(y => y - (height / 2) > top && y + (height / 2) < bottom)
                .OrderBy(y => Math.Abs(y - middle));
        }

        /// <summary>An arrow from a card's top or bottom to the other's, or none when a card lies in its way.</summary>
        private LanePath? Direct(WorkflowSceneNode from, WorkflowSceneNode to)
        {
            (int Column, int Row) cell = _cells[from.Id];
            (int Column_, int Row_) = _cells[to.Id];

            // One column: straight up or down from the one card to the other.
            if (cell.Column == Column_)
            {
                // A target in the same row cannot occur here for one column, since two cards never
                // share a cell.
                bool upwards = Row_ < cell.Row;

                double y = upwards ? from.Bounds.Y : from.Bounds.Bottom;
                double y2 = upwards ? to.Bounds.Bottom : to.Bounds.Y;

                // The test runs with anchor 0, before any anchor is taken, so a blocked route uses
                // up no anchor count.
                if (!IsClear(new(LegX(from, cell.Column, 0), y), new(LegX(from, cell.Column, 0), y2), from, to))
                {
                    return null;
                }

                double x = LegX(from, cell.Column, Take(from.Id, upwards ? Side.Top : Side.Bottom));
                // The target's anchor is counted but not used for the x, so the arrow ends at the
                // source's offset; this keeps the line vertical.
                Take(to.Id, upwards ? Side.Bottom : Side.Top);

                return new(new(x, y), [new(x, y2)], new(0, upwards ? -1 : 1), null);
            }

            // The gap above or below the target's row that lies between the two cards, each arrow in
            // a gap at its own depth.
            foreach (int gap in Row_ < cell.Row ? new[] { Row_ + 1 } : Row_ > cell.Row ? new[] { Row_ } : new[] { Row_ + 1, Row_ })
            {
                double depth = GapY(gap);
                double y = depth;

                // The card's side the run wraps: above the band reaches the card's top, below it its
                // bottom, so no stroke crosses the node's own presence.
                double at = depth < from.Bounds.Y ? from.Bounds.Y : from.Bounds.Bottom;
                double at2 = depth < to.Bounds.Y ? to.Bounds.Y : to.Bounds.Bottom;

                double x = LegX(from, cell.Column, 0);
                double x2 = LegX(to, Column_, 0);

                // All three strokes are checked at the unspread anchors. Spreads are taken only
                // after a gap passes, so failed gaps use up nothing.
                if (!IsClear(new(x, at), new(x, y), from, to)
                    || !IsClear(new(x, y), new(x2, y), from, to)
                    || !IsClear(new(x2, y), new(x2, at2), from, to))
                {
                    continue;
                }
                double legX = LegX(from, cell.Column, Take(from.Id, depth < from.Bounds.Y ? Side.Top : Side.Bottom));
                double legX2 = LegX(to, Column_, Take(to.Id, depth < to.Bounds.Y ? Side.Top : Side.Bottom));

                // Each arrow of the gap runs at its own depth, with air between two that share one.
                double run = y + Spread(TakeGap(gap));

                return new(new(legX, at), [new(legX, run), new(legX2, run), new(legX2, at2)], new(0, depth < to.Bounds.Y ? 1 : -1), run);
            }
            return null;
        }

        /// <summary>An arrow that leaves a card's outer side into its column's gutter lane.</summary>
        private LanePath Gutter(WorkflowSceneNode from, WorkflowSceneNode to)
        {
            (int Column, int Row) cell = _cells[from.Id];
            (int Column_, int Row_) = _cells[to.Id];

            // The gutter lane is taken before the route is known to succeed. This is fine because
            // Gutter is the last resort and always returns a path.
            var (x, outward) = TakeGutter(cell.Column);

            double first = OuterX(from, cell.Column);

            WorkflowPoint Out = new(first, Centre(from).Y + Spread(Take(from.Id, Side.Outer)));
            WorkflowPoint In;

            if (cell.Column == Column_)
            {
                // Down the gutter and back into the target's outer side.
                double second = OuterX(to, Column_);

                In = new(second, Centre(to).Y + Spread(Take(to.Id, Side.Outer)));

                return new(Out, [new(x, Out.Y), new(x, In.Y), In], new(-outward, 0), null, x, outward);
            }
            else
            {
                bool upperAtDestination = Row_ > cell.Row;
                // The run crosses through the gap beside the target's row on the side facing the
                // source, then enters the target's top or bottom.
                int row = upperAtDestination ? Row_ : Row_ + 1;
                double middle = GapY(row) + Spread(TakeGap(row));

                double legX2 = LegX(to, Column_, Take(to.Id, upperAtDestination ? Side.Top : Side.Bottom));

                // Across the gap beside the target's row and into its top or bottom.
                double end = upperAtDestination ? to.Bounds.Y : to.Bounds.Bottom;

                In = new(legX2, end);

                return new(Out, [new(x, Out.Y), new(x, middle), new(legX2, middle), In], new(0, upperAtDestination ? 1 : -1), middle, x, outward);
            }

        }

        /// <summary>An arrow out of a card's outer side and back into it, through its column's gutter.</summary>
        private LanePath SelfLoop(WorkflowSceneNode node)
        {
            (int Column, _) = _cells[node.Id];

            (double x, double outward) = TakeGutter(Column);

            double first = OuterX(node, Column);
            double y = Centre(node).Y;

            // Ten pixels above the card's middle out, ten below it back in.
            WorkflowPoint Out = new(first, y - 10);
            WorkflowPoint In = new(first, y + 10);

            return new(Out, [new(x, Out.Y), new(x, In.Y), In], new(-outward, 0), null, x, outward);
        }

        /// <summary>Whether an orthogonal stroke between two seats reaches no card but its own two ends'.</summary>
        private bool IsClear(WorkflowPoint a, WorkflowPoint b, WorkflowSceneNode from, WorkflowSceneNode to)
        {
            double left = Math.Min(a.X, b.X);
            double right = Math.Max(a.X, b.X);
            double top = Math.Min(a.Y, b.Y);
            double bottom = Math.Max(a.Y, b.Y);

            foreach (WorkflowSceneNode node in _nodes)
            {
                WorkflowRect box = node.Bounds;

                // Its own ends may rest on a side; any other card keeps a clearance to either side.
                if (ReferenceEquals(node, from) || ReferenceEquals(node, to))
                {
                    // A stroke may touch its own cards' edges, but it may not cut through their
                    // insides.
                    if (left < box.Right && right > box.X && top < box.Bottom && bottom > box.Y)
                    {
                        return false;
                    }
                    continue;
                }

                // Other cards block a stroke that comes within LegClearance of their left or right
                // side. Vertical overlap must be strict, so a stroke running along a row gap
                // passes.
                if (right > box.X - LegClearance && left < box.Right + LegClearance && bottom > box.Y && top < box.Bottom)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Where the arrow's run leaves the gutter <paramref name="column"/> names.</summary>
        private (double X, double Outward) TakeGutter(int column)
        {
            // Each new lane steps one `LaneStep` farther out: left of the left column, right of the right one.
            int lane = _gutters[column]++;

            // Example: the left gutter's lanes lie at −18, −30, −42 and so on. The right gutter's
            // lanes lie at 292 + 220 + 18 = 530, then 542, and so on.
            return column == 0
                ? (-LaneInset - (lane * LaneStep), -1)
                : (RightColumnX + NodeWidth + LaneInset + (lane * LaneStep), 1);
        }

        private static double LegX(WorkflowSceneNode node, int column, int anchor)
        {
            // A leg sits LegOffset from the card's middle, on the side toward the other column, so
            // legs clear the outer side, which the gutters use.
            return Centre(node).X + ((column == 0 ? 1 : -1) * LegOffset) + Spread(anchor);
        }

        private static double OuterX(WorkflowSceneNode node, int column)
        {
            return column == 0 ? node.Bounds.X : node.Bounds.Right;
        }

        private int Take(string node, Side side)
        {
            // This returns how many arrows already use this side and then counts one more, so the
            // first arrow gets spread 0.
            int at = _anchors.GetValueOrDefault((node, side));
            _anchors[(node, side)] = at + 1;
            return at;
        }

        private int TakeGap(int gap)
        {
            int at = _gapRuns.GetValueOrDefault(gap);
            _gapRuns[gap] = at + 1;

            return at;
        }

        /// <summary>A lane route's points, and the gap height and gutter it runs in, if any.</summary>
        private sealed record LanePath(
            WorkflowPoint Start,
            List<WorkflowPoint> Points,
            WorkflowPoint Direction,
            double? Lane,
            double? Gutter = null,
            double Outward = 0);
    }
}
