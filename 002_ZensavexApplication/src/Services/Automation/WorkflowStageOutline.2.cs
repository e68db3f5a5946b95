using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// Reads a workflow as the flat, ordered list of stages it runs - the working agreement's
/// "a loop is a list with a back-jump".
/// </summary>
/// <remarks>
/// <para>
/// The layout engine places nodes; this takes the opposite view and keeps what the engine
/// discards because a diagram cannot afford to draw it: the loops. A node reached again along
/// a back-edge belongs to no <em>rank</em>, but that is exactly what a stage is - it is
/// revisited on every iteration, and the visits still have a cause.
/// </para>
/// <para>
/// The authored order, a graph's <see cref="WorkflowGraph.Nodes"/>, is the write path: a new
/// node is appended, so it follows its author's cause. The main-path order places the completed
/// outcome first; otherwise it keeps the former layered order, so its left-to-right placement
/// is unchanged. Failure targets are raised on their parent: authored handlers or retries too.
/// </para>
/// <para>
/// This type is pure: a graph in, a plain outline out, neither depending on nor uniquely
/// determining a presentation.
/// </para>
/// </remarks>
public static class WorkflowStageOutline
{
	/// <summary>The most cause notes a stage carries, so a dense author cannot flood the card.</summary>
	public const int MaxEntryNotes = 4;

	private const string Arrow = " \u2192 ";

	/// <summary>Whether <paramref name="node"/> is a stage of its own rather than work folded into one.</summary>
	/// <exception cref="ArgumentNullException"><paramref name="node"/> is <see langword="null"/>.</exception>
	public static bool IsStage(WorkflowNode node)
	{
		ArgumentNullException.ThrowIfNull(node);

		// Unknown types count as stages so that nothing is hidden. Any other type is folded, apart
		// from an End whose status is completed.
		return node.Type switch
		{
			WorkflowNodeType.Unknown
				or WorkflowNodeType.Trigger
				or WorkflowNodeType.Agent
				or WorkflowNodeType.Action
				or WorkflowNodeType.Human
				or WorkflowNodeType.Wait => true,
			WorkflowNodeType.End => IsCompletedEnd(node),
			_ => false,
		};
	}

	/// <summary>The stage outline of <paramref name="graph"/>.</summary>
	/// <exception cref="ArgumentNullException"><paramref name="graph"/> is <see langword="null"/>.</exception>
	public static ImmutableArray<WorkflowStage> Build(WorkflowGraph graph)
	{
		ArgumentNullException.ThrowIfNull(graph);

		return new Outline(graph).Stages;
	}

	/// <summary>An end with no status, or with the status "completed".</summary>
	private static bool IsCompletedEnd(WorkflowNode node)
	{
		var status = node.GetText("status")?.Trim();

		// The status is trimmed first, so a blank status counts as completed. The comparison is
		// case-sensitive.
		return status is null || status.Length <= 0 || string.Equals(status, "completed", StringComparison.Ordinal);
	}

	private static string NameOf(WorkflowNode node)
	{
		if (!string.IsNullOrWhiteSpace(node.Name))
		{
			// Line breaks are turned into spaces so the name fits on a single line. A blank name
			// falls back to the id.
			return node.Name.ReplaceLineEndings(" ").Trim();
		}

		return node.Id;
	}

	private sealed class Outline
	{
		private readonly WorkflowGraph _graph;
		private readonly Dictionary<string, WorkflowNode> _nodes = new(StringComparer.Ordinal);
		private readonly Dictionary<string, int> _order = new(StringComparer.Ordinal);
		private readonly List<WorkflowEdge> _forward = [];
		private readonly List<WorkflowEdge> _returns = [];
		private readonly List<WorkflowEdge> _failures = [];
		private readonly Dictionary<string, int> _rank = new(StringComparer.Ordinal);
		private readonly Dictionary<string, int> _position = new(StringComparer.Ordinal);

		public Outline(WorkflowGraph graph)
		{
			_graph = graph;

			for (var i = 0; i < graph.Nodes.Length; i++)
			{
				// Only the first node under a duplicated id is kept. _order records that node's
				// index, so later duplicates never enter the outline and the Nodes property can
				// recognise the first node by reference.
				if (_nodes.TryAdd(graph.Nodes[i].Id, graph.Nodes[i]))
				{
					_order[graph.Nodes[i].Id] = i;
				}
			}

			ClassifyEdges();
			RankNodes();
			Stages = BuildStages();
		}

