using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;
using System.Collections.Immutable;
using System.Text.Json;

namespace Zensavex.Application.Services.Automation.Layout;

/// <summary>
/// Computes where a workflow's blocks go so a graph that was never laid out by hand still reads
/// left to right.
/// </summary>
/// <remarks>
/// <para>
/// <b>The rule.</b> A block's column is the longest path to it from a trigger, one
/// <see cref="WorkflowAutoLayout.ColumnPitch"/> a column. Blocks no trigger reaches get columns
/// after all of the trigger's. Within a column a block is ordered by the centres of the
/// already-placed blocks that feed it (the barycentre rule, one left-to-right sweep); a block fed
/// by nothing placed comes after them, in id order.
/// </para>
/// <para>
/// Back edges and self-loops are left out of column assignment and out of the sweep alike, and
/// any edge that would close a cycle is dropped, so the graph read is always acyclic.
/// </para>
/// <para>
/// A column is centred on <see cref="WorkflowAutoLayout.CentreLine"/>, its blocks
/// <see cref="WorkflowAutoLayout.RowPitch"/> apart.
/// </para>
/// </remarks>
public static class WorkflowAutoLayout
{
    /// <summary>
    /// x of the leftmost column.
    /// </summary>
    public const int Left = 60;

    /// <summary>
    /// Pixels between columns.
    /// </summary>
    public const int ColumnPitch = 240;

    /// <summary>
    /// y of the centre line a column's blocks are centred around, and the line a block without
    /// an anchor is placed on.
    /// </summary>
    public const int CentreLine = 250;

    /// <summary>
    /// Pixels between the centres of neighbouring rows in a column.
    /// </summary>
    public const int RowPitch = 140;

    /// <summary>
    /// Pixels a block placed beside existing ones moves down at a time until its box is clear.
    /// </summary>
    public const int PlacementStep = 110;

    /// <summary>
    /// The pixel size a node is drawn at and laid out on.
    /// </summary>
    /// <remarks>
    /// A node without a type spec takes <c>WorkflowNodeCatalog.UnknownTypeSize</c>.
    /// </remarks>
    public static WorkflowNodeSize SizeOf(WorkflowNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return node.Spec?.Size ?? Zensavex.Application.Services.Automation.Format.WorkflowNodeCatalog.UnknownTypeSize;
    }

    /// <summary>
    /// Lays the graph out: from scratch when no block has a position yet, otherwise keeping the
    /// positions there are and placing only the rest.
    /// </summary>
    public static ImmutableDictionary<string, WorkflowLayoutPoint> Positions(WorkflowGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);

