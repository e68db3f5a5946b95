namespace Zensavex.Application.Services.Automation;

using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Layout;

/// <summary>Applies one <see cref="WorkflowEditorIntent"/> to a document, so that every caller reads the same
/// edit the same way.</summary>
public static class WorkflowIntents
{
    /// <summary>Said for a transition that is no longer on the graph: the canvas was drawn before it left.</summary>
    public const string StaleTransition = "That connection is no longer there.";

    /// <summary>Said for a position outside the plane, which a canvas's pixels never reach.</summary>
    public const string OffCanvas = "That is too far out on the canvas.";

    /// <summary>Said when the edited document cannot be written as one YAML file because it would be too
    /// large; the edit is refused and the document stays as it was.</summary>
    private const string TooLarge = "Zensavex could not write this change as YAML: the file would be too large.";

    private const string UsesKey = "uses";

    private const string PresetKey = "preset";

    private const string LabelKey = "label";

    /// <summary>Applies <paramref name="intent"/> to <paramref name="document"/>.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> or <paramref name="intent"/> is null.</exception>
    /// <exception cref="ArgumentException">The request names nothing the operation can act on; see the
    /// editor's reference.</exception>
    public static WorkflowEditResult Apply(WorkflowDocument document, WorkflowEditorIntent intent)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(intent);
        // Edits that can create, rename or delete ids are returned as the operation gave them; the
        // others pass through Unchanged so an edit leaving the text alike returns the same
        // document.
        var result = intent switch
        {
            WorkflowEditorIntent.SetWorkflowField set => Unchanged(
                document, WorkflowEdits.SetWorkflowField(document, set.Key, set.Value)),
            WorkflowEditorIntent.MoveNodes move => MoveNodes(document, move),
            WorkflowEditorIntent.Connect connect => WorkflowEdits.Connect(
                document, connect.From, connect.To, connect.Exit),
            WorkflowEditorIntent.Delete delete => Delete(document, delete),
            WorkflowEditorIntent.AddNode add => AddNode(document, add),
            WorkflowEditorIntent.SetNodeName set => Unchanged(
                document, WorkflowEdits.SetNodeName(document, set.NodeId, set.Name)),
            WorkflowEditorIntent.SetNodeField set => Unchanged(
                document, WorkflowEdits.SetFieldValue(document, set.NodeId, PathOf(set.Path, parameter: nameof(intent)), set.Value)),
            WorkflowEditorIntent.RenameFieldKey set => Unchanged(
                document, WorkflowEdits.RenameFieldKey(document, set.NodeId, PathOf(set.Path, parameter: nameof(intent)), set.OldKey, set.NewKey)),
            WorkflowEditorIntent.RenameNode set => WorkflowEdits.RenameNode(document, set.NodeId, set.NewId),
            WorkflowEditorIntent.ApplyPreset preset => Unchanged(document, ApplyPreset(document, preset)),
            WorkflowEditorIntent.ConvertConditionKind convert => WorkflowEdits.ConvertConditionKind(
                document, convert.NodeId, convert.Confirmed),
            WorkflowEditorIntent.SetTransitionField set => Unchanged(document, SetTransitionField(document, set)),
            WorkflowEditorIntent.SetTransitionBack set => Unchanged(
                document, OnTransition(document, set.Edge, edge => WorkflowEdits.SetTransitionBack(document, edge.Path, set.Back))),
            WorkflowEditorIntent.CreateLoop create => WorkflowEdits.CreateLoop(document, Items(create.NodeIds)),
            WorkflowEditorIntent.SetLoopField set => Unchanged(
                document, WorkflowEdits.SetLoopField(document, set.LoopId, set.Key, set.Value)),
            _ => throw new ArgumentOutOfRangeException(nameof(intent), intent.GetType().Name,
                "A request WorkflowIntents does not apply."),
        };
        return result;
    }

    /// <summary>A drawing's <see cref="WorkflowFieldStep"/>s turned into the <see cref="YamlPath"/> the
    /// operation takes, appending the keys and indexes in order.</summary>
    /// <exception cref="ArgumentException">A step is null, or names both a key and an index, or neither.</exception>
    /// <exception cref="ArgumentOutOfRangeException">An index is negative.</exception>
    public static YamlPath PathOf(ImmutableArray<WorkflowFieldStep> steps, string? parameter = null)
    {
        var path = YamlPath.Root;
        foreach (var step in Items(steps))
        {
            // Equality of the two null checks catches both cases at once: both null or both set
            // means the step names neither or both.
            if (step is null || (step.Key is null) == (step.Index is null))
            {
                throw new ArgumentException(
                    "A step of a field's path names a key or an index: exactly one of them.", parameter);
            }

            if (step.Index is { } index && index < 0)
            {
                throw new ArgumentOutOfRangeException(parameter, step.Index, "A list index is not negative.");
            }

            // Index is known non-null here because exactly one of Key and Index is set.
            path = step.Key is { } key ? path.Append(key) : path.Append(step.Index!.Value);
        }

        return path;
    }

    /// <summary>A <paramref name="coordinate"/> rounded to the whole pixel a document stores it as: finite and
    /// inside 32 bits, or it is no canvas position at all.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="coordinate"/> is infinite, not a number,
    /// or past 32 bits.</exception>
    public static int Round(double coordinate)
    {
        // Midpoints round away from zero, so 2.5 becomes 3 and -2.5 becomes -3, instead of the
        // banker's rounding that would give 2 and -2.
        var rounded = Math.Round(coordinate, MidpointRounding.AwayFromZero);
        if (!double.IsFinite(rounded) || rounded is < int.MinValue or > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(coordinate), coordinate,
                "A coordinate is a finite number within 32 bits.");
        }

        return (int)rounded;
    }

    /// <summary>The line in <paramref name="graph"/> that <paramref name="edge"/> says has those two ends and
    /// that exact written slot, or null when the line in that slot no longer goes there. Equality of a slot is
    /// exact, because the edit must land on exactly the one drawn.</summary>
    public static WorkflowEdge? Resolve(WorkflowGraph graph, WorkflowEdgeRef edge)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(edge);
        foreach (var candidate in graph.Edges)
        {
            if (!string.Equals(candidate.From, edge.From, StringComparison.Ordinal)
                || !string.Equals(candidate.Slot, edge.Slot, StringComparison.Ordinal))
            {
                continue;
            }

            // The first edge with this source and slot decides the answer: if it now points
            // elsewhere, the slot was redrawn and the reference is stale, so later edges are not
            // searched.
            return string.Equals(candidate.To, edge.To, StringComparison.Ordinal) ? candidate : null;
        }

        return null;
    }

    // --- Applying ---------------------------------------------------------------------------------------------

    private static WorkflowEditResult MoveNodes(WorkflowDocument document, WorkflowEditorIntent.MoveNodes move)
    {
        // A move's positions are whole pixels, the unit a document stores them in; a position off the plane
        // refuses the whole move.
        var positions = new Dictionary<string, WorkflowLayoutPoint>(StringComparer.Ordinal);
        foreach (var node in Items(move.Moves))
        {
            ArgumentNullException.ThrowIfNull(node);
            ArgumentNullException.ThrowIfNull(node.Id);
            // NaN and infinity throw from TryRound rather than refusing, because they are
            // malformed requests, not positions past the plane.
            if (!TryRound(node.X, out var x) || !TryRound(node.Y, out var y))
            {
                return new WorkflowEditResult(document, OffCanvas);
            }

            // A node named twice keeps its last position.
            positions[node.Id] = new WorkflowLayoutPoint(x, y);
        }

        // An empty or default Moves array is no change and returns the document untouched.
        if (positions.Count == 0)
        {
            return new WorkflowEditResult(document);
        }

        // A move of nodes that are all on the graph to exactly the positions the layout already draws them at
        // changes nothing, and leaves the document as it is.
        var graph = document.Graph;
        // The no-op check only runs when every id is on the graph; a move naming an unknown node
        // goes to the operation, which decides what to do with it.
        if (positions.Keys.All(id => graph.FindNode(id) is not null))
        {
            var drawn = WorkflowAutoLayout.Positions(graph);
            // A move is dropped only when every position equals the drawn one; one differing node
            // makes it a real move of all of them.
            if (positions.All(p => drawn.TryGetValue(p.Key, out var point) && point == p.Value))
            {
                return new WorkflowEditResult(document);
            }
        }

        return WorkflowEdits.MoveNodes(document, positions);
    }

    private static WorkflowEditResult Delete(WorkflowDocument document, WorkflowEditorIntent.Delete delete)
    {
        var nodeIds = Items(delete.NodeIds).Distinct(StringComparer.Ordinal).ToList();
        var loopIds = Items(delete.LoopIds).Distinct(StringComparer.Ordinal).ToList();
        var edgeRefs = Items(delete.Edges).ToList();
        // An empty selection is no change, checked before the null scan so a default request never
        // throws.
        if (nodeIds.Count == 0 && loopIds.Count == 0 && edgeRefs.Count == 0)
        {
            return new WorkflowEditResult(document);
        }

        // A request that cannot name what it would remove is mistaken, not filtered: a null element is no
        // one's selection.
        if (nodeIds.Any(id => id is null) || loopIds.Any(id => id is null) || edgeRefs.Any(r => r is null))
        {
            throw new ArgumentException("A delete request names no null id or transition.", nameof(delete));
        }

        // The transitions drawn: resolved to the lines they point at, once each whatever the request names one
        // twice as, and refused when a request names one the graph no longer has.
        var graph = document.Graph;
        var edges = new List<WorkflowEdge>();
        foreach (var reference in edgeRefs)
        {
            // Every reference is resolved against the graph as it was drawn, before any removal,
            // so a stale one refuses the whole delete with nothing applied.
            var edge = Resolve(graph, reference);
            if (edge is null)
            {
                return new WorkflowEditResult(document, StaleTransition);
            }

            // Two references to the same slot resolve to one path, and it is disconnected once; a
            // second Disconnect on a shifted list would hit another line.
            if (!edges.Any(e => e.Path.Equals(edge.Path)))
            {
                edges.Add(edge);
            }
        }

        // A loop goes first: removing one of its bodies leaves it with too few members, and the operation
        // refuses such a loop rather than rewriting it.
        var result = document;
        foreach (var loopId in loopIds)
        {
            var removed = WorkflowEdits.RemoveLoop(result, loopId);
            if (removed.IsRefused)
            {
                // Each refusal is answered against the original document, so a partly applied
                // delete is never returned.
                return new WorkflowEditResult(document, removed.Refusal!);
            }

            result = removed.Document;
        }

        // Transitions whose ends both stay are disconnected, the highest index first so the lower ones keep
        // their places; those touching a removed node go with that node.
        var goingAnyway = new HashSet<string>(nodeIds, StringComparer.Ordinal);
        // A transition whose source or target is being deleted is not disconnected here; removing
        // the node takes it along, and disconnecting it first would shift indexes that RemoveNodes
        // may rely on.
        var leftEmpty = edges.Where(e => !goingAnyway.Contains(e.From) && !goingAnyway.Contains(e.To))
            .OrderByDescending(e => e.Index ?? -1).ToList();
        foreach (var edge in leftEmpty)
        {
            var disconnected = WorkflowEdits.Disconnect(result, edge.Path);
            if (disconnected.IsRefused)
            {
                return new WorkflowEditResult(document, disconnected.Refusal!);
            }

            result = disconnected.Document;
        }

        if (nodeIds.Count > 0)
        {
            var removed = WorkflowEdits.RemoveNodes(result, nodeIds);
            if (removed.IsRefused)
            {
                return new WorkflowEditResult(document, removed.Refusal!);
            }

            result = removed.Document;
        }

        return new WorkflowEditResult(result);
    }

    private static WorkflowEditResult AddNode(WorkflowDocument document, WorkflowEditorIntent.AddNode add)
    {
        ArgumentNullException.ThrowIfNull(add.Type);
        if (add.X.HasValue != add.Y.HasValue)
        {
            throw new ArgumentException("A new node's X and Y come together or not at all.", nameof(add));
        }

        var spec = WorkflowNodeCatalog.Find(add.Type);
        if (spec is null)
        {
            return new WorkflowEditResult(document, $"Zensavex has no node type '{add.Type}'.");
        }

        // A 'uses' is written only into a node type that has a field for it.
        var uses = string.IsNullOrWhiteSpace(add.Uses) ? null : add.Uses;
        if (uses is not null && spec.Fields.All(f => f.Key != UsesKey))
        {
            return new WorkflowEditResult(document, $"{spec.Label} nodes take no 'uses'.");
        }

        // A position is given whole or not at all; one off the plane is refused.
        WorkflowLayoutPoint? position = null;
        if (add is { X: { } ax, Y: { } ay })
        {
            if (!TryRound(ax, out var px) || !TryRound(ay, out var py))
            {
                return new WorkflowEditResult(document, OffCanvas);
            }

            position = new WorkflowLayoutPoint(px, py);
        }

        var added = WorkflowEdits.AddNode(document, spec.Type, add.Name, position, add.After, add.Preset);
        if (added.IsRefused || uses is null)
        {
            return added;
        }

        var use = WorkflowEdits.SetField(added.Document, added.NodeId!, YamlPath.Of(UsesKey), uses);
        if (use.IsRefused)
        {
            // The add and its 'uses' are one edit: when the second part is refused, so is the whole, against
            // the document as it was.
            return new WorkflowEditResult(document, use.Refusal!);
        }

        // The connection made with the node is looked up again in the document that carries its 'uses'.
        var connected = added.Edge;
        // The edge from the first result belongs to the document before 'uses' was written; the
        // same path is found in the new graph so the caller gets an edge of the document it
        // receives, or null if the path no longer exists.
        return added with { Document = use.Document, Edge = connected is null ? null : use.Document.Graph.Edges.FirstOrDefault(e => e.Path.Equals(connected.Path)) };
    }

    /// <summary><paramref name="coordinate"/> rounded to the whole pixel a document stores it as, when it is
    /// inside 32 bits; <see langword="false"/> when it is past them, which is the one way a node's position
    /// leaves the plane.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="coordinate"/> is infinite or not a
    /// number.</exception>
    private static bool TryRound(double coordinate, out int value)
    {
        var rounded = Math.Round(coordinate, MidpointRounding.AwayFromZero);
        if (!double.IsFinite(rounded))
        {
            throw new ArgumentOutOfRangeException(nameof(coordinate), coordinate, "A coordinate is a finite number.");
        }

        // The bounds are checked on the double before the cast, since casting an out-of-range
        // double to int gives an unspecified value in an unchecked context.
        var fits = rounded >= int.MinValue && rounded <= int.MaxValue;
        value = fits ? (int)rounded : 0;
        return fits;
    }

    /// <summary>A result that would write back what is there leaves no trace: the document is the one it was
    /// given, whether the operation answered that way itself or its rendered text is the same.</summary>
    private static WorkflowEditResult Unchanged(WorkflowDocument document, WorkflowEditResult result)
    {
        if (result.IsRefused || ReferenceEquals(result.Document, document))
        {
            return result;
        }

        // An edit whose rendered YAML is the same text as the document's is no change.
        string rendered;
        try
        {
            rendered = WorkflowDocuments.Render(result.Document);
        }
        catch (YamlWriteException)
        {
            return new WorkflowEditResult(document, TooLarge);
        }

        try
        {
            // Both texts are rendered and compared ordinally, so an edit that only reorders or
            // reformats to identical YAML counts as no change, while any differing character
            // counts as a change.
            if (!string.Equals(WorkflowDocuments.Render(document), rendered, StringComparison.Ordinal))
            {
                return result;
            }
        }
        catch (YamlWriteException)
        {
            // The document itself is what does not fit now; a smaller change to it may, and is no less a change.
            return result;
        }

        // The original document comes back, but the new node, loop and edge ids are kept so the
        // caller can still select what it asked for; the edge is looked up again in the old graph
        // because its path is read against this document.
        return new WorkflowEditResult(document, null)
        {
            NodeId = result.NodeId,
            LoopId = result.LoopId,
            Edge = result.Edge is null ? null : document.Graph.Edges.FirstOrDefault(e => e.Path.Equals(result.Edge.Path)),
        };
    }

    /// <summary>A preset applied to a node, or its preset field cleared when the intent names none. A node
    /// whose spec has no preset field is refused here: SetField would write a 'preset:' key into a shape the
    /// file does not have.</summary>
    private static WorkflowEditResult ApplyPreset(WorkflowDocument document,
        WorkflowEditorIntent.ApplyPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset.NodeId);
        if (preset.PresetId is { } presetId)
        {
            return WorkflowEdits.ApplyPreset(document, preset.NodeId, presetId);
        }

        // The refusal names the node's kind, so the node is found and its spec's label read.
        var node = document.Graph.FindNode(preset.NodeId);
        var spec = node?.Spec;
        // When the node is not found, spec is null and the request goes to SetField, which gives
        // its own answer for an unknown id.
        if (spec is not null && spec.FindField(PresetKey) is null)
        {
            return new WorkflowEditResult(document, $"{spec.Label} nodes take no preset.");
        }

        // Clearing writes null to the preset field rather than removing the key, leaving how null
        // is written to SetField.
        return WorkflowEdits.SetField(document, preset.NodeId, YamlPath.Of(PresetKey), (string?)null);
    }

    /// <summary>Sets a transition's label or one of its case or route's own keys; a key outside
    /// <see cref="WorkflowIntents.TransitionKeys"/> is an error.</summary>
    private static WorkflowEditResult SetTransitionField(WorkflowDocument document,
        WorkflowEditorIntent.SetTransitionField set)
    {
        ArgumentNullException.ThrowIfNull(set.Key);
        // A key outside the list is a failure of the calling code, not a refusal to show; WorkflowEdits is the
        // operation's full vocabulary.
        if (!TransitionKeys.Contains(set.Key, StringComparer.Ordinal))
        {
            throw new ArgumentOutOfRangeException(nameof(set), set.Key,
                "Only a transition's label and a case or route's own keys are set here.");
        }

        // 'label' goes to the transition itself; every other listed key is written on the case or
        // route the edge belongs to.
        return OnTransition(document, set.Edge, edge => set.Key == LabelKey
            ? WorkflowEdits.SetTransitionLabel(document, edge.Path, set.Value)
            : WorkflowEdits.SetCaseField(document, edge.Path, set.Key, set.Value));
    }

    private static WorkflowEditResult OnTransition(WorkflowDocument document, WorkflowEdgeRef reference,
        Func<WorkflowEdge, WorkflowEditResult> edit)
    {
        ArgumentNullException.ThrowIfNull(reference);
        var edge = Resolve(document.Graph, reference);
        // A stale reference is a refusal shown to the user, not an exception, since the canvas can
        // lag behind the document.
        return edge is null ? new WorkflowEditResult(document, StaleTransition) : edit(edge);
    }

    /// <summary>A request's array, read as empty when it is <see langword="default"/>.</summary>
    private static IEnumerable<T> Items<T>(ImmutableArray<T> items)
        => (items.IsDefault ? ImmutableArray<T>.Empty : items);

    /// <summary>The keys a transition's fields are set by: its label and a case or route's own keys.</summary>
    public static ImmutableArray<string> TransitionKeys { get; } =
        ImmutableArray.Create("label", "equals", "key", "description", "option");
}
