using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>How a persisted run's events are turned into the run page's model.</summary>
/// <remarks><para>
/// <see cref="Zensavex.Application.Services.Automation.Recorder.WorkflowRunRecorder"/> has already done
/// the persistence-side work. The view holds the stages, the steps in append order and the cycles; the
/// mapper groups the steps under their stages' columns and marks where each cycle began and ended.
/// </para><para>
/// <b>Unknown stages</b> — a persisted node the run's stages do not list — are columned under the first
/// stage that follows them along forward edges, else grouped in a stage of their own, columned last
/// (see <see cref="WorkflowRunStageState"/>).
/// </para><para>
/// <b>Cycle markers</b> come from <see cref="WorkflowRunCycle"/>: a cycle past the first opens in the
/// column of its <see cref="WorkflowRunCycle.StartNodeId"/>, and its outcome follows the step that ended
/// it. See <see cref="RunPageEntryKind.CycleStart"/>.
/// </para></remarks>
public static class WorkflowRunViewMapper
{
    /// <summary>The <see cref="RunPageStage.Id"/> of the trailing group of unknown-stage steps.</summary>
    /// <remarks>Empty, which no workflow node's id is expected to be.</remarks>
    public const string OtherId = "";

    /// <summary>The unknown-stage group's header name.</summary>
    public const string OtherName = "Other";

    /// <summary>The stage's display name, exactly as <see cref="RunStepContext"/> names every stage row.</summary>
    /// <remarks>The page's top-level stage list and any client-side re-derivation of it must use this, so
    /// the <c>ACTIVE STAGE</c> panel names a node the way its flow rows do.</remarks>
    public static string StageNameOf(WorkflowNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return RunStepContext.StageName(node);
    }

    /// <summary>The page's model for <paramref name="view"/>, its stage columns ordered the way the workflow branches.</summary>
    /// <remarks>The graph is read best-effort from the persisted text — the page draws even when it does not
    /// parse — so a header order that cannot be derived falls back to the events' own order.</remarks>
    public static RunPageModel Map(WorkflowRunView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        return Map(view, GraphOf(view.WorkflowText));
    }