        // Where any block already has a position, keep those and place only the rest.
        return graph.Nodes.Any(n => graph.Layout.ContainsKey(n.Id))
            ? PlaceMissing(graph, graph.Layout)
            : Compute(graph);
    }

    /// <summary>
    /// Lays every block out on the graph's acyclic spine: the depth assignment and, within a column,
    /// the barycentre sweep.
    /// </summary>
    public static ImmutableDictionary<string, WorkflowLayoutPoint> Compute(WorkflowGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);

        Dictionary<string, WorkflowNode> nodes = NodesById(graph);
        // Ids are processed in ordinal order everywhere so the same graph always yields the same
        // layout.
        List<string> ids = [.. nodes.Keys.Order(StringComparer.Ordinal)];
        Dictionary<string, List<string>> spine = Acyclic(graph, nodes, ids);

        Dictionary<string, List<string>> predecessors = ids.ToDictionary(
            id => id,
            _ => new List<string>(),
            StringComparer.Ordinal);
        foreach (string from in ids)
        {
            foreach (string to in spine[from])
            {
                predecessors[to].Add(from);
            }
        }

        List<string> starts = [.. ids.Where(id => nodes[id].Spec?.StartsRun == true)];
        HashSet<string> reached = Reach(starts, spine);

        // Every block no trigger reaches is placed in columns after everything the triggers reach.
        Dictionary<string, int> depths = LongestPaths(
            [.. ids.Where(reached.Contains)],
            predecessors,
            spine,
            offset: 0);
        // Unreached blocks start one column past the deepest reached column; with no trigger at
        // all they start at column 0.
        int floor = depths.Count == 0 ? 0 : depths.Values.Max() + 1;
        foreach ((string id, int depth) in LongestPaths(
            [.. ids.Where(id => !reached.Contains(id))],
            predecessors,
            spine,
            floor))
        {
            depths[id] = depth;
        }

        var centres = new Dictionary<string, int>(StringComparer.Ordinal);
        ImmutableDictionary<string, WorkflowLayoutPoint>.Builder placement =
            ImmutableDictionary.CreateBuilder<string, WorkflowLayoutPoint>(StringComparer.Ordinal);

        foreach (IGrouping<int, string> column in depths
            .GroupBy(entry => entry.Value, entry => entry.Key)
            .OrderBy(group => group.Key))
        {
            List<(string Id, (long Sum, long Count) Barycenter)> column0 = [.. from id in column
                       select (id, Barycenter(predecessors[id], centres))];

            // A block fed by settled blocks is ordered by where they sit; a block fed by nothing
            // settled comes after them, ordered by id.
            List<string> order = [.. column0
                .OrderBy(n => n, Comparer<(string Id, (long Sum, long Count) Barycenter)>.Create(CompareInColumn))
                .Select(n => n.Id)];

            for (int index = 0; index < order.Count; index++)
            {
                string id = order[index];
                // With RowPitch 140 the half-pitch is 70, so three blocks get centres 250-140, 250
                // and 250+140, i.e. 110, 250, 390; two blocks get 180 and 320. A single block sits
                // on the centre line itself.
                int centre = CentreLine + ((2 * index) - (order.Count - 1)) * (RowPitch / 2);
                centres[id] = centre;
                placement[id] = new WorkflowLayoutPoint(
                    Left + (column.Key * ColumnPitch),
                    centre - (SizeOf(nodes[id]).Height / 2));
            }
        }

        return placement.ToImmutable();
    }

    /// <summary>
    /// Keeps every block in <paramref name="existing"/> where it is and places the rest one at a
    /// time, each one column right of its anchor and moved down until its box is clear of every
    /// block already placed.
    /// </summary>
    /// <remarks>
    /// A block's anchor is the one <paramref name="anchors"/> names for it, when that is placed,
    /// otherwise its first placed feeder in id order. A group of blocks with no placed anchor
    /// starts from the block placed furthest right, or from the centre line on an empty canvas.
    /// </remarks>
    public static ImmutableDictionary<string, WorkflowLayoutPoint> PlaceMissing(
        WorkflowGraph graph,
        IReadOnlyDictionary<string, WorkflowLayoutPoint> existing,
        IReadOnlyDictionary<string, string>? anchors = null)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(existing);

        Dictionary<string, WorkflowNode> nodes = NodesById(graph);
        List<string> missing = [.. nodes.Keys.Where(id => !existing.ContainsKey(id)).Order(StringComparer.Ordinal)];
        var placed = new Dictionary<string, WorkflowLayoutPoint>(StringComparer.Ordinal);
        foreach (string id in nodes.Keys.Where(existing.ContainsKey).Order(StringComparer.Ordinal))
        {
            placed[id] = existing[id];
        }

        Dictionary<string, List<string>> feeders = missing.ToDictionary(
            id => id,
            _ => new List<string>(),
            StringComparer.Ordinal);
        foreach (WorkflowEdge edge in graph.Edges)
        {
            // Back edges, self-loops and edges from unknown nodes are ignored, and only missing
            // blocks collect feeders, since placed ones never move.
            if (!edge.IsBack && edge.From != edge.To && nodes.ContainsKey(edge.From) && feeders.TryGetValue(edge.To, out List<string>? sources))
            {
                sources.Add(edge.From);
            }
        }

        foreach (List<string> order in feeders.Values)
        {
            order.Sort(StringComparer.Ordinal);
        }

        void Place(string id, string? anchor)
        {
            WorkflowNodeSize size = SizeOf(nodes[id]);
            // One full pitch to the right of the anchor, centred on its row, stepping down a row at
            // a time until the block's whole box is clear of everything already placed. Without an
            // anchor the block goes on the centre line of the leftmost column.
            long x;
            long y;
            if (anchor is null)
            {
                long rested = CentreLine - (size.Height / 2);
                y = rested;
                x = Left;
            }
            else
            {
                WorkflowLayoutPoint fed = placed[anchor];
                // Arithmetic is done in long and capped at int.MaxValue so a block near the far
                // right edge does not wrap to a negative x when cast back.
                x = Math.Min((long)fed.X + ColumnPitch, int.MaxValue);
                // Centring the new block on its anchor's row: a 100-high anchor at y 200 has its
                // middle at 250, so a 60-high block starts at 220.
                y = Math.Clamp((long)fed.Y + (SizeOf(nodes[anchor]).Height / 2) - (size.Height / 2), int.MinValue, int.MaxValue);
            }

            // Stepping stops at int.MaxValue, so the loop always ends even if every position below
            // still overlaps; the block is then placed on top of whatever is there.
            while (y < int.MaxValue && placed.Any(p => Overlaps(x, y, size, p.Value, SizeOf(nodes[p.Key]))))
            {
                y = Math.Min(y + PlacementStep, int.MaxValue);
            }

            placed[id] = new WorkflowLayoutPoint((int)x, (int)y);
        }

        var pending = new List<string>(missing);
        while (pending.Count > 0)
        {
            // Place every pending block whose anchor is placed, repeating until a sweep places
            // none, so each placement can anchor the blocks it feeds.
            bool progressed = true;
            while (progressed)
            {
                progressed = false;
                // The list is copied because placed blocks are removed from pending during the
                // loop.
                foreach (string id in pending.ToList())
                {
                    // An explicit anchor wins only when it is already placed; otherwise the first
                    // placed feeder in id order is used, so the result does not depend on edge
                    // order.
                    string? anchor = (anchors is not null && anchors.GetValueOrDefault(id) is { } taken && placed.ContainsKey(taken) ? taken : feeders[id].FirstOrDefault(placed.ContainsKey));
                    if (anchor is not null)
                    {
                        Place(id, anchor);
                        pending.Remove(id);
                        progressed = true;
                    }
                }
            }

            // The blocks left are fed only by one another or by nothing, so the first of them is
            // placed beside the block furthest right, and the sweep starts again from it.
            if (pending.Count > 0)
            {
                string seed = pending[0];
                // The reference block is the one with the greatest x, then greatest y, then
                // greatest id, so the choice is reproducible. With nothing placed at all the seed
                // goes on the centre line of the leftmost column.
                Place(seed, placed.Count == 0 ? null : placed.OrderBy(p => p.Value.X).ThenBy(p => p.Value.Y).ThenBy(p => p.Key, StringComparer.Ordinal).Last().Key);
                pending.RemoveAt(0);
            }
        }

        return placed.ToImmutableDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// Whether the boxes of two blocks, each at its placement point with its size, overlap.
    /// </summary>
    public static bool Overlaps(WorkflowLayoutPoint a, WorkflowNodeSize aSize, WorkflowLayoutPoint b, WorkflowNodeSize bSize) =>
        Overlaps(a.X, a.Y, aSize, b, bSize);

    private static bool Overlaps(long x, long y, WorkflowNodeSize size, WorkflowLayoutPoint other, WorkflowNodeSize otherSize) =>
        x < (long)other.X + otherSize.Width && other.X < x + size.Width && y < (long)other.Y + otherSize.Height && other.Y < y + size.Height;

    private static Dictionary<string, WorkflowNode> NodesById(WorkflowGraph graph)
    {
        var nodes = new Dictionary<string, WorkflowNode>(StringComparer.Ordinal);
        foreach (WorkflowNode node in graph.Nodes)
        {
            // A repeated id keeps its first node; later duplicates are ignored throughout the
            // layout.
            nodes.TryAdd(node.Id, node);
        }

        return nodes;
    }

    /// <summary>
    /// Each node's distinct successors in id order with every back edge, self-loop and
    /// cycle-closing edge removed.
    /// </summary>
    /// <remarks>
    /// A depth-first walk starting from the triggers, then from every other node, keeps an edge
    /// only when its target is not yet visited or already finished; an edge to a node still on the
    /// walk's stack would close a cycle and is dropped.
    /// </remarks>
    private static Dictionary<string, List<string>> Acyclic(WorkflowGraph graph, Dictionary<string, WorkflowNode> nodes, List<string> ids)
    {
        var sorted = ids.ToDictionary(
            id => id,
            _ => new SortedSet<string>(StringComparer.Ordinal),
            StringComparer.Ordinal);
        foreach (WorkflowEdge edge in graph.Edges)
        {
            if (!edge.IsBack && edge.From != edge.To && nodes.ContainsKey(edge.To) && sorted.TryGetValue(edge.From, out SortedSet<string>? successors))
            {
                successors.Add(edge.To);
            }
        }

        var result = ids.ToDictionary(
            id => id,
            _ => new List<string>(),
            StringComparer.Ordinal);

        // Colour[id] is 1 while id is on the depth-first stack and 2 once its whole subtree has
        // been read — a successor met while still 1 closes a cycle.
        var colour = new Dictionary<string, int>(StringComparer.Ordinal);

        // Triggers are walked first so that edges out of the trigger side are the ones kept when a
        // cycle is broken; the full id list follows so nodes no trigger reaches still get their
        // successor lists.
        IEnumerable<string> roots = ids.Where(id => nodes[id].Spec?.StartsRun == true).Concat(ids);
        var work = new Stack<(string Id, IEnumerator<string> Remaining)>();
        foreach (string root in roots)
        {
            if (!colour.ContainsKey(root))
            {
                colour[root] = 1;
                work.Push((root, sorted[root].GetEnumerator()));
                while (work.Count > 0)
                {
                    (string id, IEnumerator<string> rest) = work.Peek();
                    if (!rest.MoveNext())
                    {
                        colour[id] = 2;
                        work.Pop();
                        continue;
                    }

                    string next = rest.Current;
                    // An unvisited target is kept and descended into; a finished target (2) is
                    // kept because it cannot close a cycle; a target still on the stack (1) is
                    // dropped.
                    if (!colour.TryGetValue(next, out int state))
                    {
                        result[id].Add(next);
                        colour[next] = 1;
                        work.Push((next, sorted[next].GetEnumerator()));
                    }
                    else if (state == 2)
                    {
                        result[id].Add(next);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Every node reachable from <paramref name="starts"/> along <paramref name="successors"/>.
    /// </summary>
    private static HashSet<string> Reach(IEnumerable<string> starts, Dictionary<string, List<string>> successors)
    {
        var reached = new HashSet<string>(starts, StringComparer.Ordinal);

        // The starts are read in id order so the walk is reproducible.
        var queue = new Queue<string>(reached.Order(StringComparer.Ordinal));
        while (queue.TryDequeue(out string? current))
        {
            foreach (string next in successors[current])
            {
                if (reached.Add(next))
                {
                    queue.Enqueue(next);
                }
            }
        }

        return reached;
    }

    /// <summary>
    /// Each member of <paramref name="group"/>'s depth: <paramref name="offset"/> for a member fed
    /// by no other member, otherwise one more than the deepest member feeding it.
    /// </summary>
    private static Dictionary<string, int> LongestPaths(
        List<string> group,
        Dictionary<string, List<string>> predecessors,
        Dictionary<string, List<string>> successors,
        int offset)
    {
        var members = new HashSet<string>(group, StringComparer.Ordinal);
        // Only feeders inside the group are counted, so a group's members are not held back by
        // blocks in the other group; the spine is acyclic, so every member is eventually dequeued.
        Dictionary<string, int> waiting = group.ToDictionary(id => id, id => predecessors[id].Count(members.Contains), StringComparer.Ordinal);
        Dictionary<string, int> result = group.ToDictionary(id => id, _ => offset, StringComparer.Ordinal);
        var queue = new Queue<string>(group.Where(id => waiting[id] == 0));
        while (queue.TryDequeue(out string? id))
        {
            foreach (string next in successors[id])
            {
                if (members.Contains(next))
                {
                    // Taking the maximum over all feeders gives the longest path, so a block fed
                    // at depths 1 and 3 lands at column 4.
                    result[next] = Math.Max(result[next], result[id] + 1);
                    if (--waiting[next] == 0)
                    {
                        queue.Enqueue(next);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The sum and count of the already-settled centres of a block's predecessors.
    /// </summary>
    private static (long Sum, long Count) Barycenter(List<string> predecessors, Dictionary<string, int> centres)
    {
        long sum = 0;
        long count = 0;
        foreach (string id in predecessors)
        {
            if (centres.TryGetValue(id, out int centre))
            {
                sum += centre;
                count++;
            }
        }

        return (sum, count);
    }

    /// <summary>
    /// Ordering within a column: blocks with settled feeders first, by the mean centre of those
    /// feeders compared as exact fractions without floating point; then blocks with none; ties by
    /// id, so the order is total and reproducible.
    /// </summary>
    private static int CompareInColumn(
        (string Id, (long Sum, long Count) Barycenter) a,
        (string Id, (long Sum, long Count) Barycenter) b)
    {
        (long asum, long acount) = a.Barycenter;
        (long bsum, long bcount) = b.Barycenter;

        // Whether a block has anything settled ahead of it is the first decision; two such blocks
        // rank by their barycentres, compared as cross-multiplied fractions.
        if ((acount == 0) != (bcount == 0))
        {
            // A block with no settled feeder always sorts after one with any, whatever the ids.
            return acount == 0 ? 1 : -1;
        }

        if (acount > 0)
        {
            // Cross-multiplying compares sum/count without division: 500/2 against 760/3 becomes
            // 1500 against 1520, so the first ranks ahead. Counts are always positive here, so the
            // sign of the comparison is not flipped.
            int ratio = (asum * bcount).CompareTo(bsum * acount);
            if (ratio != 0)
            {
                return ratio;
            }
        }

        return string.CompareOrdinal(a.Id, b.Id);
    }
}
