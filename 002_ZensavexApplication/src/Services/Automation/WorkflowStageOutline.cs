using System.Collections.Immutable;
using System.Runtime.InteropServices;

using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Layout;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// Reduces a workflow graph to the outline a reader asked for: the work, in order, the
/// routes that return to an earlier step, and the note on how work reaches each stage.
/// </summary>
/// <remarks>
/// <para>
/// A stage is anything a person would say a sentence about: a trigger, what something
/// does, an approval, a condition, a switch, a wait, a completed end. A node that only
/// moves data between those is folded into the first stage it leads to; a node that leads
/// to no stage is not listed.
/// </para>
/// <para>
/// The number on a stage is a rank, not a position. It is the longest route from a
/// trigger, so two nodes that run side by side get the same number. Nodes no trigger
/// reaches are ranked after every node a trigger reaches.
/// </para>
/// <para>
/// A stage's entry notes are the arrows that reach it but are not its own: the words of
/// the non-stage steps that feed it, and the failure edges that end at it.
/// </para>
/// <para>
/// A stage's returns are the back edges taken from it, placed at the stage they go back
/// to; a return that a decision already shows as one of its outcomes is not repeated.
/// </para>
/// </remarks>
public static class WorkflowStageOutline
{
    private const string Arrow = " → ";

    /// <summary>
    /// The most entry notes a stage carries.
    /// </summary>
    public const int MaxEntryNotes = 4;

    /// <summary>True when <paramref name="node"/> is numbered as its own step.</summary>
    public static bool IsStage(WorkflowNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        // Unknown counts as a stage, so a node of an unknown kind is still listed rather than
        // folded away.
        return node.Type switch
        {
            WorkflowNodeType.Unknown
                or WorkflowNodeType.Trigger
                or WorkflowNodeType.Agent
                or WorkflowNodeType.Action
                or WorkflowNodeType.Human
                or WorkflowNodeType.Wait => true,
            WorkflowNodeType.Condition or WorkflowNodeType.Switch => true,
            WorkflowNodeType.End => IsCompletedEnd(node),
            _ => false,
        };
    }

    /// <summary>True when a stage has exits of its own to describe.</summary>
    public static bool IsDecision(WorkflowNodeType type) =>
        type is WorkflowNodeType.Condition or WorkflowNodeType.Switch;

    /// <summary>Builds the outline for <paramref name="graph"/>, drawn or not.</summary>
    public static ImmutableArray<WorkflowStage> Build(WorkflowGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);

        var outline = new Outline(graph);