		/// <summary>The built stages.</summary>
		public ImmutableArray<WorkflowStage> Stages { get; }

		/// <summary>
		/// The graph's live nodes: the first node under each id.
		/// </summary>
		private IEnumerable<WorkflowNode> Nodes =>
			_graph.Nodes.Where(n => _order.TryGetValue(n.Id, out var i) && ReferenceEquals(_graph.Nodes[i], n));

		private bool Exists(string id) => _nodes.ContainsKey(id);

		/// <summary>Splits the edges into forward flow, returns, and failures, and breaks any residual cycle.</summary>
		private void ClassifyEdges()
		{
			var flow = new List<WorkflowEdge>();

			foreach (var edge in _graph.Edges)
			{
				if (!Exists(edge.From) || !Exists(edge.To))
				{
					continue;
				}

				// The self-loop Flow case must stay above the plain Flow case. Otherwise a node
				// flowing into itself would reach the cycle search as an ordinary dependency.
				switch (Layout.WorkflowEdgeRouter.KindOf(edge))
				{
					case WorkflowSceneEdgeKind.Flow when string.Equals(edge.From, edge.To, StringComparison.Ordinal):
						_returns.Add(edge); // a self-loop is a retry, not a dependency
						break;
					case WorkflowSceneEdgeKind.Flow:
						flow.Add(edge);
						break;
					case WorkflowSceneEdgeKind.Back:
						_returns.Add(edge);
						break;
					// Any other edge kind counts as a return if it is authored as back or loops
					// onto its own node. Everything left after that is a failure edge.
					case var _ when edge.IsBack || string.Equals(edge.From, edge.To, StringComparison.Ordinal):
						_returns.Add(edge); // an authored handler or retry runs again; it is not a next step
						break;
					default:
						_failures.Add(edge); // raised on its parent, not part of the line
						break;
				}
			}

			var adjacency = flow.GroupBy(e => e.From, StringComparer.Ordinal)
				.ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

			// Iterative three-colour DFS: a grey successor is a back-edge.
			var colour = new Dictionary<string, int>(StringComparer.Ordinal); // 0 white, 1 grey, 2 black
			// Uses reference equality, so only the exact edge instance that closed a cycle is
			// moved to the returns, even when another edge compares equal to it.
			var cycle = new HashSet<WorkflowEdge>(ReferenceEqualityComparer.Instance);

			// Triggers are searched first, so in each cycle it is the edge pointing back toward
			// the trigger side that turns grey-to-grey and gets cut, not an edge on the natural
			// forward run.
			foreach (var root in Nodes.Where(n => n.Type == WorkflowNodeType.Trigger)
				.Concat(Nodes.Where(n => n.Type != WorkflowNodeType.Trigger)))
			{
				if (colour.ContainsKey(root.Id))
				{
					continue;
				}

				var stack = new Stack<(string Node, int Next)>();
				stack.Push((root.Id, 0));
				colour[root.Id] = 1;

				while (stack.Count > 0)
				{
					var (id, i) = stack.Pop();
					var successors = adjacency.GetValueOrDefault(id);

					if (successors is null || i >= successors.Count)
					{
						colour[id] = 2;
						continue;
					}

					// The parent is re-pushed with its next index before the child, so the LIFO
					// stack visits the child fully and then resumes the parent's remaining
					// successors.
					stack.Push((id, i + 1));
					var edge = successors[i];

					if (!colour.TryGetValue(edge.To, out var state))
					{
						colour[edge.To] = 1;
						stack.Push((edge.To, 0));
					}
					else if (state == 1)
					{
						// A grey target is still on the current path, so this edge closes a cycle.
						// Black targets are finished branches and their edges stay forward.
						cycle.Add(edge);
					}
				}
			}

			foreach (var edge in flow)
			{
				if (cycle.Contains(edge))
				{
					_returns.Add(edge);
				}
				else
				{
					_forward.Add(edge);
				}
			}
		}