    /// <summary>The workflow graph read from <paramref name="workflowText"/>, or null when the text is blank
    /// or does not parse.</summary>
    public static WorkflowGraph? GraphOf(string? workflowText)
    {
        if (string.IsNullOrWhiteSpace(workflowText))
            return null;

        try
        {
            // Any parse failure or missing document yields null, so the page still draws in event
            // order.
            return WorkflowDocuments.Parse(workflowText).Document?.Graph;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The page's model for <paramref name="view"/>, its stage columns ordered by <paramref name="graph"/>.</summary>
    public static RunPageModel Map(WorkflowRunView view, WorkflowGraph? graph)
    {
        ArgumentNullException.ThrowIfNull(view);
        var stageIds = view.Stages.Select(s => s.NodeId).ToHashSet(StringComparer.Ordinal);

        // Each persisted node's own column, done once here rather than per step: both groupings below and
        // the current stage have to agree on it, and all three need it per node.
        var homeOf = new Dictionary<string, string>(StringComparer.Ordinal);
        string HomeOf(string nodeId)
        {
            if (!homeOf.TryGetValue(nodeId, out var home))
            {
                // A listed stage is its own column. An unlisted node takes the nearest stage after
                // it along forward edges, and falls into the trailing group when there is no graph
                // or no such stage.
                home = stageIds.Contains(nodeId) ? nodeId : graph is null ? OtherId : NextStage(graph, nodeId, stageIds) ?? OtherId;
                homeOf[nodeId] = home;
            }
            return home;
        }

        // The stages, ordered the way the workflow branches (a node is listed after the
        // nodes it follows).
        var stages = Order(view.Stages, graph);

        // The steps, grouped by home stage, in cycle order.
        var cyclesByStage = new Dictionary<string, List<WorkflowRunStep>>(StringComparer.Ordinal);
        foreach (var step in view.Steps)
        {
            var nodeId = HomeOf(step.NodeId);
            if (!cyclesByStage.TryGetValue(nodeId, out var list))
                cyclesByStage[nodeId] = list = [];
            list.Add(step);
        }

        // Whether the page resequences at all: it does the moment any step has left cycle 1.
        var multiCycle = view.Cycles.Length > 1 || view.Steps.Any(s => s.Cycle > 1);

        // Where each cycle arrived, grouped by home stage like the steps.
        var startsByStage = view.Cycles.Where(c => c.Number > 1).GroupBy(c => HomeOf(c.StartNodeId), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderBy(c => c.Number).ToList(), StringComparer.Ordinal);

        // Which step ended each cycle — where its outcome chip goes.
        var lastOfCycle = new Dictionary<int, WorkflowRunStep>();
        // Assignments are in append order, so the last write for each cycle number is the step
        // that ended that cycle.
        foreach (var step in view.Steps)
            lastOfCycle[step.Cycle] = step;

        var builder = ImmutableArray.CreateBuilder<RunPageStage>();
        foreach (var state in stages)
        {
            var node = graph?.FindNode(state.NodeId);
            // Without a graph node the header shows the raw node id.
            var name = node is null ? state.NodeId : RunStepContext.StageName(node);
            cyclesByStage.TryGetValue(state.NodeId, out var steps);
            startsByStage.TryGetValue(state.NodeId, out var starts);
            builder.Add(new RunPageStage(state.NodeId, name, node, state, Entries(steps ?? [], starts ?? [], view.Cycles, lastOfCycle, multiCycle), false));
        }

        // Unknown stages trail every known one, grouped, in the order the daemon first saw them.
        if (cyclesByStage.TryGetValue(OtherId, out var other) && other.Count > 0)
        {
            startsByStage.TryGetValue(OtherId, out var starts);
            builder.Add(new RunPageStage(OtherId, OtherName, null, null, Entries(other, starts ?? [], view.Cycles, lastOfCycle, multiCycle), true));
        }

        // An unlisted current node with no following stage maps to the empty trailing id, which
        // this reports as no current stage.
        var current = view.Summary.CurrentNodeId is { } c ? HomeOf(c) : null;
        return new RunPageModel(builder.ToImmutable(), string.IsNullOrEmpty(current) ? null : current, graph);
    }

    /// <summary>One stage's ordered entries: its steps, with a cycle's start and outcome marker wherever
    /// <see cref="WorkflowRunCycle"/> says the cycle began and ended.</summary>
    /// <remarks>A stage's steps are already in cycle order, and a cycle's steps contiguous — the recorder
    /// reads the file in append order.</remarks>
    private static ImmutableArray<RunPageEntry> Entries(List<WorkflowRunStep> steps, List<WorkflowRunCycle> startsHere, ImmutableArray<WorkflowRunCycle> cycles, Dictionary<int, WorkflowRunStep> lastOfCycle, bool multiCycle)
    {
        var entries = ImmutableArray.CreateBuilder<RunPageEntry>();
        var emitted = new HashSet<int>();
        var pending = new Queue<WorkflowRunCycle>(startsHere);
        // Which cycle's step came last.
        var current = 1;
        foreach (var step in steps)
        {
            // Every cycle that began here at or before this step's cycle opens before the step, so
            // a start marker always precedes the first step it covers. The queue is in
            // cycle-number order, so the loop stops at the first later cycle.
            while (pending.Count > 0 && pending.Peek().Number <= step.Cycle)
            {
                var start = pending.Dequeue();
                entries.Add(new RunPageEntry(RunPageEntryKind.CycleStart, start.Number, start.Reason));
                emitted.Add(start.Number);
                current = start.Number;
            }
            // A step's number when it is not the stage's last cycle and nothing above already opened
            // it. Covers both arriving here after a later stage ran (`a: 1  b: 1  a: 2`) and jumping
            // the current line without passing through cycle 1 (`a: 1  b: 1  c: 1  a: 2`).
            if ((step.Cycle != current && !emitted.Contains(step.Cycle)) && multiCycle)
            {
                entries.Add(new RunPageEntry(RunPageEntryKind.CycleLabel, step.Cycle, string.Empty));
                emitted.Add(step.Cycle);
            }
            current = step.Cycle;
            entries.Add(new RunPageEntry(RunPageEntryKind.Step, step.Cycle, string.Empty, step));
            // The outcome chip goes only after the step that was last in its cycle across the
            // whole run, so it appears in one stage at most, and only when that cycle's outcome is
            // non-empty.
            if (multiCycle && ReferenceEquals(lastOfCycle.GetValueOrDefault(step.Cycle), step) && cycles.FirstOrDefault(c => c.Number == step.Cycle) is { Outcome: { Length: > 0 } outcome })
                entries.Add(new RunPageEntry(RunPageEntryKind.CycleOutcome, step.Cycle, outcome));
        }

        // A cycle that starts here after the stage's last step. Appended in order, after the stage's
        // own steps.
        while (pending.Count > 0)
        {
            var start = pending.Dequeue();
            entries.Add(new RunPageEntry(RunPageEntryKind.CycleStart, start.Number, start.Reason));
        }

        return entries.ToImmutable();
    }

    /// <summary>The stages in layout order: by depth, then by declared order, then by event order. Without
    /// a graph, or with fewer than two stages, the event order as it is.</summary>
    private static IReadOnlyList<WorkflowRunStageState> Order(ImmutableArray<WorkflowRunStageState> stages, WorkflowGraph? graph)
    {
        if (graph is null || stages.Length < 2)
            return stages;

        var rank = Ranks(graph);
        var declared = new Dictionary<string, int>(StringComparer.Ordinal);
        // TryAdd keeps the first position of an id that is declared more than once.
        for (var i = 0; i < graph.Nodes.Length; i++)
            declared.TryAdd(graph.Nodes[i].Id, i);

        // A stage with no depth, or missing from the declared nodes, sorts after the rest through
        // int.MaxValue, and the event index keeps ties stable.
        IReadOnlyList<WorkflowRunStageState> ordered = [.. stages.Select((stage, index) => (stage, index)).OrderBy(s => rank.GetValueOrDefault(s.stage.NodeId, int.MaxValue)).ThenBy(s => declared.GetValueOrDefault(s.stage.NodeId, int.MaxValue)).ThenBy(s => s.index).Select(s => s.stage)];
        return ordered;
    }

    /// <summary>The edges that order stages: forward ones only. A <c>back</c> edge loops around the
    /// stages rather than branching among them, and a failure edge may run after them.</summary>
    private static bool IsForward(WorkflowEdge edge) => !edge.IsBack && !edge.IsFailure;

    /// <summary>
    /// Every node's longest-path depth from a source (one with no incoming forward edge) along
    /// forward edges only, so workflows that branch apart land side by side.
    /// </summary>
    /// <remarks>
    /// Layering after the usual longest-path reading: Kahn's order, each node one level past its
    /// deepest predecessor once its in-edges are exhausted. On a graph that is not acyclic through
    /// its forward edges, a node no source reaches gets no depth and is placed after the rest, by
    /// its declared order.
    /// </remarks>
    private static Dictionary<string, int> Ranks(WorkflowGraph graph)
    {
        var ids = graph.Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        // Self-loops are dropped, since they would count towards a node's own in-degree and keep
        // it from ever being ready. Edges to ids outside the graph are dropped, since the
        // dictionaries below have no entry for them.
        var edges = graph.Edges.Where(e => IsForward(e) && ids.Contains(e.From) && ids.Contains(e.To) && e.From != e.To).ToList();
        var remaining = ids.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);
        var successors = ids.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        foreach (var edge in edges)
        {
            remaining[edge.To]++;
            successors[edge.From].Add(edge.To);
        }

        var depth = new Dictionary<string, int>(StringComparer.Ordinal);
        var ready = new Queue<string>();
        foreach (var node in graph.Nodes)
        {
            // Sources start at depth 0. TryAdd stops a node id listed twice from being queued
            // twice.
            if (remaining[node.Id] == 0 && depth.TryAdd(node.Id, 0))
                ready.Enqueue(node.Id);
        }

        while (ready.Count > 0)
        {
            var current = ready.Dequeue();
            foreach (var next in successors[current])
            {
                // The depth is the longest path, not the shortest: with a→b, a→c and c→b, b ends
                // at depth 2 rather than 1, so it sits after c.
                depth[next] = Math.Max(depth.GetValueOrDefault(next), depth[current] + 1);
                // A node is queued only once all its forward in-edges are used up, so nodes on a
                // forward cycle, and any node after them, never get a depth.
                if (--remaining[next] == 0)
                    ready.Enqueue(next);
            }
        }

        return depth;
    }

    /// <summary>
    /// The nearest stage reachable from <paramref name="nodeId"/> along forward edges, breadth first,
    /// which names the column an unstaged node's entries render in.
    /// </summary>
    /// <remarks>Null when the node is not in the graph or no stage follows it.</remarks>
    private static string? NextStage(WorkflowGraph graph, string nodeId, HashSet<string> stageIds)
    {
        if (graph.FindNode(nodeId) is null)
            return null;

        var visited = new HashSet<string>(StringComparer.Ordinal) { nodeId };
        var queue = new Queue<string>();
        queue.Enqueue(nodeId);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var edge in graph.Edges)
            {
                // visited.Add fails for a node seen before, so each node is expanded once even on
                // cycles or where branches meet.
                if (!IsForward(edge) || !string.Equals(edge.From, current, StringComparison.Ordinal) || !visited.Add(edge.To))
                    continue;
                if (stageIds.Contains(edge.To))
                    return edge.To;
                queue.Enqueue(edge.To);
            }
        }

        return null;
    }
}