        return outline.Stages;
    }

    private static bool IsCompletedEnd(WorkflowNode node)
    {
        var status = node.GetText("status")?.Trim();

        // A missing or blank status counts as completed, so an end with no status is a stage and a
        // success.
        return status is null or [] || string.Equals(status, "completed", StringComparison.Ordinal);
    }

    private static string NameOf(WorkflowNode node) =>
        string.IsNullOrWhiteSpace(node.Name) ? node.Id : node.Name.ReplaceLineEndings(" ").Trim();

    /// <summary>
    /// Everything computed once for one graph: the edges sorted into forward routes,
    /// returns and failures, the ranks, and the stages built from them. A whole pass
    /// rather than a method per question because each needs the others' tables.
    /// </summary>
    private sealed class Outline
    {
        private readonly WorkflowGraph _graph;
        private readonly Dictionary<string, WorkflowNode> _nodes = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _order = new(StringComparer.Ordinal);
        private readonly List<WorkflowEdge> _forward = [];
        private readonly List<WorkflowEdge> _returns = [];
        /// <summary>
        /// Edges are matched by reference, so two equal-looking edges stay distinct when marked or
        /// taken.
        /// </summary>
        private readonly HashSet<WorkflowEdge> _returnSet = new(ReferenceEqualityComparer.Instance);
        private readonly List<WorkflowEdge> _failures = [];
        private readonly Dictionary<string, int> _rank = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _position = new(StringComparer.Ordinal);

        public Outline(WorkflowGraph graph)
        {
            _graph = graph;

            for (var i = 0; i < graph.Nodes.Length; i++)
            {
                // On a duplicate id the first node wins and keeps its own graph position.
                if (_nodes.TryAdd(graph.Nodes[i].Id, graph.Nodes[i]))
                {
                    _order[graph.Nodes[i].Id] = i;
                }
            }

            // The order matters: ranks need the forward edges, and stages need both ranks and the
            // edge tables.
            ClassifyEdges();
            RankNodes();
            Stages = BuildStages();
        }

        public ImmutableArray<WorkflowStage> Stages { get; }

        /// <summary>
        /// Only the first node of each id counts; a later duplicate id fails TryAdd and is left out
        /// everywhere, because its index in _order points at the earlier node.
        /// </summary>
        private IEnumerable<WorkflowNode> Nodes => _graph.Nodes.Where(
            n => _order.TryGetValue(n.Id, out var index) && ReferenceEquals(_graph.Nodes[index], n));

        private bool Exists(string id) => _nodes.ContainsKey(id);

        /// <summary>
        /// Sorts every edge into a forward route, a back edge or a failure route; a flow
        /// edge that closes a cycle in a walk from the triggers is taken as a back edge.
        /// </summary>
        private void ClassifyEdges()
        {
            const int visited = 1;
            const int finished = 2;

            var candidates = new List<WorkflowEdge>();

            foreach (var edge in _graph.Edges)
            {
                if (!Exists(edge.From) || !Exists(edge.To))
                {
                    continue;
                }

                switch (WorkflowEdgeRouter.KindOf(edge))
                {
                    case WorkflowSceneEdgeKind.Flow:
                        // A self-loop is always a return; left as a candidate it would be marked
                        // anyway, but it would also block its own node in the ranking.
                        if (string.Equals(edge.From, edge.To, StringComparison.Ordinal))
                        {
                            _returns.Add(edge);
                        }
                        else
                        {
                            candidates.Add(edge);
                        }
                        break;
                    case WorkflowSceneEdgeKind.Back:
                        _returns.Add(edge);
                        break;
                    default:
                        // A failure or other non-flow edge that points back or to itself is a
                        // return rather than a failure route.
                        if (edge.IsBack || string.Equals(edge.From, edge.To, StringComparison.Ordinal))
                        {
                            _returns.Add(edge);
                        }
                        else
                        {
                            _failures.Add(edge);
                        }
                        break;
                }
            }

            var outgoing = candidates.GroupBy(edge => edge.From, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
            var state = new Dictionary<string, int>(StringComparer.Ordinal);
            var marked = new HashSet<WorkflowEdge>(ReferenceEqualityComparer.Instance);

            // Triggers are walked first so that a cycle is cut at the edge that goes back toward a
            // trigger, not at whichever node happens to come first in the graph.
            foreach (var root in Nodes.Where(n => n.Type is WorkflowNodeType.Trigger)
                .Concat(Nodes.Where(n => n.Type is not WorkflowNodeType.Trigger)))
            {
                if (state.ContainsKey(root.Id))
                {
                    continue;
                }

                var stack = new Stack<(string Id, int Index)>();
                stack.Push((root.Id, 0));
                state[root.Id] = visited;

                while (stack.Count > 0)
                {
                    // The pop-then-repush of (id, index + 1) walks one exit per step, so a node
                    // stays on the stack, and stays "visited", until all of its exits are done;
                    // that is what lets a visited target be read as an ancestor still open.
                    var (id, index) = stack.Pop();
                    var exits = outgoing.GetValueOrDefault(id);
                    if (exits is null || index >= exits.Count)
                    {
                        state[id] = finished;
                        continue;
                    }

                    stack.Push((id, index + 1));
                    var to = exits[index].To;

                    if (!state.TryGetValue(to, out var next))
                    {
                        state[to] = visited;
                        stack.Push((to, 0));
                    }
                    else if (next is visited)
                    {
                        marked.Add(exits[index]);
                    }
                }
            }

            foreach (var edge in candidates)
            {
                if (marked.Contains(edge))
                {
                    _returns.Add(edge);
                }
                else
                {
                    _forward.Add(edge);
                }
            }

            _returnSet.UnionWith(_returns);
        }

        /// <summary>
        /// Numbers the nodes the way the graph view numbers layers: the longest forward
        /// route from a trigger. A node no trigger reaches is ranked after all of those,
        /// so such a route cannot push a real route down.
        /// </summary>
        private void RankNodes()
        {
            var incoming = _forward.GroupBy(edge => edge.To, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            var exits = _forward.GroupBy(edge => edge.From, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);

            var order = new List<string>();
            // Kahn's order over the forward edges only; since every cycle-closing edge is now a
            // return, every node reached from a root enters this order.
            var queue = new Queue<string>(Nodes.Where(n => !incoming.ContainsKey(n.Id)).Select(n => n.Id));
            var remaining = new Dictionary<string, int>(incoming, StringComparer.Ordinal);
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                order.Add(id);
                foreach (var edge in exits.GetValueOrDefault(id) ?? [])
                {
                    if (--remaining[edge.To] == 0)
                    {
                        queue.Enqueue(edge.To);
                    }
                }
            }

            var distance = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var trigger in Nodes.Where(n => n.Type is WorkflowNodeType.Trigger))
            {
                distance[trigger.Id] = 0;
            }

            foreach (var id in order)
            {
                // Nodes no trigger reaches carry no distance here, so they cannot raise the rank
                // of a trigger-reached node.
                if (!distance.TryGetValue(id, out var here))
                {
                    continue;
                }

                foreach (var edge in exits.GetValueOrDefault(id) ?? [])
                {
                    // Longest route, not shortest: with Trigger→A, Trigger→B, B→A, A gets rank 2,
                    // not 1, so A is never numbered before B.
                    distance[edge.To] = Math.Max(distance.GetValueOrDefault(edge.To, -1), here + 1);
                }
            }

            // With trigger ranks 0 to 3, top is 4, so the unreached nodes count up from 4 and all
            // follow every reached one.
            var top = distance.Count == 0 ? 0 : distance.Values.Max() + 1;
            var other = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var id in order)
            {
                if (distance.ContainsKey(id))
                {
                    continue;
                }

                // An unreached node with no unreached predecessor starts at top; one fed by other
                // unreached nodes takes the longest such route on top of it.
                var here = other.GetValueOrDefault(id, top);
                other[id] = here;
                foreach (var edge in exits.GetValueOrDefault(id) ?? [])
                {
                    if (!distance.ContainsKey(edge.To))
                    {
                        other[edge.To] = Math.Max(other.GetValueOrDefault(edge.To, top), here + 1);
                    }
                }
            }

            foreach (var (id, layer) in distance)
            {
                _rank[id] = layer;
            }

            foreach (var (id, layer) in other)
            {
                _rank[id] = layer;
            }
        }

        private ImmutableArray<WorkflowStage> BuildStages()
        {
            // Positions come from the reading order and are used after this point to pick the
            // earliest stage when several are reached at once.
            var ordered = Order();

            for (var i = 0; i < ordered.Count; i++)
            {
                _position[ordered[i].Id] = i;
            }

            // A node that is not a stage is folded into the first stage it leads to; a node
            // that leads to no stage is not listed.
            var folded = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var node in Nodes.Where(n => !IsStage(n)))
            {
                if (FirstStageAfter(node.Id) is { } under)
                {
                    if (!folded.TryGetValue(under, out var list))
                    {
                        folded[under] = list = [];
                    }

                    list.Add(node.Id);
                }
            }

            var outcomes = new Dictionary<string, ImmutableArray<WorkflowStageOutcome>>(StringComparer.Ordinal);
            var taken = new Dictionary<string, HashSet<WorkflowEdge>>(StringComparer.Ordinal);
            foreach (var decision in ordered.Where(n => IsDecision(n.Type)))
            {
                var edges = new HashSet<WorkflowEdge>(ReferenceEqualityComparer.Instance);
                outcomes[decision.Id] = Outcomes(decision, edges);
                taken[decision.Id] = edges;
            }

            var returns = new Dictionary<string, List<WorkflowStageReturn>>(StringComparer.Ordinal);
            foreach (var edge in _returns)
            {
                // A return that lands on a non-stage step is shown at the stage that step leads
                // to; if it leads to none, the return is dropped.
                var placedAt = IsStage(_nodes[edge.To]) ? edge.To : FirstStageAfter(edge.To);
                if (placedAt is null)
                {
                    continue;
                }

                var note = new WorkflowStageReturn(placedAt, NameOf(_nodes[placedAt]), LabelOf(edge), edge.IsFailure);
                // A return taken from a non-stage step is shown on every stage that feeds that
                // step.
                foreach (var before in StagesBefore(edge.From))
                {
                    // A decision already lists this edge as one of its outcomes, so it is not
                    // shown again as a return.
                    if (taken.TryGetValue(before, out var edges) && edges.Contains(edge))
                    {
                        continue;
                    }

                    if (!returns.TryGetValue(before, out var list))
                    {
                        returns[before] = list = [];
                    }

                    // The same return can arrive through several paths; the record equality keeps
                    // one copy per stage.
                    if (!list.Contains(note))
                    {
                        list.Add(note);
                    }
                }
            }

            return ordered.Select(node => new WorkflowStage(
                node.Id,
                node.Type,
                NameOf(node),
                _rank.GetValueOrDefault(node.Id),
                EntryNotes(node.Id),
                [.. returns.GetValueOrDefault(node.Id) ?? []],
                [.. (folded.GetValueOrDefault(node.Id) ?? []).OrderBy(id => _order[id]).ToArray()],
                outcomes.GetValueOrDefault(node.Id, [])))
                .ToArray().ToImmutableArray();
        }

        /// <summary>
        /// The exits a decision has, other than its failure routes, each followed to the
        /// stage or end it reaches.
        /// </summary>
        private ImmutableArray<WorkflowStageOutcome> Outcomes(WorkflowNode decision, HashSet<WorkflowEdge> taken)
        {
            var outcomes = ImmutableArray.CreateBuilder<WorkflowStageOutcome>();

            foreach (var edge in _graph.Edges)
            {
                if (!string.Equals(edge.From, decision.Id, StringComparison.Ordinal) || !Exists(edge.To) || edge.IsFailure)
                {
                    continue;
                }

                // Follow one exit to where it goes. A route that ends at another stage
                // is told what it leads to; one that ended the run says how it ended.
                var (to, way) = Follow(edge);
                if (way is not null)
                {
                    taken.Add(way);
                }

                var target = to is null ? null : _nodes[to];

                outcomes.Add(new WorkflowStageOutcome(
                    edge.Slot,
                    OutcomeLabel(edge, decision),
                    edge.CaseValue?.Value is { Length: > 0 } value ? value : null,
                    to,
                    target is null ? null : NameOf(target),
                    way is not null,
                    target?.Type is WorkflowNodeType.End));
            }

            return outcomes.ToImmutable();
        }

        /// <summary>
        /// Where an exit goes, and the back edge on the way there when there is one.
        /// Routes pass straight through anything that is not a stage; the nearest stage
        /// ends the search, and an end is used only when no stage is reached.
        /// </summary>
        private (string? To, WorkflowEdge? Way) Follow(WorkflowEdge edge)
        {
            // The exit itself may be a back edge; otherwise the first return followed along the
            // way is the one reported.
            var way = _returnSet.Contains(edge) ? edge : null;

            // An end counts as a target here even when IsStage rejects it, so a decision can say
            // "ends".
            if (IsStage(_nodes[edge.To]) || _nodes[edge.To].Type is WorkflowNodeType.End)
            {
                return (edge.To, way);
            }

            var seen = new HashSet<string>(StringComparer.Ordinal) { edge.To };
            var level = new List<(string Id, WorkflowEdge? Way)> { (edge.To, way) };
            (string Id, WorkflowEdge? Way)? stops = null;

            while (level.Count > 0)
            {
                var stages = new List<(string Id, WorkflowEdge? Way)>();
                var next = new List<(string Id, WorkflowEdge? Way)>();

                foreach (var (from, via) in level)
                {
                    var exits = _forward.Where(e => e.From == from)
                        .Select(e => (e.To, Way: via)).ToList();
                    if (exits.Count == 0)
                    {
                        // Returns are followed only from a step with no forward route, and the
                        // first return taken is the one remembered.
                        exits = _returns.Where(e => e.From == from && !e.IsFailure).Select(e => (e.To, Way: via ?? e)).ToList();
                    }

                    foreach (var (to, reached) in exits)
                    {
                        var target = _nodes[to];
                        if (IsStage(target))
                        {
                            stages.Add((to, reached));
                        }
                        else if (target.Type is WorkflowNodeType.End)
                        {
                            // The first end met is kept, but the search goes on, since a stage at
                            // the same or a later level wins over it.
                            stops ??= (to, reached);
                        }
                        else if (seen.Add(to))
                        {
                            next.Add((to, reached));
                        }
                    }
                }

                if (stages.Count > 0)
                {
                    // Among stages reached at the same depth the earliest in reading order wins;
                    // one not yet placed sorts last.
                    return stages.OrderBy(s => _position.GetValueOrDefault(s.Id, int.MaxValue)).First();
                }

                level = next;
            }

            // Nothing reached: the outcome has no target, but it still reports the exit's own back
            // edge, if any.
            return stops ?? (null, way);
        }

        /// <summary>
        /// What an exit says, read after "→": the edge's own words when there are any,
        /// otherwise the word for its exit.
        /// </summary>
        private static string OutcomeLabel(WorkflowEdge edge, WorkflowNode decision)
        {
            if (LabelOf(edge) is { } label)
            {
                return label;
            }

            // The exit key words come first; after them the router's label, then the bare slot.
            return edge.ExitKey switch
            {
                "then" => "Yes",
                "else" => "No",
                "default" => "otherwise",
                _ => WorkflowEdgeRouter.LabelOf(edge, decision) ?? edge.Slot,
            };
        }

        /// <summary>Nodes in the order they would be read: by rank, then by graph order.</summary>
        private List<WorkflowNode> Order()
        {
            var ordered = Nodes.Where(IsStage)
                .OrderBy(n => _rank.GetValueOrDefault(n.Id))
                .ThenBy(n => _order[n.Id])
                .ToList();

            // A successful run is the main road; every other stage is read straight after
            // the step it branched off.
            var main = MainPath();
            // With no trigger-to-completed-end route, the outline falls back to plain rank and
            // graph order.
            if (main.Count == 0)
            {
                return ordered;
            }

            var result = new List<WorkflowNode>(ordered.Count);
            var emitted = new HashSet<string>(StringComparer.Ordinal);

            // Main-road stages are read in rank order, each followed at once by the branches that
            // leave it.
            foreach (var node in ordered.Where(n => main.Contains(n.Id)))
            {
                if (emitted.Add(node.Id))
                {
                    result.Add(node);
                }

                EmitSideBranches(node.Id, main, emitted, result, [node.Id]);
            }

            // Whatever no branch reached is appended in rank order, once each.
            result.AddRange(ordered.Where(n => emitted.Add(n.Id)));

            return result;
        }

        /// <summary>
        /// The steps a branch off <paramref name="from"/> runs, read straight after it,
        /// following its own successors until the main road is reached again.
        /// </summary>
        private void EmitSideBranches(
            string from, HashSet<string> main, HashSet<string> emitted,
            List<WorkflowNode> ordered, HashSet<string> visited)
        {
            // A failure route branches off like any other exit, so what it leads to is
            // read under its step too.
            foreach (var edge in _forward.Where(e => e.From == from).Concat(_failures.Where(e => e.From == from)))
            {
                var target = _nodes[edge.To];

                // The visited set is shared across one main stage's whole walk, so a node is
                // entered only once and a cycle cannot recurse forever; a main-road stage ends the
                // branch.
                if (!visited.Add(target.Id) || (IsStage(target) && main.Contains(target.Id)))
                {
                    continue;
                }

                if (IsStage(target) && emitted.Add(target.Id))
                {
                    ordered.Add(target);
                }

                // Non-stage steps are passed through, so the stages beyond them still count as
                // part of the branch.
                EmitSideBranches(target.Id, main, emitted, ordered, visited);
            }
        }

        /// <summary>
        /// The nodes of a successful run: every node on a forward walk from a trigger to
        /// an end that reads as a success.
        /// </summary>
        private HashSet<string> MainPath()
        {
            var success = Reach(
                Nodes.Where(n => n.Type is WorkflowNodeType.End && IsCompletedEnd(n)).Select(n => n.Id),
                backwards: true);
            var fromATrigger = Reach(Nodes.Where(n => n.Type is WorkflowNodeType.Trigger).Select(n => n.Id), backwards: false);

            // Only nodes that lie both after a trigger and before a completed end belong to the
            // main road.
            success.IntersectWith(fromATrigger);

            return success;
        }

        /// <summary>Every node reached from <paramref name="starts"/> along the forward edges, or against them when walking backwards.</summary>
        private HashSet<string> Reach(IEnumerable<string> starts, bool backwards)
        {
            var reached = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>();

            foreach (var start in starts)
            {
                if (reached.Add(start))
                {
                    queue.Enqueue(start);
                }
            }

            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                foreach (var edge in _forward.Where(e => (backwards ? e.To : e.From) == id))
                {
                    var next = backwards ? edge.From : edge.To;
                    if (reached.Add(next))
                    {
                        queue.Enqueue(next);
                    }
                }
            }

            return reached;
        }

        /// <summary>
        /// The first stage <paramref name="id"/> goes on to, searching along the forward
        /// routes and, from a step that has none, along its returns. Null if no stage is
        /// reached at all.
        /// </summary>
        private string? FirstStageAfter(string id)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal) { id };
            var level = new List<string> { id };
            var found = new List<string>();

            // The search stops at the first level holding any stage, so a nearer stage always wins
            // over one further on.
            while (level.Count > 0 && found.Count == 0)
            {
                var next = new List<string>();
                foreach (var from in level)
                {
                    // Returns are followed only from a step with no forward route.
                    var exits = _forward.Where(e => e.From == from).Select(e => e.To).ToList();
                    if (exits.Count == 0)
                    {
                        exits = _returns.Where(e => e.From == from && !e.IsFailure).Select(e => e.To).ToList();
                    }

                    foreach (var to in exits)
                    {
                        if (IsStage(_nodes[to]))
                        {
                            found.Add(to);
                        }
                        else if (seen.Add(to))
                        {
                            next.Add(to);
                        }
                    }
                }

                level = next;
            }

            return found.Count == 0 ? null : found.OrderBy(s => _position.GetValueOrDefault(s, int.MaxValue)).First();
        }

        /// <summary>
        /// The stages whose route passes through <paramref name="id"/>, walking back along
        /// the forward edges through the steps that are not stages, in reading order.
        /// </summary>
        private List<string> StagesBefore(string id)
        {
            // A stage is its own only feeder.
            if (IsStage(_nodes[id]))
            {
                return [id];
            }

            var found = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal) { id };
            var queue = new Queue<string>([id]);

            while (queue.Count > 0)
            {
                var to = queue.Dequeue();
                foreach (var edge in _forward.Where(e => e.To == to))
                {
                    if (IsStage(_nodes[edge.From]))
                    {
                        if (!found.Contains(edge.From))
                        {
                            found.Add(edge.From);
                        }
                    }
                    else if (seen.Add(edge.From))
                    {
                        queue.Enqueue(edge.From);
                    }
                }
            }

            return found.OrderBy(s => _position.GetValueOrDefault(s, int.MaxValue)).ToList();
        }

        /// <summary>
        /// The arrows that reach <paramref name="stageId"/> but are not its own: the words of
        /// the steps that feed it, farthest first, then its failure routes.
        /// </summary>
        private ImmutableArray<string> EntryNotes(string stageId)
        {
            var notes = new List<string>();

            // The walk goes back to the farthest helper first and adds its note before the nearer
            // one, which gives the farthest-first order.
            Collect(stageId, [stageId], notes);

            foreach (var edge in _failures.Where(e => e.To == stageId))
            {
                Add(notes, $"if {NameOf(_nodes[edge.From])} fails");
            }

            // At most MaxEntryNotes are kept; the failure notes come last, so they are the first
            // ones cut.
            return notes.Take(MaxEntryNotes).ToArray().ToImmutableArray();
        }

        /// <summary>
        /// Walks back along the forward edges that reach <paramref name="id"/> through the
        /// steps that are not stages, stopping at each stage, and notes every edge passed.
        /// </summary>
        private void Collect(string id, HashSet<string> visited, List<string> notes)
        {
            foreach (var edge in _forward.Where(e => e.To == id))
            {
                var from = _nodes[edge.From];

                // Stages end the walk back; each helper is entered only once, so a shared helper
                // adds its notes once.
                if (!IsStage(from) && visited.Add(from.Id))
                {
                    Collect(from.Id, visited, notes);
                }

                if (NoteOf(edge, from) is { } note)
                {
                    Add(notes, note);
                }
            }
        }

        private static void Add(List<string> notes, string note)
        {
            if (!notes.Contains(note, StringComparer.Ordinal))
            {
                notes.Add(note);
            }
        }

        private static string? LabelOf(WorkflowEdge edge) =>
            string.IsNullOrWhiteSpace(edge.Label)
                ? edge.CaseValue?.Value is { Length: > 0 } value ? value : null
                : edge.Label.ReplaceLineEndings(" ").Trim();

        /// <summary>
        /// The note an edge leaves on the stage it reaches: the edge's label after the
        /// step's name, or what the kind of step says - a parallel split runs in parallel,
        /// a delay delays, a join says nothing.
        /// </summary>
        private static string? NoteOf(WorkflowEdge edge, WorkflowNode from)
        {
            if (IsDecision(from.Type))
            {
                return null; // the branch's word is the decision's, recorded on its own stage
            }

            var subject = NameOf(from);

            if (LabelOf(edge) is { } label)
            {
                return subject + Arrow + label;
            }

            return from.Type switch
            {
                WorkflowNodeType.Parallel => "in parallel",
                WorkflowNodeType.Join => null,
                WorkflowNodeType.Delay => from.GetText("duration")?.Trim() is { Length: > 0 } duration
                    ? "after " + duration : "after a delay",
                _ when WorkflowEdgeRouter.LabelOf(edge, from) is { } slot => subject + Arrow + slot,
                _ when IsStage(from) => null,
                _ => "after " + subject,
            };
        }
    }
}