		/// <summary>Longest-path depth over the acyclic forward edges.</summary>
		/// <remarks>
		/// A right-click "Insert before" writes a predecessor that is a forward edge, so it can be
		/// only as deep as everything behind it: the rankless end-connected pass below would put it
		/// past stages that must follow it or draw it to the right of its own successor. Nothing
		/// materialises it into a rank, and a back-edge into a node stays off this graph entirely.
		/// </remarks>
		private void RankNodes()
		{
			var incoming = _forward.GroupBy(e => e.To, StringComparer.Ordinal)
				.ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
			var outgoing = _forward.GroupBy(e => e.From, StringComparer.Ordinal)
				.ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

			var sorted = new List<string>();
			// Kahn's sort over the forward edges only. Those are acyclic after ClassifyEdges, so
			// every live node ends up in sorted, with ties in authored order.
			var ready = new Queue<string>(Nodes.Where(n => !incoming.ContainsKey(n.Id)).Select(n => n.Id));
			var remaining = new Dictionary<string, int>(incoming, StringComparer.Ordinal);

			while (ready.Count > 0)
			{
				var id = ready.Dequeue();
				sorted.Add(id);

				foreach (var edge in outgoing.GetValueOrDefault(id) ?? [])
				{
					// Every edge target has an entry here, because incoming and outgoing are built
					// from the same edge list.
					if (--remaining[edge.To] == 0)
					{
						ready.Enqueue(edge.To);
					}
				}
			}

			var depth = new Dictionary<string, int>(StringComparer.Ordinal);

			foreach (var trigger in Nodes.Where(n => n.Type == WorkflowNodeType.Trigger))
			{
				depth[trigger.Id] = 0; // even the one with no outgoing flow at all - the orphan the layout hangs off a trigger
			}

			foreach (var id in sorted)
			{
				if (!depth.TryGetValue(id, out var d))
				{
					continue; // no path from a trigger: placed after the reachable part
				}

				foreach (var edge in outgoing.GetValueOrDefault(id) ?? [])
				{
					// Longest path, not shortest. With trigger→A→B and trigger→B, B gets depth 2
					// so it always sits after A.
					depth[edge.To] = Math.Max(depth.GetValueOrDefault(edge.To, -1), d + 1);
				}
			}

			// A component reachable from no trigger keeps a rank anyway, after the reachable part.
			var ranks = depth.Count == 0 ? 0 : depth.Values.Max() + 1;
			var floating = new Dictionary<string, int>(StringComparer.Ordinal);

			foreach (var id in sorted)
			{
				if (depth.ContainsKey(id))
				{
					continue;
				}

				// Because sorted is topological, a floating node's predecessors are already
				// settled. Its rank is the largest predecessor rank plus one, and never below
				// ranks.
				var here = floating.GetValueOrDefault(id, ranks);
				floating[id] = here;

				foreach (var edge in outgoing.GetValueOrDefault(id) ?? [])
				{
					if (!depth.ContainsKey(edge.To))
					{
						floating[edge.To] = Math.Max(floating.GetValueOrDefault(edge.To, ranks), here + 1);
					}
				}
			}

			foreach (var (id, d) in depth)
			{
				_rank[id] = d;
			}

			// The depth and floating keys are disjoint, so neither loop overwrites the other.
			foreach (var (id, d) in floating)
			{
				_rank[id] = d;
			}
		}

		/// <summary>The stages, in the order the workflow lists them.</summary>
		private ImmutableArray<WorkflowStage> BuildStages()
		{
			var stages = Order();

			// Positions must exist before folding and returns are resolved, because
			// FirstStageAfter and StagesBefore break ties on them.
			for (var i = 0; i < stages.Count; i++)
			{
				_position[stages[i].Id] = i;
			}

			var folded = new Dictionary<string, List<string>>(StringComparer.Ordinal);

			foreach (var node in Nodes.Where(n => !WorkflowStageOutline.IsStage(n)))
			{
				// A non-stage node from which no stage can be reached is folded nowhere and does
				// not appear in the outline.
				var owner = FirstStageAfter(node.Id);

				if (owner is not null)
				{
					if (!folded.TryGetValue(owner, out var list))
					{
						folded[owner] = list = [];
					}

					list.Add(node.Id);
				}
			}

			var returns = new Dictionary<string, List<WorkflowStageReturn>>(StringComparer.Ordinal);

			foreach (var edge in _returns)
			{
				// The stage a stage-side back-edge names is itself; an authored handler or
				// retry names the first stage at or after it. Both are "resume here".
				var target = WorkflowStageOutline.IsStage(_nodes[edge.To]) ? edge.To : FirstStageAfter(edge.To);

				if (target is null)
				{
					continue;
				}

				var item = new WorkflowStageReturn(target, NameOf(_nodes[target]), LabelOf(edge), edge.IsFailure);

				foreach (var id in StagesBefore(edge.From))
				{
					if (!returns.TryGetValue(id, out var list))
					{
						returns[id] = list = [];
					}

					// Equal return entries reached through several paths are listed once per
					// stage.
					if (!list.Contains(item))
					{
						list.Add(item);
					}
				}
			}

			return [.. stages.Select(node => new WorkflowStage(
				node.Id,
				node.Type,
				NameOf(node),
				_rank.GetValueOrDefault(node.Id),
				EntryNotes(node.Id),
				[.. returns.GetValueOrDefault(node.Id) ?? []],
				[.. (folded.GetValueOrDefault(node.Id) ?? []).OrderBy(id => _order[id])]))];
		}

		/// <summary>
		/// The graph's completed outcome first, followed by its literal user's path:
		/// rejection, termination, and then side work.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Ranks are still computed first: their topological traversal consumes an ordered queue,
		/// and later tie-breaks use the authored order. A completed End belongs with the terminal
		/// outcome and is the last step of a nondeterminate path, not a truthy admission gate (§7.3).
		/// </para>
		/// <para>
		/// A stage shared by the completed route and a failure or otherwise incomplete route keeps
		/// its receiving primary slot. A side branch may follow its cause but may not move that
		/// modular neighbour and recursively displace the main chain. A multi-predecessor join stays
		/// in the required receiving neighbourhood unless neither side acknowledges it; then it
		/// belongs to the later side work rather than wedging an unrelated pair together.
		/// </para>
		/// </remarks>
		private List<WorkflowNode> Order()
		{
			// Baseline order: rank first, then authored index. The main-path pass below only
			// regroups this list and never re-sorts it.
			var ordered = Nodes.Where(WorkflowStageOutline.IsStage)
				.OrderBy(n => _rank.GetValueOrDefault(n.Id))
				.ThenBy(n => _order[n.Id])
				.ToList();

			var main = MainPath();

			// Empty when no completed end is reachable from a trigger along forward edges.
			if (main.Count == 0)
			{
				return ordered; // Nothing terminal yet: today's order, left where it falls
			}

			var result = new List<WorkflowNode>(ordered.Count);
			var emitted = new HashSet<string>(StringComparer.Ordinal);

			foreach (var node in ordered.Where(n => main.Contains(n.Id)))
			{
				if (emitted.Add(node.Id))
				{
					result.Add(node);
				}

				// The side work a main-path node leads into comes next, with its own
				// consequences immediately following the stage that raises them. A recovery path
				// may pass through the terminal outcome again, so membership alone is not
				// authority to recurse.
				EmitSideBranches(node.Id, main, emitted, result, [node.Id]);
			}

			// Stages that neither the main path nor its side branches reached keep their baseline
			// order at the end.
			result.AddRange(ordered.Where(n => emitted.Add(n.Id)));

			return result;
		}

		private void EmitSideBranches(string from, HashSet<string> main, HashSet<string> emitted, List<WorkflowNode> ordered, HashSet<string> visited)
		{
			foreach (var edge in _forward.Where(e => e.From == from).Concat(_failures.Where(e => e.From == from)))
			{
				var node = _nodes[edge.To];

				// visited is seeded per main-path node, so a branch shared by two main-path nodes
				// is walked again from the second one. emitted still places each stage only once.
				if (!visited.Add(node.Id))
				{
					continue; // a cycle, or shared work already placed once
				}

				if (WorkflowStageOutline.IsStage(node) && main.Contains(node.Id))
				{
					continue; // a main-path stage keeps its place on the main path
				}

				// Non-stage nodes are not emitted but are walked through, so stages beyond them
				// still follow their cause.
				if (WorkflowStageOutline.IsStage(node) && emitted.Add(node.Id))
				{
					ordered.Add(node);
				}

				EmitSideBranches(node.Id, main, emitted, ordered, visited);
			}
		}

		/// <summary>The forward nodes on at least one path from the workflow's entry to a completed end</summary>
		private HashSet<string> MainPath()
		{
			var ends = Reach(
				Nodes.Where(n => n.Type == WorkflowNodeType.End && IsCompletedEnd(n)).Select(n => n.Id),
				backwards: true);
			var starts = Reach(Nodes.Where(n => n.Type == WorkflowNodeType.Trigger).Select(n => n.Id), backwards: false);

			// Main path means reachable from a trigger and also able to reach a completed end. A
			// branch that only leads to another outcome is excluded.
			ends.IntersectWith(starts);

			return ends;
		}

		/// <summary>Every node joined to any of <paramref name="starts"/> along forward edges</summary>
		private HashSet<string> Reach(IEnumerable<string> starts, bool backwards)
		{
			var seen = new HashSet<string>(StringComparer.Ordinal);
			var queue = new Queue<string>();

			foreach (var start in starts)
			{
				if (seen.Add(start))
				{
					queue.Enqueue(start);
				}
			}

			while (queue.Count > 0)
			{
				var id = queue.Dequeue();

				// Only forward edges are followed. Returns and failures never widen the main path.
				foreach (var edge in _forward.Where(e => (backwards ? e.To : e.From) == id))
				{
					var next = backwards ? edge.From : edge.To;

					if (seen.Add(next))
					{
						queue.Enqueue(next);
					}
				}
			}

			return seen;
		}

		/// <summary>The first stage the work held at <paramref name="id"/> runs, or <see langword="null"/></summary>
		/// <remarks>
		/// Breadth-first from the node, stopping where it finds a stage; among several, the one
		/// the workflow lists first. A folded node belongs to that stage, because it is done on
		/// the way to it. Where a node has no forward edge, its non-failure returns - an authored
		/// retry or handler - are followed instead.
		/// </remarks>
		private string? FirstStageAfter(string id)
		{
			var seen = new HashSet<string> { id };
			var frontier = new List<string> { id };
			var stages = new List<string>();

			// Stops at the first breadth-first level that holds any stage, so a nearer stage
			// always wins over a farther one.
			while (frontier.Count > 0 && stages.Count == 0)
			{
				var next = new List<string>();

				foreach (var node in frontier)
				{
					var forward = _forward.Where(e => e.From == node).Select(e => e.To).ToList();

					if (forward.Count == 0)
					{
						// Failure returns are skipped, so a helper is never folded into the stage
						// its failure resumes.
						forward = _returns.Where(e => e.From == node && !e.IsFailure).Select(e => e.To).ToList();
					}

					foreach (var to in forward)
					{
						if (WorkflowStageOutline.IsStage(_nodes[to]))
						{
							stages.Add(to);
						}
						else if (seen.Add(to))
						{
							next.Add(to);
						}
					}
				}

				frontier = next;
			}

			// Ties within a level go to the stage placed earliest. A stage with no position sorts
			// last.
			return stages.Count == 0 ? null : stages.OrderBy(s => _position.GetValueOrDefault(s, int.MaxValue)).First();
		}

		/// <summary>The stages whose work <paramref name="id"/> acknowledges, the workflow's declared order first</summary>
		/// <remarks>
		/// Walks the forward edges backwards, through whatever does the work, until it meets
		/// stages.
		/// </remarks>
		private List<string> StagesBefore(string id)
		{
			// A stage-side back-edge credits only the stage it leaves from.
			if (WorkflowStageOutline.IsStage(_nodes[id]))
			{
				return [id]; // A back-edge drawn into the middle of the stage it names
			}

			var stages = new List<string>();
			var seen = new HashSet<string>(StringComparer.Ordinal) { id };
			var frontier = new Queue<string>([id]);

			while (frontier.Count > 0)
			{
				var node = frontier.Dequeue();

				// Walks backward through non-stage nodes only. The first stage met on each path
				// ends that path.
				foreach (var edge in _forward.Where(e => e.To == node))
				{
					if (WorkflowStageOutline.IsStage(_nodes[edge.From]))
					{
						if (!stages.Contains(edge.From))
						{
							stages.Add(edge.From);
						}
					}
					else if (seen.Add(edge.From))
					{
						frontier.Enqueue(edge.From);
					}
				}
			}

			return [.. stages.OrderBy(s => _position.GetValueOrDefault(s, int.MaxValue))];
		}

		/// <summary>The few reasons <paramref name="stageId"/> runs now, the workflow's declared order first</summary>
		/// <remarks>
		/// Breadth-first over the forward edges backwards: a stage is the nearest thing that did
		/// the work, and the work between two stages is one fact about the later one, not one
		/// per node. A failure edge reads differently from an ordinary one - "if that fails".
		/// </remarks>
		private ImmutableArray<string> EntryNotes(string stageId)
		{
			var notes = new List<string>();
			Collect(stageId, [stageId], notes);

			// A stage also begins with whatever failed above it and handed over here.
			foreach (var edge in _failures.Where(e => e.To == stageId))
			{
				Add(notes, "if " + NameOf(_nodes[edge.From]) + " fails");
			}

			// The cap applies after the failure notes have been appended, so those are the first
			// to be dropped when there are more than MaxEntryNotes.
			return [.. notes.Take(MaxEntryNotes)];
		}

		/// <summary>Collects the notes above <paramref name="id"/>, walking back until a stage speaks</summary>
		private void Collect(string id, HashSet<string> visited, List<string> notes)
		{
			foreach (var edge in _forward.Where(e => e.To == id))
			{
				var from = _nodes[edge.From];

				// Non-stage predecessors are explored before their own edge adds a note, so notes
				// from further back come first. visited keeps a shared helper from being walked
				// twice.
				if (!WorkflowStageOutline.IsStage(from) && visited.Add(from.Id))
				{
					Collect(from.Id, visited, notes);
				}

				// A note is also taken from an edge leaving a stage, for example its label or exit
				// name.
				var note = NoteOf(edge, from);

				if (note is not null)
				{
					Add(notes, note);
				}
			}
		}

		private static void Add(List<string> notes, string note)
		{
			// Comparison is exact and ordinal, so notes that differ only in case or spacing are
			// both kept.
			if (!notes.Contains(note, StringComparer.Ordinal))
			{
				notes.Add(note);
			}
		}

		/// <summary>The authored reason for taking <paramref name="edge"/></summary>
		/// <remarks>
		/// The edge's own wording first, since an author wrote <c>label</c> or a <c>when</c>
		/// value to be read.
		/// </remarks>
		private static string? LabelOf(WorkflowEdge edge)
		{
			if (string.IsNullOrWhiteSpace(edge.Label))
			{
				// The case value is used only when the label is blank, and an empty case value
				// gives no label.
				return edge.CaseValue?.Value is { Length: > 0 } value ? value : null;
			}

			return edge.Label.ReplaceLineEndings(" ").Trim();
		}

		private static string? NoteOf(WorkflowEdge edge, WorkflowNode from)
		{
			var name = NameOf(from);

			if (LabelOf(edge) is { } label)
			{
				return name + Arrow + label;
			}

			return from.Type switch
			{
				WorkflowNodeType.Condition when edge.ExitKey == "then" => "if " + ConditionText(from),
				WorkflowNodeType.Condition when edge.ExitKey == "else" => "if not " + ConditionText(from),
				WorkflowNodeType.Delay when from.GetText("duration")?.Trim() is { Length: > 0 } duration => "after " + duration,
				WorkflowNodeType.Delay => "after a delay",
				WorkflowNodeType.Parallel => "in parallel",
				WorkflowNodeType.Join => null,
				_ => Layout.WorkflowEdgeRouter.LabelOf(edge, from) is { } exit
					? name + Arrow + (exit == "default" ? "otherwise" : exit)
					: WorkflowStageOutline.IsStage(from) ? null : "after " + name,
			};
		}

		private static string ConditionText(WorkflowNode node)
		{
			if (!string.IsNullOrWhiteSpace(node.Name))
			{
				return NameOf(node);
			}

			return node.GetText("if")?.Trim() is { Length: > 0 } condition ? condition : node.Id;
		}
	}
}
