using System.Collections.Immutable;
using System.Globalization;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Layout;

namespace Zensavex.Application.Services.Automation;

/// <summary>Every edit the workflow designer makes, as a mapping in and a mapping out.</summary>
/// <remarks>
/// Edits work on the YAML tree by key path from the root, so what is not being edited comes back
/// as it was, comments included. What each kind of node carries is <see cref="WorkflowNodeCatalog"/>'s.
/// </remarks>
public static class WorkflowEdits
{
    private const string NodesKey = "nodes";
    private const string LoopsKey = "loops";
    private const string LayoutKey = "layout";

    private const string NameKey = "name";
    private const string DescriptionKey = "description";
    private const string ToKey = "to";
    private const string LabelKey = "label";
    private const string BackKey = "back";

    private const string MembersKey = "members";

    private const string BrokenShape = "This part of the file has a shape Zensavex cannot edit here; fix it in the YAML tab.";
    private const string NoTransition = "There is no transition there.";

    // The longest a key may be once spelled for the file.
    private const int MaxKeyLength = 1024;

    private const string BrokenCharacter =
        "The text holds half of a character — part of an emoji, perhaps — that the file cannot store: type it again.";

    // The keys a condition and a switch are written with.
    private const string TypeKey = "type";
    private const string PresetKey = "preset";
    private const string IfKey = "if";
    private const string ThenKey = "then";
    private const string ElseKey = "else";
    private const string ValueKey = "value";
    private const string CasesKey = "cases";
    private const string DefaultKey = "default";
    private const string EqualsKey = "equals";
    private const string TrueToken = "true";

    // What a new loop is written with.
    private const string MaxIterationsKey = "maxIterations";
    private const string OnLimitKey = "onLimit";
    private const string NewLoopName = "Loop";
    private const int NewLoopMaxIterations = 3;
    private const string NewLoopOnLimit = "ask";

    /// <summary>Gives the workflow a name or a description.</summary>
    public static WorkflowEditResult SetWorkflowField(WorkflowDocument document, string key, string value)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(key);
        if (key != NameKey && key != DescriptionKey)
            throw new ArgumentOutOfRangeException(nameof(key), key, "Only the name and the description are set here.");

        var root = document.Tree.Root;
        if (string.IsNullOrWhiteSpace(value))
            return key == NameKey
                ? Refuse(document, "A workflow needs a name.")
                : Apply(WorkflowTree.Remove(root, YamlPath.Of(key)));

        var reason = Unstorable(value);
        if (reason is not null) return Refuse(document, reason);
        return Apply(
            WorkflowTree.Set(root, YamlPath.Of(key), YamlScalar.String(value), Rules(document)),
            document);
    }

    /// <summary>Renames a node — a setting under <c>name</c>, which is all a name is on a node.</summary>
    /// <remarks>Blank removes it, so the node shows its id.</remarks>
    public static WorkflowEditResult SetNodeName(WorkflowDocument document, string nodeId, string name)
        => SetField(document, nodeId, YamlPath.Of(NameKey), string.IsNullOrWhiteSpace(name) ? null : name);

    /// <summary>Sets one setting of one node to a value of text; <c>null</c> removes it.</summary>
    /// <remarks>
    /// Kind-aware: the written scalar takes the shape the setting's specification says — a boolean
    /// or a whole number as a plain value, a literal plain where it reads as one, text quoted.
    /// </remarks>
    /// <param name="document">The document the edit is made to.</param>
    /// <param name="nodeId">Which node is being edited.</param>
    /// <param name="field">Where in the node the setting lives, from the node's mapping.</param>
    /// <param name="value">The value the setting is set to; <c>null</c> removes it.</param>
    public static WorkflowEditResult SetField(WorkflowDocument document, string nodeId, YamlPath field, string value)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(nodeId);
        ArgumentNullException.ThrowIfNull(field);
        if (field.IsRoot) throw new ArgumentException("The path names no field of the node.", nameof(field));

        var node = FindEditableNode(document, nodeId);
        if (node is null) return Refuse(document, NotANode(document, nodeId));

        if (value is null)
            return SetField(document, nodeId, field, (YamlNode)null);

        var (scalar, reason) = ScalarFor(node.Spec is { } spec ? FieldAt(spec, field) : null, field, value);
        return scalar is not null
            ? SetField(document, nodeId, field, scalar)
            : Refuse(document, reason);
    }

    /// <summary>Sets one setting of one node to an already-built node; <c>null</c> removes it.</summary>
    public static WorkflowEditResult SetField(WorkflowDocument document, string nodeId, YamlPath field, YamlNode value)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(nodeId);
        ArgumentNullException.ThrowIfNull(field);
        if (field.IsRoot) throw new ArgumentException("The path names no field of the node.", nameof(field));

        var node = FindEditableNode(document, nodeId);
        if (node is null) return Refuse(document, NotANode(document, nodeId));

        if (value is not null)
        {
            // Every key along the path is checked before the value, because SetField may create
            // the intermediate mappings on its way to the value.
            var badKey = field.Segments.Where(s => s.IsKey)
                .Select(s => UnstorableKey(s.Key)).FirstOrDefault(r => r is not null)
                ?? Unstorable(value);
            if (badKey is not null) return Refuse(document, badKey);
        }

        var full = Concat(node.Path, field);
        var tree = document.Tree.Root;

        if (value is not null)
            return Apply(WorkflowTree.Set(tree, full, value, Rules(document)), document);

        // Removing a setting that is not there is not an edit: the same document comes back with
        // no refusal.
        if (WorkflowTree.Get(tree, full) is null)
            return new WorkflowEditResult(document, null);

        tree = WorkflowTree.Remove(tree, full);
        // A removal that empties the mapping above it takes that mapping too, as long as no
        // comment stands on it or on its key.
        for (int depth = full.Depth - 1; depth > node.Path.Depth; depth--)
        {
            var containerPath = Prefix(full, depth);
            if (WorkflowTree.Get(tree, containerPath) is not YamlMapping container
                || container.Entries.Length != 0 || container.DanglingComments.Length != 0
                || !containerPath.Last.IsKey
                || WorkflowTree.Get(tree, containerPath.Parent) is not YamlMapping parent
                || parent.GetEntry(containerPath.Last.Key) is not { } holder
                || holder.LeadingComments.Length != 0 || holder.TrailingComment is not null)
                break;
            tree = WorkflowTree.Remove(tree, containerPath);
        }
        return Apply(tree);
    }

    /// <summary>Adds a node of <paramref name="type"/>, with its starting settings and a place on the canvas.</summary>
    public static WorkflowEditResult AddNode(WorkflowDocument document, WorkflowNodeType type,
        string name = null, WorkflowLayoutPoint? position = null, string after = null, string preset = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var spec = WorkflowNodeCatalog.Get(type);
        if (after is not null && document.Graph.FindNode(after) is null)
            return Refuse(document, NotANode(document, after));

        var start = StartingPreset(spec, preset);
        if (start.Refusal is { } refused) return Refuse(document, refused);
        if (name is not null && Unstorable(name) is { } writerRefusal)
            return Refuse(document, writerRefusal);

        var id = WorkflowIds.Next(document, type);

        var entries = ImmutableArray.CreateBuilder<YamlEntry>();
        entries.Add(new YamlEntry(WorkflowNodeCatalog.Header[0].Key, YamlScalar.String(spec.TypeName)));
        entries.Add(new YamlEntry(NameKey,
            YamlScalar.String(!string.IsNullOrWhiteSpace(name) ? name : start.Name ?? "New " + spec.Label)));
        foreach (var field in spec.Fields)
            if (start.TryGetValue(field.Key, out var chosen))
                entries.Add(new YamlEntry(field.Key, chosen));
            else if (field.Initial is { } initially)
                entries.Add(new YamlEntry(field.Key, ScalarFor(field, YamlPath.Of(field.Key), initially).Scalar));

        var tree = WorkflowTree.Set(document.Tree.Root, YamlPath.Of(NodesKey, id),
            new YamlMapping(entries.ToImmutable()), Rules(document));
        if (tree is null) return Refuse(document, BrokenShape);

        var result = Apply(tree) with { NodeId = id };

        // A node added after another is wired from it, unless that node already has a
        // transition that is not a failure route.
        if (after is not null && !result.Document.Graph.EdgesFrom(after).Any(e => !e.IsFailure))
        {
            var chained = Connect(result.Document, after, id);
            if (!chained.IsRefused) result = result with { Document = chained.Document, Edge = chained.Edge };
        }

        // Every node not yet placed gets the auto layout's position; the new node gets the one
        // asked for, or one beside the node it follows.
        var laid = WorkflowAutoLayout.Positions(document.Graph);
        var writes = new List<(string Id, WorkflowLayoutPoint Point)>();
        // Every node without a stored position is written with its auto-layout position now, so
        // the canvas does not rearrange itself once one position is stored.
        foreach (var node in document.Graph.Nodes)
            if (!document.Graph.Layout.ContainsKey(node.Id) && writes.All(w => w.Id != node.Id))
                writes.Add((node.Id, laid[node.Id]));
        if (position is { } point) writes.Add((id, point));
        else
        {
            // With an after node, the new node is placed relative to it; origins maps the new id
            // to that node.
            Dictionary<string, string> origins = after is not null ? new(StringComparer.Ordinal) { [id] = after } : null;
            writes.Add((id, WorkflowAutoLayout.PlaceMissing(result.Document.Graph, laid, origins)[id]));
        }
        var grown = WriteLayout(result.Document, writes);
        // When the layout cannot be written, a node placed by the layout is still added without a
        // position, but an explicit position that cannot be stored refuses the whole edit.
        if (grown is null)
            return position is null ? result : Refuse(document, BrokenShape);
        // The document is re-read after the layout write, so the result's edge is looked up again
        // by path in the new graph.
        return Rebound(result, WorkflowDocuments.FromTree(new YamlDocument(grown)));
    }

    /// <summary>Points a <see cref="WorkflowEditResult"/>'s copy of its own edge at the re-read document.</summary>
    private static WorkflowEditResult Rebound(WorkflowEditResult result, WorkflowDocument document)
        => result with { Document = document, Edge = result.Edge is { } edge ? document.Graph.Edges.FirstOrDefault(e => e.Path.Equals(edge.Path)) : null };

    /// <summary>Removes nodes, every edge that led into the selection, their loop memberships and their layout entries.</summary>
    public static WorkflowEditResult RemoveNodes(WorkflowDocument document, IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(ids);

        var selected = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            if (document.Graph.FindNode(id) is null) return Refuse(document, NotANode(document, id));
            selected.Add(id);
        }
        if (selected.Count == 0) return new WorkflowEditResult(document, null);

        var tree = document.Tree.Root;

        // Transitions from nodes that stay into removed ones go first, last first so the
        // paths of the earlier ones stay valid.
        foreach (var edge in document.Graph.Edges.Reverse())
            if (selected.Contains(edge.To) && !selected.Contains(edge.From))
                tree = WorkflowTree.Remove(tree, edge.Path);

        // A removed node leaves the member lists of the loops it stood in.
        if (tree.Get(LoopsKey) is YamlMapping loops)
            foreach (var loop in loops.Entries)
            {
                if (loop.Value is not YamlMapping mapping) continue;
                if (mapping.Get(MembersKey) is not YamlSequence members) continue;
                // Walked backwards for the same reason: removing index i leaves indices below i
                // unchanged.
                for (int i = members.Items.Length - 1; i >= 0; i--)
                    if (members.Items[i].Value is YamlScalar member
                        && selected.Contains(member.Value))
                        tree = WorkflowTree.Remove(tree,
                            YamlPath.Of(LoopsKey, loop.Key.Value, MembersKey).Append(i));
            }

        foreach (var id in selected)
        {
            // The layout entry goes before the node; both removals are harmless when the key is
            // absent.
            tree = WorkflowTree.Remove(tree, YamlPath.Of(LayoutKey, NodesKey, id));
            tree = WorkflowTree.Remove(tree, YamlPath.Of(NodesKey, id));
        }
        return Apply(tree);
    }

    /// <summary>Renames a node's id — under <c>nodes:</c>, and in <c>layout.nodes:</c> if it has a position — and every reference to it.</summary>
    /// <remarks>Only the key is touched: the node's value, its comments and its place under <c>nodes:</c> are all kept.</remarks>
    public static WorkflowEditResult RenameNode(WorkflowDocument document, string oldId, string newId)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(oldId);
        ArgumentNullException.ThrowIfNull(newId);
        if (document.Graph.FindNode(oldId) is null) return Refuse(document, NotANode(document, oldId));
        // Renaming to the same id is not an edit, but the id is still reported on the result.
        if (string.Equals(oldId, newId, StringComparison.Ordinal))
            return new WorkflowEditResult(document, null) { NodeId = newId };
        if (WorkflowIds.Validate(document, newId, oldId) is { } problem) return Refuse(document, problem);

        var tree = document.Tree.Root;

        // Every place an id is written as an id.
        foreach (var (path, text) in WorkflowNodeReferences.Scalars(document))
            if (string.Equals(text, oldId, StringComparison.Ordinal))
                tree = WorkflowTree.Update(tree, path, _ => YamlScalar.String(newId));

        // Expressions that name the node in text follow the rename.
        foreach (var stated in document.Graph.TextFields)
        {
            var renamed = WorkflowExpressions.RenameNode(stated.Value, stated.Kind, oldId, newId);
            // RenameNode returns the same string instance when the text does not mention the node,
            // so reference equality tells which expressions actually need rewriting.
            if (!ReferenceEquals(renamed, stated.Value))
                tree = WorkflowTree.Update(tree, stated.Path, _ => YamlScalar.String(renamed));
        }

        // The layout rename only runs when the old id has a position; a node with none has nothing
        // under layout to rename.
        if (WorkflowNodeReferences.LayoutNodes(tree) is { } layout && layout.ContainsKey(oldId))
        {
            // Any stale layout entry already under the new id is removed first, so the rename
            // cannot leave two entries under one key.
            tree = WorkflowTree.Remove(tree, YamlPath.Of(LayoutKey, NodesKey, newId));
            tree = WorkflowTree.Update(tree, YamlPath.Of(LayoutKey, NodesKey),
                p => RenameKey((YamlMapping)p, oldId, newId));
        }
        tree = WorkflowTree.Update(tree, YamlPath.Of(NodesKey),
            nodes => RenameKey((YamlMapping)nodes, oldId, newId));

        return Apply(tree) with { NodeId = newId };
    }

    /// <summary>Wires an exit of <paramref name="fromId"/> to <paramref name="toId"/>: a single exit gets its target, a list exit or a case list gains an item.</summary>
    /// <remarks>
    /// <paramref name="exitHint"/> names the exit; without it the first exit still free is taken.
    /// </remarks>
    public static WorkflowEditResult Connect(WorkflowDocument document, string fromId, string toId, string exitHint = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(fromId);
        ArgumentNullException.ThrowIfNull(toId);

        var graph = document.Graph;
        // A node written as something other than a mapping, or empty, is not edited here.
        var source = FindEditableNode(document, fromId);
        if (source is null) return Refuse(document, NotANode(document, fromId));
        if (graph.FindNode(toId) is null) return Refuse(document, NotANode(document, toId));
        if (string.Equals(fromId, toId, StringComparison.Ordinal))
            return Refuse(document, "A node cannot lead to itself.");

        var spec = source.Spec;
        if (spec is null)
            return Refuse(document, $"{Name(source)} has a type Zensavex does not know; connect it in the YAML tab.");

        var mode = spec.ModeOf(source.Mapping);
        var (exit, reason) = exitHint is not null
            ? HintedExit(spec, mode, exitHint)
            : ChooseExit(source, spec, mode);
        if (exit is null) return Refuse(document, reason);

        // The same exit to the same target twice is refused, except for the arms of a case list.
        if (exit.Shape != WorkflowExitShape.Cases
            && graph.EdgesFrom(fromId).Any(e => e.ExitKey == exit.Key && string.Equals(e.To, toId, StringComparison.Ordinal)))
            return Refuse(document, $"{Name(source)} already leads to {toId} by {exit.Key}.");

        // A transition is back-marked when its target already reaches its source along flow edges.
        var back = Reaches(graph, toId, fromId);

        var path = source.Path.Append(exit.Key);
        var tree = document.Tree.Root;
        var current = WorkflowTree.Get(tree, path);
        YamlPath written;

        if (exit.Shape == WorkflowExitShape.Single)
        {
            written = path;
            tree = WorkflowTree.Set(tree, path, Target(toId, back), Rules(document));
        }
        else
        {
            // A list exit or a case list: the new item is appended, because the file's order is its order.
            if (current is not (null or YamlSequence or YamlScalar { IsAbsent: true }))
                return Refuse(document, BrokenShape);
            var sequence = current as YamlSequence ?? YamlSequence.Empty;
            var writtenItem = exit.Shape == WorkflowExitShape.List
                ? Target(toId, back)
                : CaseItem(exit, source.Mapping, sequence, toId, back);
            // The new item's index is the old length, because it is appended at the end; the
            // result's edge is then found by that path.
            written = path.Append(sequence.Items.Length);
            tree = WorkflowTree.Set(tree, path,
                sequence.WithInserted(sequence.Items.Length, new YamlItem(writtenItem)), Rules(document));
        }
        if (tree is null) return Refuse(document, BrokenShape);

        var rewritten = Apply(tree);
        return rewritten with { Edge = rewritten.Document.Graph.Edges.FirstOrDefault(e => e.Path.Equals(written)) };
    }

    /// <summary>Removes the transition written at <paramref name="edgePath"/>.</summary>
    /// <remarks>
    /// Addressed by where the transition is written, never by its endpoints: an exit with several
    /// transitions needs the one that was clicked, not the first with a matching target.
    /// </remarks>
    public static WorkflowEditResult Disconnect(WorkflowDocument document, YamlPath edgePath)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(edgePath);
        if (FindEdge(document, edgePath) is null) return Refuse(document, NoTransition);
        return Apply(WorkflowTree.Remove(document.Tree.Root, edgePath));
    }

    /// <summary>Sets or clears the label of the transition written at <paramref name="edgePath"/>.</summary>
    /// <remarks>A label is a <c>label:</c> key on that transition's own mapping, inserted where the mapping's order puts it; only the label is changed.</remarks>
    public static WorkflowEditResult SetTransitionLabel(WorkflowDocument document, YamlPath edgePath, string label)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(edgePath);
        if (label is not null && FindEdge(document, edgePath) is not null
            && Unstorable(label) is { } reason)
            return Refuse(document, reason);

        return string.IsNullOrWhiteSpace(label)
            ? EditTarget(document, edgePath, target => target.Without(LabelKey))
            : EditTarget(document, edgePath, target => target.ContainsKey(LabelKey)
                ? target.With(LabelKey, YamlScalar.String(label))
                : WorkflowTree.InsertCanonical(target, edgePath, new YamlEntry(LabelKey, YamlScalar.String(label)), Rules(document)));
    }

    /// <summary>Sets or clears <c>back: true</c> on the transition written at <paramref name="edgePath"/>.</summary>
    /// <remarks>Setting it inserts <c>back</c> where the mapping's order puts it; clearing it removes the key. Either way the transition keeps its target, its other keys and every comment.</remarks>
    public static WorkflowEditResult SetTransitionBack(WorkflowDocument document, YamlPath edgePath, bool back)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(edgePath);
        if (back)
            return EditTarget(document, edgePath, target => target.ContainsKey(BackKey)
                ? target.With(BackKey, YamlScalar.Literal(TrueToken))
                : WorkflowTree.InsertCanonical(target, edgePath,
                    new YamlEntry(BackKey, YamlScalar.Literal(TrueToken)), Rules(document)));
        // A transition that already says nothing of back is left as it is.
        if (FindEdge(document, edgePath) is { } edge && IsFlowAsWritten(WorkflowTree.Get(document.Tree.Root, edgePath)))
            return new WorkflowEditResult(document, null) { Edge = edge };

        return EditTarget(document, edgePath, target => target.Without(BackKey));
    }

    /// <summary>Whether the transition already says nothing of back: a bare target, or a mapping with no <c>back</c>, an empty one or a plain <c>back: false</c>.</summary>
    private static bool IsFlowAsWritten(YamlNode target) => target switch
    {
        YamlScalar => true,
        YamlMapping mapping => mapping.Get(BackKey) is null or YamlScalar { IsAbsent: true }
            or YamlScalar { IsPlain: true, Value: "false", Origin: not YamlScalarOrigin.String },
        _ => false,
    };

    /// <summary>Moves nodes by rewriting their coordinates under <c>layout.nodes:</c>; a graph not yet fully placed gets the auto layout's positions for the rest first.</summary>
    public static WorkflowEditResult MoveNodes(WorkflowDocument document, IReadOnlyDictionary<string, WorkflowLayoutPoint> positions)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(positions);

        var graph = document.Graph;
        foreach (var id in positions.Keys)
            if (graph.FindNode(id) is null) return Refuse(document, NotANode(document, id));

        var writes = new List<(string Id, WorkflowLayoutPoint Point)>();
        // Missing positions are filled only when some node lacks one; with every node placed, only
        // the moved nodes are written.
        if (!HasCompleteLayout(graph))
        {
            var laid = WorkflowAutoLayout.Positions(graph);
            foreach (var node in graph.Nodes)
                if (!graph.Layout.ContainsKey(node.Id) && writes.All(w => w.Id != node.Id))
                    writes.Add((node.Id, laid[node.Id]));
        }
        foreach (var node in graph.Nodes)
            if (positions.TryGetValue(node.Id, out var point))
            {
                // A moved node that was also missing a position is written once, at the position
                // asked for, not twice.
                var existing = writes.FindIndex(w => w.Id == node.Id);
                if (existing >= 0) writes[existing] = (node.Id, point);
                else writes.Add((node.Id, point));
            }
        return Apply(WriteLayout(document, writes), document);
    }

    /// <summary>The exit a new transition uses, or the reason there is none.</summary>
    private static (WorkflowExitSpec Exit, string Reason) ChooseExit(WorkflowNode node, WorkflowNodeTypeSpec spec, string mode)
    {
        // A node whose exits depend on a mode cannot pick an exit until the mode is set.
        if (spec.ModeField is { } modeField && mode is null)
            return (null, $"Set the {modeField.Key} of {Name(node)} first: its exits depend on it.");

        var applies = spec.Exits.Where(e => e.AppliesTo(mode)).ToList();
        // The first applying exit that is a list, a case list or a single exit not yet set is
        // taken, in the order the specification lists the exits.
        foreach (var exit in applies)
            if (exit.Shape != WorkflowExitShape.Single || !IsSet(node.Mapping, exit.Key))
                return (exit, null);

        var singles = applies.Where(e => e.Shape == WorkflowExitShape.Single).ToList();
        switch (singles)
        {
            // With every single exit taken, a node with only one single exit has it re-pointed;
            // with two or more, the choice is left to the author.
            case [var only]:
                return (only, null);

            case []:
                return (null, Name(node) + " ends the run: it has no exits.");

            default:
                return (null, Name(node) + " already uses " + string.Join(" and ", singles.Select(e => e.Key)) + ": change one of those transitions instead.");
        }
    }

    /// <summary>The exit a hint names, or the reason that exit cannot be written here.</summary>
    private static (WorkflowExitSpec Exit, string Reason) HintedExit(WorkflowNodeTypeSpec spec, string mode, string hint)
    {
        var named = spec.FindExit(hint);
        if (named is null) return (null, spec.Label + " nodes have no exit '" + hint + "'.");
        if (!named.AppliesTo(mode))
            return (null, $"'{hint}' is not an exit of {spec.Label} nodes in {mode} mode.");
        return (named, null);
    }

    /// <summary>A transition as written: its bare target, or a mapping of the target and <c>back: true</c>.</summary>
    private static YamlNode Target(string toId, bool back) => back
        ? new YamlMapping(ImmutableArray.Create(new YamlEntry(ToKey, YamlScalar.String(toId)), new YamlEntry(BackKey, YamlScalar.Literal(TrueToken))))
        : YamlScalar.String(toId);

    /// <summary>A new arm of a case list: the discriminator with a value no arm uses yet, the target, and <c>back: true</c> when it repeats.</summary>
    private static YamlMapping CaseItem(WorkflowExitSpec exit, YamlMapping node, YamlSequence items, string toId, bool back)
    {
        var discriminator = exit.Discriminator;
        var writtenItems = items.Items.Select(i => (i.Value as YamlMapping)?.Get(discriminator.Key))
            .OfType<YamlScalar>()
            .Select(s => s.Value)
            .ToHashSet(StringComparer.Ordinal);
        // A new arm takes the first option of the chosen option set not yet routed; failing that,
        // the prefix with the lowest free number counting from 1 (prefix1, prefix2, …). Without a
        // prefix the value is left empty.
        var value = exit.NewCasePrefix is { } prefix
            ? UnroutedOption(exit, node, writtenItems) ?? FreshPlaceholder(prefix, writtenItems)
            : "";

        var entries = ImmutableArray.CreateBuilder<YamlEntry>();
        entries.Add(new YamlEntry(discriminator.Key, YamlScalar.String(value)));
        entries.Add(new YamlEntry(ToKey, YamlScalar.String(toId)));
        if (back) entries.Add(new YamlEntry(BackKey, YamlScalar.Literal(TrueToken)));
        return new YamlMapping(entries.ToImmutable());
    }

    /// <summary>The first option of the node's selected option set that no arm routes yet, or <c>null</c>.</summary>
    private static string UnroutedOption(WorkflowExitSpec exit, YamlMapping node, HashSet<string> used)
        => exit.Selector is { } selector && exit.SelectorOptions is { } sets
           && node.Get(selector.Key) is YamlScalar { IsAbsent: false } chosen
           && node.Get(sets) is YamlMapping nested && nested.Get(chosen.Value) is YamlSequence options
            ? options.Items.Select(i => i.Value).OfType<YamlScalar>()
                .Where(s => !s.IsAbsent).Select(s => s.Value).FirstOrDefault(option => !used.Contains(option))
            : null;

    private static string FreshPlaceholder(string prefix, HashSet<string> used)
    {
        var index = 1;
        // Ends because the used set is finite: at most used.Count + 1 numbers are tried.
        for (;; index++)
        {
            var value = prefix + index.ToString(CultureInfo.InvariantCulture);
            if (!used.Contains(value)) return value;
        }
    }

    /// <summary>Edits a transition as a mapping, whether it is written as a bare target or as a mapping of <c>to</c> and its companions.</summary>
    private static WorkflowEditResult EditTarget(WorkflowDocument document, YamlPath edgePath, Func<YamlMapping, YamlMapping> edit)
    {
        var edge = FindEdge(document, edgePath);
        if (edge is null) return Refuse(document, NoTransition);
        var tree = document.Tree.Root;
        var target = WorkflowTree.Get(tree, edgePath) switch
        {
            YamlMapping existing => existing,
            YamlScalar bare => new YamlMapping(ImmutableArray.Create(new YamlEntry(ToKey, bare))),
            _ => null,
        };
        if (target is null) return Refuse(document, BrokenShape);
        var written = edit(target);
        // A transition outside a case list that is left with only its target goes back to the
        // bare target.
        var exit = ExitOf(document, edge);
        var inCases = exit?.Shape == WorkflowExitShape.Cases;
        // A transition outside a case list that is left with only an uncommented to collapses back
        // to its bare target. Case arms stay mappings, because the arm's discriminator belongs
        // beside the target.
        YamlNode value = !inCases
            && written is { DanglingComments.Length: 0, Entries: [{ Key.Value: ToKey, Value: YamlScalar to, LeadingComments.Length: 0, TrailingComment: null }] }
            ? to
            : written;
        return Apply(WorkflowTree.Update(tree, edgePath, _ => value));
    }

    private static WorkflowExitSpec ExitOf(WorkflowDocument document, WorkflowEdge edge)
        => document.Graph.FindNode(edge.From)?.Spec?.FindExit(edge.ExitKey) ?? WorkflowNodeCatalog.FindAnyExit(edge.ExitKey);

    private static WorkflowEdge FindEdge(WorkflowDocument document, YamlPath edgePath)
        => document.Graph.Edges.FirstOrDefault(e => e.Path.Equals(edgePath));

    /// <summary>Whether <paramref name="to"/> lies on a flow path from <paramref name="from"/>.</summary>
    private static bool Reaches(WorkflowGraph graph, string from, string to)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal) { from };
        var queue = new Queue<string>([from]);
        while (queue.TryDequeue(out var id))
        {
            if (string.Equals(id, to, StringComparison.Ordinal)) return true;
            foreach (var edge in graph.EdgesFrom(id))
            {
                // Back-marked transitions and edges to nodes that do not exist are not followed;
                // the seen set bounds the search to each node once, so cycles end.
                if (edge.IsBack || graph.FindNode(edge.To) is null || !seen.Add(edge.To)) continue;
                queue.Enqueue(edge.To);
            }
        }
        return false;
    }

    /// <summary>Whether the node's mapping carries <paramref name="key"/> with a value, not an empty one.</summary>
    private static bool IsSet(YamlMapping node, string key)
        => node.Get(key) is not (null or YamlScalar { IsAbsent: true });

    /// <summary>Whether every node of the graph has a position.</summary>
    private static bool HasCompleteLayout(WorkflowGraph graph)
        => graph.Nodes.Length > 0 && graph.Nodes.All(n => graph.Layout.ContainsKey(n.Id));

    /// <summary>Writes the positions under <c>layout.nodes</c>, in order, into what is there already.</summary>
    /// <returns>The new root, or <c>null</c> where the file holds something there that is not a mapping.</returns>
    private static YamlMapping WriteLayout(
        WorkflowDocument document, IEnumerable<(string Id, WorkflowLayoutPoint Point)> writes)
    {
        var tree = document.Tree.Root;
        var nodes = YamlPath.Of(LayoutKey, NodesKey);
        // A missing or empty layout.nodes starts as an empty mapping; any other shape stops the
        // write with null.
        YamlMapping positions = WorkflowTree.Get(tree, nodes) switch
        {
            YamlMapping placed => placed,
            null or YamlScalar { IsAbsent: true } => YamlMapping.Empty,
            _ => null,
        };
        if (positions is null) return null;
        // Positions are written in list order, so a later write for the same id overwrites an
        // earlier one.
        foreach (var (id, point) in writes)
            positions = positions.With(id, YamlSequence.Of([Coordinate(point.X), Coordinate(point.Y)]));
        return WorkflowTree.Set(tree, nodes, positions, Rules(document));
    }

    /// <summary>A grid coordinate as it is written in the file: a plain integer scalar.</summary>
    private static YamlScalar Coordinate(int value)
        => YamlScalar.Literal(value.ToString(CultureInfo.InvariantCulture));

    /// <summary>The scalar a text is written as for a setting of this kind, or the reason it cannot be.</summary>
    private static (YamlScalar Scalar, string Reason) ScalarFor(WorkflowFieldSpec field, YamlPath path, string value)
    {
        // The key named in refusal messages is the last key, or the whole path where the last
        // segment is an index.
        var key = path.IsRoot ? "" : path.Last.Key ?? path.ToString();
        switch (field?.Kind)
        {
            case WorkflowFieldKind.Boolean:
                // Only the exact lowercase tokens true and false are taken as booleans.
                if (value is not (TrueToken or "false"))
                    return (null, "'" + key + "' is true or false.");
                return (YamlScalar.Literal(value), null);
            case WorkflowFieldKind.Integer:
                if (!WorkflowValueGrammar.TryParseInteger(value, out var number))
                    return (null, "'" + key + "' is a whole number.");
                // The number is written back in invariant form, so the written text is the parsed
                // value and not the input as typed.
                return (YamlScalar.Literal(number.ToString(CultureInfo.InvariantCulture)), null);
            case WorkflowFieldKind.Literal:
                var literal = YamlScalar.Literal(value);
                // A literal is written plain only when it reads as a non-string literal; empty
                // text or text that would read as a string is quoted, so the file reads back the
                // same value.
                return (value.Length > 0 && WorkflowValueGrammar.ClassifyLiteral(literal) != WorkflowLiteralKind.String
                    ? literal
                    : YamlScalar.String(value), null);
        }
        return (YamlScalar.String(value), null);
    }

    /// <summary>The scalar setting a path relative to a node names, or <c>null</c> where it names none.</summary>
    private static WorkflowFieldSpec FieldAt(WorkflowNodeTypeSpec spec, YamlPath relative)
    {
        if (!relative[0].IsKey) return null;
        var key = WorkflowNodeCatalog.Classify(spec, relative[0].Key);
        return key.Role switch
        {
            WorkflowNodeKeyRole.Header or WorkflowNodeKeyRole.Field
                or WorkflowNodeKeyRole.Policy or WorkflowNodeKeyRole.Selector => InField(key.Field, relative, 1),
            WorkflowNodeKeyRole.Exit or WorkflowNodeKeyRole.ForeignExit => InExit(key.Exit, relative, 1),
            _ => null,
        };
    }

    private static WorkflowFieldSpec InField(WorkflowFieldSpec field, YamlPath path, int depth)
    {
        // The path ends at this field: only a scalar field names a single setting.
        if (depth == path.Depth) return field.IsScalar ? field : null;

        var segment = path[depth];
        // A scalar field also written as a list form is entered by index; the index is skipped and
        // the item read as a record.
        if (field.ListForm is { } listForm && !segment.IsKey)
            return InRecord(listForm, path, depth + 1);

        switch (field.Kind)
        {
            case WorkflowFieldKind.Record:
                return segment.IsKey ? InRecord(field.Record, path, depth) : null;
            case WorkflowFieldKind.RecordList:
                return segment.IsKey ? null : InRecord(field.Record, path, depth + 1);
            case WorkflowFieldKind.StringList:
            case WorkflowFieldKind.EnumList:
            case WorkflowFieldKind.NodeReferenceList:
                if (segment.IsKey || depth + 1 != path.Depth) return null;
                return new WorkflowFieldSpec(field.Key,
                    field.Kind == WorkflowFieldKind.NodeReferenceList ? WorkflowFieldKind.NodeReference : WorkflowFieldKind.Text);
            case WorkflowFieldKind.TemplateMap:
                return new WorkflowFieldSpec(field.Key, WorkflowFieldKind.Template);
            case WorkflowFieldKind.TypeMap:
            case WorkflowFieldKind.OptionsMap:
                return new WorkflowFieldSpec(field.Key, WorkflowFieldKind.Text);
            default:
                return null;
        }
    }

    private static WorkflowFieldSpec InRecord(WorkflowRecordSpec spec, YamlPath path, int depth)
        => depth < path.Depth && path[depth].IsKey && spec.Find(path[depth].Key) is { } field
            ? InField(field, path, depth + 1)
            : null;

    private static WorkflowFieldSpec InExit(WorkflowExitSpec exit, YamlPath path, int depth)
    {
        // A single exit's keys follow straight after the exit key; a list exit or a case list
        // first takes an item index.
        var start = exit.Shape == WorkflowExitShape.Single ? depth : depth + 1;
        if (exit.Shape != WorkflowExitShape.Single && (depth >= path.Depth || path[depth].IsKey))
            return null;
        // A path ending at a single or list item is the target itself; a whole case arm is not a
        // scalar setting.
        if (start == path.Depth)
            return exit.Shape != WorkflowExitShape.Cases ? WorkflowNodeCatalog.Target.Find(ToKey) : null;
        return InRecord(exit.Shape == WorkflowExitShape.Cases ? exit.Item : WorkflowNodeCatalog.Target, path, start);
    }

    /// <summary>The node, where it is written as a mapping or left empty; otherwise <c>null</c>.</summary>
    private static WorkflowNode FindEditableNode(WorkflowDocument document, string id)
    {
        var node = document.Graph.FindNode(id);
        // A node left empty counts as editable, so its first setting can be written into it.
        return node is not null && WorkflowTree.Get(document.Tree.Root, node.Path) is YamlMapping or YamlScalar { IsAbsent: true }
            ? node
            : null;
    }

    private static string Unstorable(string text)
        => CanonicalYamlWriter.HasLoneSurrogate(text) ? BrokenCharacter : null;

    private static string UnstorableKey(string key)
    {
        var reason = Unstorable(key);
        if (reason is not null) return reason;
        // The length is measured on the key as it would be spelled in the file, quoting and
        // escapes included, not on the raw text.
        return YamlScalarFormat.SpellString(key, YamlScalarContext.Block, true, 0).Text.Length <= MaxKeyLength
            ? null
            : $"A key in the file can be at most {MaxKeyLength} characters long.";
    }

    private static string Unstorable(YamlNode node) => node switch
    {
        YamlScalar scalar => Unstorable(scalar.Value),
        YamlMapping mapping => mapping.DanglingComments.Select(c => Unstorable(c)).FirstOrDefault(r => r is not null)
            ?? mapping.Entries.Select(e => UnstorableKey(e.Key.Value) ?? Unstorable(e.LeadingComments, e.TrailingComment) ?? Unstorable(e.Value))
                .FirstOrDefault(r => r is not null),
        YamlSequence sequence => sequence.DanglingComments.Select(c => Unstorable(c)).FirstOrDefault(r => r is not null)
            ?? sequence.Items.Select(i => Unstorable(i.LeadingComments, i.TrailingComment) ?? Unstorable(i.Value))
                .FirstOrDefault(r => r is not null),
        _ => null,
    };

    private static string Unstorable(ImmutableArray<string> leading, string trailing)
        => leading.Select(c => Unstorable(c)).FirstOrDefault(r => r is not null)
            ?? (trailing is null ? null : Unstorable(trailing));

    private static string NotANode(WorkflowDocument document, string id)
        => document.Graph.FindNode(id) is not null
            ? id + " is not a mapping of keys; fix it in the YAML tab."
            : id + " is not a node.";

    /// <summary>Puts the selected nodes together into one loop, closed by the transitions that lead back to the first of them.</summary>
    /// <remarks>
    /// None of the members may be in a loop already, and the selection must be exactly the nodes
    /// on the flow paths from the first member back to it. The new loop lists its members in the
    /// graph's order, with the starting bound and overflow. Returns the new id on the result.
    /// </remarks>
    public static WorkflowEditResult CreateLoop(WorkflowDocument document, IEnumerable<string> memberIds)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(memberIds);

        var graph = document.Graph;
        var selected = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in memberIds)
        {
            if (graph.FindNode(id) is null) return Refuse(document, NotANode(document, id));
            selected.Add(id);
        }
        if (selected.Count == 0) return Refuse(document, "Select the nodes to group into a loop.");

        // Membership is checked in graph order; each busy node is reported with the loop it is in.
        var busy = graph.Nodes.Where(n => selected.Contains(n.Id))
            .Select(n => (Id: n.Id, Loop: graph.Loops.FirstOrDefault(l => l.Members.Contains(n.Id, StringComparer.Ordinal))))
            .Where(x => x.Loop is not null).Select(x => x.Id + " in " + x.Loop.Id).ToList();
        if (busy.Count > 0)
            return Refuse(document,
                "Already in a loop: " + string.Join(", ", busy) + ". A node belongs to at most one loop.");

        // The loop is closed by the transitions from the selection into its first member in flow order.
        var first = new Flow(graph).TopologicalOrder().First(selected.Contains);
        var closing = graph.Edges.Where(e => selected.Contains(e.From) && string.Equals(e.To, first, StringComparison.Ordinal)).ToList();
        if (closing.Count == 0)
            return Refuse(document,
                "No transition from the selected nodes returns to " + first + ", the first of them: connect the loop back to it first.");

        var work = document;
        // Closing transitions are back-marked first, so they leave the flow graph; the cycle
        // checks and the path search below run on the marked document.
        foreach (var back in closing.Where(e => !e.IsBack))
        {
            var marked = SetTransitionBack(work, back.Path, true);
            if (marked.IsRefused) return Refuse(document, marked.Refusal);
            work = marked.Document;
        }

        var flow = new Flow(work.Graph);
        // Each closing transition must have its source reachable from the first member along flow,
        // or it does not close a cycle through the selection.
        var open = closing.Where(e => !flow.Reaches(first, e.From)).Select(e => e.From + " → " + first).ToList();
        if (open.Count > 0)
            return Refuse(document,
                $"{string.Join(", ", open)} does not close a cycle: {first} does not lead back to {(open.Count == 1 ? "its source" : "their sources")}.");

        var expected = new HashSet<string>(StringComparer.Ordinal);
        foreach (var edge in closing)
            expected.UnionWith(flow.Between(first, edge.From));

        // Both lists are built in graph order, so the refusal names nodes the same way each time.
        var notIn = graph.Nodes.Select(n => n.Id).Where(id => selected.Contains(id) && !expected.Contains(id)).ToList();
        var needed = graph.Nodes.Select(n => n.Id).Where(id => expected.Contains(id) && !selected.Contains(id)).ToList();
        if (notIn.Count > 0 || needed.Count > 0)
        {
            var parts = new List<string>();
            if (notIn.Count > 0) parts.Add(string.Join(", ", notIn) + " " + (notIn.Count == 1 ? "is" : "are") + " not on them");
            if (needed.Count > 0) parts.Add(string.Join(", ", needed) + " " + (needed.Count == 1 ? "is" : "are") + " missing");
            return Refuse(document, $"The selection is not the nodes on the paths back to {first}: {string.Join("; ", parts)}.");
        }

        var loopId = WorkflowIds.NextLoop(document);
        var loop = new YamlMapping(ImmutableArray.Create(
            new YamlEntry(NameKey, YamlScalar.String(NewLoopName)),
            new YamlEntry(MembersKey,
                YamlSequence.Of(graph.Nodes.Where(n => selected.Contains(n.Id)).Select(n => YamlScalar.String(n.Id)))),
            new YamlEntry(MaxIterationsKey, YamlScalar.Literal(NewLoopMaxIterations.ToString(CultureInfo.InvariantCulture))),
            new YamlEntry(OnLimitKey, YamlScalar.String(NewLoopOnLimit))));
        // The loop is written into the document whose closing transitions were marked, and with
        // that document's rules; every refusal returns the document passed in, so a refused loop
        // leaves no back marks behind.
        var tree = WorkflowTree.Set(work.Tree.Root, YamlPath.Of(LoopsKey, loopId), loop, Rules(work));
        if (tree is null) return Refuse(document, BrokenShape);
        return Apply(tree) with { LoopId = loopId };
    }

    /// <summary>
    /// Dissolves the loop <paramref name="loopId"/>, taking its bound and its overflow with it.
    /// </summary>
    /// <remarks>The transitions that closed it stay as they are.</remarks>
    public static WorkflowEditResult RemoveLoop(WorkflowDocument document, string loopId)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(loopId);
        if (document.Graph.FindLoop(loopId) is null) return Refuse(document, NotALoop(loopId));
        var tree = WorkflowTree.Remove(document.Tree.Root, YamlPath.Of(LoopsKey, loopId));
        // A `loops:` left empty goes too, unless a comment stands on it.
        if (tree.GetEntry(LoopsKey) is { } holder
            && holder.Value is YamlMapping { Entries.Length: 0 } kept
            && kept.DanglingComments.Length == 0
            && holder.LeadingComments.Length == 0
            && holder.TrailingComment is null)
            tree = tree.Without(LoopsKey);
        return Apply(tree);
    }

    /// <summary>Sets or clears a loop's name, maxIterations or onLimit as text.</summary>
    public static WorkflowEditResult SetLoopField(WorkflowDocument document, string loopId, string key, string value)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(loopId);
        ArgumentNullException.ThrowIfNull(key);
        if (key != NameKey && key != MaxIterationsKey && key != OnLimitKey)
            throw new ArgumentOutOfRangeException(nameof(key), key, "Only a loop's name, maxIterations and onLimit are set here.");

        if (document.Graph.FindLoop(loopId) is not { } loop) return Refuse(document, NotALoop(loopId));
        var root = document.Tree.Root;
        // A loop written as some other scalar or a sequence is not edited.
        if (WorkflowTree.Get(root, loop.Path) is not (YamlMapping or YamlScalar { IsAbsent: true }))
            return Refuse(document, BrokenShape);

        var path = loop.Path.Append(key);
        if (string.IsNullOrWhiteSpace(value))
        {
            if (WorkflowTree.Get(root, path) is null) return new WorkflowEditResult(document, null);
            return Apply(WorkflowTree.Remove(root, path));
        }
        // The value is checked for broken characters before the key's kind decides how it is
        // written.
        if (Unstorable(value) is { } keyReason) return Refuse(document, keyReason);
        var (scalar, reason) = ScalarFor(WorkflowNodeCatalog.Loop.Find(key), path, value);
        if (scalar is not null) return Apply(WorkflowTree.Set(root, path, scalar, Rules(document)), document);
        return Refuse(document, reason);
    }

    private static string NotALoop(string id) => id + " is not a loop.";

    /// <summary>Sets one value of one node from a typed <see cref="WorkflowFieldValue"/> — text, a list or named values — keeping the comments of whatever does not change.</summary>
    public static WorkflowEditResult SetFieldValue(WorkflowDocument document, string nodeId, YamlPath field, WorkflowFieldValue value)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(nodeId);
        ArgumentNullException.ThrowIfNull(field);
        if (field.IsRoot) throw new ArgumentException("The path names no field of the node.", nameof(field));

        var node = FindEditableNode(document, nodeId);
        if (node is null) return Refuse(document, NotANode(document, nodeId));
        if (value is null) return SetField(document, nodeId, field, (YamlNode)null);
        var badKey = field.Segments.Where(s => s.IsKey)
            .Select(s => UnstorableKey(s.Key)).FirstOrDefault(r => r is not null);
        if (badKey is not null) return Refuse(document, badKey);

        var full = Concat(node.Path, field);
        var tree = document.Tree.Root;
        var current = WorkflowTree.Get(tree, full);
        var rules = Rules(document);
        // The slot at the path decides how each part of the value is written; nodes of an unknown
        // type get an Any slot.
        var (written, reason) = new ValueWriter(rules).Write(current, value, SlotAt(node.Spec, field), full);
        if (reason is not null) return Refuse(document, reason);
        // Reference equality means the writer changed nothing, so the document is returned
        // untouched.
        if (ReferenceEquals(written, current))
            return new WorkflowEditResult(document, null);
        if (Unstorable(written) is { } writerRefusal)
            return Refuse(document, writerRefusal);
        return Apply(WorkflowTree.Set(tree, full, written, rules), document);
    }

    /// <summary>Renames a key of a map whose names the author chooses, in place, carrying its value and its comments with it.</summary>
    /// <remarks>
    /// <paramref name="map"/> is the mapping's path relative to the node; <paramref name="oldKey"/>
    /// must be an entry of it and <paramref name="newKey"/> must not be one already.
    /// </remarks>
    public static WorkflowEditResult RenameFieldKey(WorkflowDocument document, string nodeId, YamlPath map, string oldKey, string newKey)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(nodeId);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(oldKey);
        ArgumentNullException.ThrowIfNull(newKey);

        if (FindEditableNode(document, nodeId) is not { } node) return Refuse(document, NotANode(document, nodeId));
        var slot = map.IsRoot ? null : SlotAt(node.Spec, map);
        // Only keys of a map whose names the author chooses are renamed here; keys the catalog
        // defines keep their names.
        if (slot is not { UserNamed: true, Shape: SlotShape.Map or SlotShape.Any })
            return Refuse(document, "'" + oldKey + "' is not a name Zensavex renames here; rename it in the YAML tab.");

        var mapPath = Concat(node.Path, map);
        var tree = document.Tree.Root;
        if (WorkflowTree.Get(tree, mapPath) is not YamlMapping mapping || !mapping.ContainsKey(oldKey))
            return Refuse(document, "There is no '" + oldKey + "' there any more.");
        if (string.Equals(oldKey, newKey, StringComparison.Ordinal))
            return new WorkflowEditResult(document, null);
        if (string.IsNullOrWhiteSpace(newKey)) return Refuse(document, "Enter a name.");
        if (UnstorableKey(newKey) is { } badKey) return Refuse(document, badKey);
        if (mapping.ContainsKey(newKey))
            return Refuse(document, "There is already a '" + newKey + "' here.");

        // In a type map, names are compared after SplitFieldName, so two keys that split to the
        // same field name are refused even when the full keys differ.
        if (slot.Field?.Kind == WorkflowFieldKind.TypeMap)
        {
            var name = WorkflowValueGrammar.SplitFieldName(newKey).Item1;
            if (mapping.Entries.Any(e => !string.Equals(e.Key.Value, oldKey, StringComparison.Ordinal)
                && string.Equals(WorkflowValueGrammar.SplitFieldName(e.Key.Value).Item1, name, StringComparison.Ordinal)))
                return Refuse(document, "There is already a field '" + name + "' here.");
        }

        tree = WorkflowTree.Update(tree, mapPath, m => RenameKey((YamlMapping)m, oldKey, newKey));

        // Where the map holds a selector's option sets and the selector names the renamed key,
        // the selector follows it.
        if (map.Depth == 1 && map[0].Key is { } key
            && node.Spec?.Exits.FirstOrDefault(e => e.Selector is not null
                && string.Equals(e.SelectorOptions, key, StringComparison.Ordinal)) is { } exit
            && node.Mapping.Get(exit.Selector.Key) is YamlScalar { IsAbsent: false } chosen
            && string.Equals(chosen.Value, oldKey, StringComparison.Ordinal))
            tree = WorkflowTree.Update(tree, node.Path.Append(exit.Selector.Key), _ => YamlScalar.String(newKey));

        return Apply(tree);
    }

    /// <summary>Sets one key of an arm of a case list from text.</summary>
    /// <remarks>
    /// The key must be one the case list's arms define, other than <c>to</c>, <c>label</c> and
    /// <c>back</c>, which have edits of their own.
    /// </remarks>
    public static WorkflowEditResult SetCaseField(WorkflowDocument document, YamlPath edgePath, string key, string value)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(edgePath);
        ArgumentNullException.ThrowIfNull(key);
        if (FindEdge(document, edgePath) is not { } edge) return Refuse(document, NoTransition);

        var caseField = ExitOf(document, edge) is { Shape: WorkflowExitShape.Cases, Item: { } f } && key != ToKey && key != LabelKey && key != BackKey
            ? f.Find(key)
            : null;
        if (caseField is null) return Refuse(document, "This transition has no '" + key + "'.");

        var tree = document.Tree.Root;
        if (WorkflowTree.Get(tree, edgePath) is not YamlMapping) return Refuse(document, BrokenShape);
        var path = edgePath.Append(key);
        var current = WorkflowTree.Get(tree, path);

        // Null, or blank for anything but a literal, removes the key.
        if (value is null || caseField.Kind != WorkflowFieldKind.Literal && string.IsNullOrWhiteSpace(value))
            return current is null ? new WorkflowEditResult(document, null) : Apply(WorkflowTree.Remove(tree, path));

        if (Unstorable(value) is { } reason) return Refuse(document, reason);
        var (scalar, writeReason) = ScalarFor(caseField, path, value);
        if (scalar is null) return Refuse(document, writeReason);
        // An arm that already says the same value is not rewritten, so its spelling and comments
        // stay.
        if (current is YamlScalar oldText && SameScalar(oldText, scalar, caseField)) return new WorkflowEditResult(document, null);
        return Apply(WorkflowTree.Set(tree, path, scalar, Rules(document)), document);
    }

    private static Slot AnyValue(bool userNamed) => new(SlotShape.Any, UserNamed: userNamed);

    /// <summary>The slot a setting of this specification is.</summary>
    private static Slot Of(WorkflowFieldSpec field)
    {
        if (field.IsScalar)
            return new Slot(field.ListForm is null ? SlotShape.Scalar : SlotShape.ScalarOrList, field);

        return field.Kind switch
        {
            WorkflowFieldKind.StringList or WorkflowFieldKind.EnumList => new Slot(SlotShape.List, field,
                Item: new Slot(SlotShape.Scalar, new WorkflowFieldSpec(field.Key, WorkflowFieldKind.Text))),
            WorkflowFieldKind.NodeReferenceList => new Slot(SlotShape.List, field,
                Item: new Slot(SlotShape.Scalar, new WorkflowFieldSpec(field.Key, WorkflowFieldKind.NodeReference))),
            WorkflowFieldKind.RecordList => new Slot(SlotShape.List, field,
                Item: new Slot(SlotShape.Map, field, field.Record)),
            WorkflowFieldKind.Record => new Slot(SlotShape.Map, field, field.Record),
            WorkflowFieldKind.TemplateMap => new Slot(SlotShape.Map, field,
                Entries: _ => AnyValue(true), UserNamed: true),
            WorkflowFieldKind.TypeMap => new Slot(SlotShape.Map, field,
                Entries: key => new Slot(SlotShape.Scalar, new WorkflowFieldSpec(key, WorkflowFieldKind.Text)), UserNamed: true),
            WorkflowFieldKind.OptionsMap => new Slot(SlotShape.Map, field,
                Entries: key => new Slot(SlotShape.List, new WorkflowFieldSpec(key, WorkflowFieldKind.StringList),
                    Item: new Slot(SlotShape.Scalar, new WorkflowFieldSpec(key, WorkflowFieldKind.Text))),
                UserNamed: true),
            _ => AnyValue(false),
        };
    }

    /// <summary>The slot an exit is: a target, a list of targets, or a list of case arms.</summary>
    private static Slot ExitSlot(WorkflowExitSpec exit) => exit.Shape switch
    {
        WorkflowExitShape.Single => new Slot(SlotShape.Target, Exit: exit),
        WorkflowExitShape.List => new Slot(SlotShape.List, Item: new Slot(SlotShape.Target, Exit: exit)),
        _ => new Slot(SlotShape.List, Item: new Slot(SlotShape.Map, Record: exit.Item)),
    };

    /// <summary>The slot a path relative to a node names.</summary>
    private static Slot SlotAt(WorkflowNodeTypeSpec spec, YamlPath relative)
    {
        // A path that starts with an index, or a node of unknown type, has no slot the catalog
        // describes: any value is written as given.
        if (spec is null || !relative[0].IsKey) return AnyValue(false);

        var key = WorkflowNodeCatalog.Classify(spec, relative[0].Key);
        var slot = key.Role switch
        {
            WorkflowNodeKeyRole.Header or WorkflowNodeKeyRole.Field
                or WorkflowNodeKeyRole.Policy or WorkflowNodeKeyRole.Selector => Of(key.Field),
            WorkflowNodeKeyRole.Exit or WorkflowNodeKeyRole.ForeignExit => ExitSlot(key.Exit),
            _ => AnyValue(false),
        };
        // Descends one segment at a time: a key picks an entry slot, an index picks the item slot.
        for (var i = 1; i < relative.Depth; i++)
            slot = relative[i].IsKey ? slot.EntryAt(relative[i].Key) : slot.ItemAt();
        return slot;
    }

    /// <summary>Whether the scalar already in the file says what the one to be written would.</summary>
    private static bool SameScalar(YamlScalar current, YamlScalar written, WorkflowFieldSpec field)
    {
        if (current.IsAbsent) return false;
        // Text compares equal only when the spelling matches and, for a literal field, the value
        // already in the file is quoted or still reads as a string. A plain true in the file is
        // therefore not the same as the text "true".
        if (written.Origin == YamlScalarOrigin.String)
            return string.Equals(current.Value, written.Value, StringComparison.Ordinal)
                && (field?.Kind != WorkflowFieldKind.Literal || !current.IsPlain
                    || WorkflowValueGrammar.ClassifyLiteral(current) == WorkflowLiteralKind.String);
        // A written plain value never matches a quoted value in the file, even with the same
        // spelling.
        if (!current.IsPlain || current.Origin == YamlScalarOrigin.String) return false;
        // Whole numbers compare by value, so 007 in the file matches 7.
        if (field?.Kind == WorkflowFieldKind.Integer)
            return WorkflowValueGrammar.TryParseInteger(current.Value, out var left)
                && WorkflowValueGrammar.TryParseInteger(written.Value, out var right)
                && left == right;
        return string.Equals(current.Value, written.Value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Renames a key of a mapping in place, keeping its place and comments; the caller has checked
    /// that the old key exists and the new one does not.
    /// </summary>
    private static YamlMapping RenameKey(YamlMapping mapping, string oldKey, string newKey)
    {
        var index = mapping.IndexOf(oldKey);
        // Only the key is replaced; the entry keeps its value, its comments and its index.
        return mapping with { Entries = mapping.Entries.SetItem(index, mapping.Entries[index] with { Key = YamlScalar.String(newKey) }) };
    }

    /// <summary>How this document's tree is written back.</summary>
    private static WorkflowCatalogRules Rules(WorkflowDocument document) => WorkflowCatalogRules.For(document.Tree);

    private static WorkflowEditResult Apply(YamlMapping root)
        => new(WorkflowDocuments.FromTree(new YamlDocument(root)), null);

    private static WorkflowEditResult Apply(YamlMapping root, WorkflowDocument document)
        => root is null ? Refuse(document, BrokenShape) : Apply(root);

    private static WorkflowEditResult Refuse(WorkflowDocument document, string reason)
        => new(document, reason);

    private static string Name(WorkflowNode node)
        => !string.IsNullOrWhiteSpace(node.Name) ? node.Name : node.Id;

    private static YamlPath Concat(YamlPath head, YamlPath tail)
    {
        foreach (var segment in tail.Segments)
            head = segment.IsKey ? head.Append(segment.Key) : head.Append(segment.Index);
        return head;
    }

    private static YamlPath Prefix(YamlPath path, int length)
    {
        var result = YamlPath.Root;
        for (int i = 0; i < length; i++)
            result = path[i].IsKey ? result.Append(path[i].Key) : result.Append(path[i].Index);
        return result;
    }

    /// <summary>Switches a condition node to a switch, or the other way round, keeping the node's other keys and comments.</summary>
    /// <remarks>
    /// A condition keeps only the first case of a switch, so converting one with more asks for
    /// confirmation first.
    /// </remarks>
    /// <param name="confirmRemovals">Allows taking the cases a condition cannot keep.</param>
    public static WorkflowEditResult ConvertConditionKind(WorkflowDocument document, string nodeId, bool confirmRemovals = false)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(nodeId);

        if (FindEditableNode(document, nodeId) is not { } node) return Refuse(document, NotANode(document, nodeId));
        if (node.Type is not (WorkflowNodeType.Condition or WorkflowNodeType.Switch))
            return Refuse(document, Name(node) + " is neither a condition nor a switch.");

        // FindEditableNode also lets an empty node through, so this cast assumes the node is
        // written as a mapping.
        var mapping = (YamlMapping)WorkflowTree.Get(document.Tree.Root, node.Path);
        return node.Type == WorkflowNodeType.Condition ? ToSwitch(document, node, mapping) : ToCondition(document, node, mapping, confirmRemovals);
    }

    private static WorkflowEditResult ToSwitch(WorkflowDocument document, WorkflowNode node, YamlMapping mapping)
    {
        // Conversion is refused when a key it would write is already on the node, so no key is
        // written twice.
        if (Clash(node, mapping, WorkflowNodeType.Switch, ValueKey, CasesKey, DefaultKey) is { } reason) return Refuse(document, reason);

        var entries = ImmutableArray.CreateBuilder<YamlEntry>(mapping.Entries.Length);
        foreach (var entry in mapping.Entries)
            switch (entry.Key.Value)
            {
                case TypeKey:
                    entries.Add(entry with { Value = YamlScalar.String(WorkflowNodeCatalog.Get(WorkflowNodeType.Switch).TypeName) });
                    break;
                case IfKey:
                    entries.Add(entry with { Key = YamlScalar.String(ValueKey) });
                    break;
                // A then that is neither empty, a target nor a mapping cannot become a case list,
                // so the whole conversion is refused.
                case ThenKey when CasesFor(entry.Value) is { } cases:
                    entries.Add(entry with { Key = YamlScalar.String(CasesKey), Value = cases });
                    break;
                case ThenKey:
                    return Refuse(document, BrokenShape);
                case ElseKey:
                    entries.Add(entry with { Key = YamlScalar.String(DefaultKey) });
                    break;
                default:
                    entries.Add(entry);
                    break;
            }

        return Apply(WorkflowTree.Update(document.Tree.Root, node.Path, _ => mapping with { Entries = entries.ToImmutable() }));
    }

    /// <summary>The cases list a <c>then</c> becomes: one arm, equal to true, leading where <c>then</c> led; an empty <c>then</c> stays empty.</summary>
    private static YamlNode CasesFor(YamlNode target)
    {
        static YamlSequence One(YamlMapping item) => new(ImmutableArray.Create(new YamlItem(item)));
        var isTrue = new YamlEntry(EqualsKey, YamlScalar.Literal(TrueToken));
        return target switch
        {
            YamlScalar { IsAbsent: true } absent => absent,
            YamlScalar to => One(new YamlMapping(ImmutableArray.Create(isTrue, new YamlEntry(ToKey, to)))),
            YamlMapping arm => One(new YamlMapping(arm.Entries.Insert(0, isTrue), arm.SourceStyle, arm.DanglingComments)),
            _ => null,
        };
    }

    private static WorkflowEditResult ToCondition(WorkflowDocument document, WorkflowNode node, YamlMapping mapping, bool confirmed)
    {
        if (Clash(node, mapping, WorkflowNodeType.Condition, IfKey, ThenKey, ElseKey) is { } reason) return Refuse(document, reason);
        var cases = mapping.GetEntry(CasesKey)?.Value switch
        {
            YamlSequence sequence => sequence,
            null or YamlScalar { IsAbsent: true } => YamlSequence.Empty,
            _ => null,
        };
        // A value written as a mapping or a list cannot turn into a condition expression.
        if (cases is null || mapping.Get(ValueKey) is not (null or YamlScalar)) return Refuse(document, BrokenShape);

        var first = cases.Items.IsEmpty ? null : cases.Items[0];

        YamlScalar equals = null;
        if (first is not null)
        {
            if (first.Value is not YamlMapping arm) return Refuse(document, BrokenShape);
            if ((arm.Get(EqualsKey) as YamlScalar) is not { IsAbsent: false } found)
                return Refuse(document, "The first case of " + Name(node) + " has no equals to compare with: set it first.");
            equals = found;
        }

        var condition = ConditionFor(mapping.Get(ValueKey) as YamlScalar, equals);
        if (condition is null) return Refuse(document, "Set the value of " + Name(node) + " first: the condition compares it with the first case.");

        // The cases past the first are lost, so the conversion asks first.
        var removed = Math.Max(0, cases.Items.Length - 1);
        if (removed > 0 && !confirmed)
        {
            var counted = removed == 1 ? "1 branch" : removed + " branches";
            // The refusal carries the count and the confirmation flag, so the caller can ask and
            // then call again with confirmRemovals set.
            return Refuse(document, $"A condition keeps only the first case of {Name(node)}: {counted} will be removed.") with { RemovedBranches = removed, NeedsConfirmation = true };
        }

        var entries = ImmutableArray.CreateBuilder<YamlEntry>(mapping.Entries.Length);
        foreach (var entry in mapping.Entries)
            switch (entry.Key.Value)
            {
                case TypeKey:
                    entries.Add(entry with { Value = YamlScalar.String(WorkflowNodeCatalog.Get(WorkflowNodeType.Condition).TypeName) });
                    break;
                case ValueKey:
                    entries.Add(entry with { Key = YamlScalar.String(IfKey), Value = condition });
                    break;
                case CasesKey:
                    entries.Add(ThenFrom(entry, cases, first));
                    break;
                case DefaultKey:
                    entries.Add(entry with { Key = YamlScalar.String(ElseKey) });
                    break;
                default:
                    entries.Add(entry);
                    break;
            }

        return Apply(WorkflowTree.Update(document.Tree.Root, node.Path, _ => mapping with { Entries = entries.ToImmutable() })) with { RemovedBranches = removed };
    }

    /// <summary>The <c>if</c> condition that compares the switch value with the first case's <c>equals</c> — or the value alone when that case compares with <c>true</c>.</summary>
    private static YamlNode ConditionFor(YamlScalar value, YamlScalar selector)
    {
        // A first case comparing with boolean true, or no case at all, lets the value itself stand
        // as the condition.
        if (selector is null || WorkflowValueGrammar.ClassifyLiteral(selector) == WorkflowLiteralKind.Boolean && selector.Value == TrueToken)
            return value ?? YamlScalar.Absent();
        if (value is null || value.IsAbsent) return null;
        var literal = WorkflowValueGrammar.ClassifyLiteral(selector) is WorkflowLiteralKind.String
            ? WorkflowExpressions.StringLiteral(selector.Value)
            : selector.Value;
        // For value x and equals 3, the condition reads (x) == 3; string equals values are written
        // as expression string literals.
        var expression = "(" + WorkflowExpressions.Body(value.Value) + ") == " + literal;
        return YamlScalar.String(expression);
    }

    /// <summary>The <c>then</c> entry the first case of a switch leaves on a condition, carrying the comments of the cases and of that arm; empty when there is no case.</summary>
    private static YamlEntry ThenFrom(YamlEntry casesEntry, YamlSequence cases, YamlItem first)
    {
        var comments = casesEntry.LeadingComments;
        var trailing = casesEntry.TrailingComment;
        YamlNode then = YamlScalar.Absent();
        if (first is not null)
        {
            var arm = ((YamlMapping)first.Value).Without(EqualsKey);
            then = arm switch
            {
                // An arm with nothing but its target unwraps to the bare target.
                { DanglingComments.Length: 0, Entries: [{ Key.Value: ToKey, Value: YamlScalar to, LeadingComments.Length: 0, TrailingComment: null }] } => to,
                { DanglingComments.Length: 0, Entries.Length: 0 } => YamlScalar.Absent(),
                _ => new YamlMapping(arm.Entries, arm.SourceStyle, arm.DanglingComments),
            };
            comments = comments.AddRange(first.LeadingComments);
            if (first.TrailingComment is { } firstTrailing)
            {
                // The cases entry keeps its own trailing comment; the arm's trailing comment takes
                // its place only when there is none, and otherwise becomes a leading comment, so
                // no comment is lost.
                if (trailing is null) trailing = firstTrailing;
                else comments = comments.Add(firstTrailing);
            }
        }
        // Comments left loose in the cases list also move onto then, ahead of the entry.
        comments = comments.AddRange(cases.DanglingComments);
        return new YamlEntry(YamlScalar.String(ThenKey), then, comments, trailing);
    }

    /// <summary>Refuses a conversion where a key it would write is already on the node.</summary>
    private static string Clash(WorkflowNode node, YamlMapping mapping, WorkflowNodeType into, params string[] keys)
    {
        foreach (var key in keys)
            if (mapping.ContainsKey(key))
                return $"{Name(node)} already has a '{key}' key, which a {WorkflowNodeCatalog.Get(into).TypeName} writes itself: remove it in the YAML tab first.";
        return null;
    }

    /// <summary>
    /// Applies an agent preset to a node: its settings, its instructions and its output contract
    /// are written over the node's.
    /// </summary>
    public static WorkflowEditResult ApplyPreset(WorkflowDocument document, string nodeId, string presetId)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(nodeId);
        ArgumentNullException.ThrowIfNull(presetId);

        if (FindEditableNode(document, nodeId) is not { } node) return Refuse(document, NotANode(document, nodeId));

        var spec = node.Spec;
        if (spec is null)
            return Refuse(document, Name(node) + " has a type Zensavex does not know; set its preset in the YAML tab.");

        var start = StartingPreset(spec, presetId);
        if (start.Refusal is { } refusal)
            return Refuse(document, refusal);

        var tree = document.Tree.Root;
        var rules = Rules(document);
        foreach (var (field, value) in start.Writes)
        {
            // Each setting is written separately; the first that cannot be written refuses the
            // whole preset, and the document stays as it was.
            var next = WorkflowTree.Set(tree, node.Path.Append(field), value, rules);
            if (next is null) return Refuse(document, BrokenShape);
            tree = next;
        }
        return Apply(tree);
    }

    /// <summary>
    /// The settings a node of this kind starts with: the chosen preset's, a task to describe with
    /// the custom contract when none is chosen, or the reason there are none.
    /// </summary>
    private static PresetStart StartingPreset(WorkflowNodeTypeSpec spec, string presetId)
    {
        // A type with no preset field takes no preset; asking for one anyway is refused, and
        // asking for none gives no starting settings.
        if (spec.FindField(PresetKey) is null)
            return new PresetStart([], null, presetId is null ? null : spec.Label + " nodes take no preset.");
        if (presetId is null)
            return new PresetStart([
                ("instructions", YamlScalar.String(
                    "Describe the task. Reference inputs with {{ \"{{\" }}trigger.…}} or {{ \"{{\" }}nodes.<id>.output.<field>}}.")),
                ("output", Contract(WorkflowAgentPresets.CustomOutput)),
            ], null, null);
        if (WorkflowAgentPresets.Find(presetId) is not { } preset)
            return new PresetStart([], null, "'" + presetId + "' is not a preset.");
        return new PresetStart([
            (PresetKey, YamlScalar.String(preset.Id)),
            ("harness", YamlScalar.String(preset.Harness)),
            ("effort", YamlScalar.String(preset.Effort)),
            ("permissions", YamlScalar.String(preset.Permissions)),
            ("skills", YamlSequence.Of(preset.Skills.Select(YamlScalar.String))),
            ("instructions", YamlScalar.String(WithoutNodeHoles(preset.Instructions))),
            ("output", Contract(preset.Output)),
        ], preset.Label, null);
    }

    /// <summary>The preset's own <c>{{nodes.</c> references, escaped so they stay as text.</summary>
    private static string WithoutNodeHoles(string instructions)
        => instructions.Replace("{{nodes.", "{{ \"{{\" }}nodes.", StringComparison.Ordinal);

    private static YamlMapping Contract(System.Collections.Immutable.ImmutableArray<WorkflowOutputField> fields) =>
        new([.. fields.Select(f => new YamlEntry(f.Key, YamlScalar.String(f.Type)))]);

    /// <summary>What a node starts with: the settings to write, the name a preset gives, or the reason there is none.</summary>
    private sealed record PresetStart(ImmutableArray<(string Key, YamlNode Value)> Writes, string Name, string Refusal)
    {
        public bool TryGetValue(string key, out YamlNode value)
        {
            foreach (var write in Writes)
                if (string.Equals(write.Key, key, StringComparison.Ordinal))
                {
                    value = write.Value;
                    return true;
                }
            value = null;
            return false;
        }
    }

    /// <summary>The flow graph: every transition that is not back-marked, between nodes that exist.</summary>
    private sealed class Flow
    {
        private readonly List<string> _ids;
        private readonly Dictionary<string, List<string>> _successors = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> _predecessors = new(StringComparer.Ordinal);

        public Flow(WorkflowGraph graph)
        {
            // Ids are de-duplicated so each node has exactly one successor list and one
            // predecessor list.
            _ids = graph.Nodes.Select(n => n.Id).Distinct(StringComparer.Ordinal).ToList();
            foreach (var id in _ids)
            {
                _successors[id] = [];
                _predecessors[id] = [];
            }
            foreach (var edge in graph.Edges)
                if (!edge.IsBack && _successors.ContainsKey(edge.To) && _successors.ContainsKey(edge.From))
                {
                    _successors[edge.From].Add(edge.To);
                    _predecessors[edge.To].Add(edge.From);
                }
        }

        public bool Reaches(string from, string to) => Reach(from, _successors).Contains(to);

        /// <summary>The nodes on flow paths from <paramref name="from"/> to <paramref name="to"/>, in no particular order.</summary>
        public HashSet<string> Between(string from, string to)
        {
            var between = Reach(from, _successors);
            between.IntersectWith(Reach(to, _predecessors));
            return between;
        }

        /// <summary>The node ids in flow order, ties by ordinal id.</summary>
        public List<string> TopologicalOrder()
        {
            var waiting = _ids.ToDictionary(id => id, id => _predecessors[id].Count, StringComparer.Ordinal);
            // The ready set is sorted ordinally, so among nodes ready at the same time the lowest
            // id comes first and the order is the same on every call.
            var ready = new SortedSet<string>(_ids.Where(id => waiting[id] == 0), StringComparer.Ordinal);
            var placed = new HashSet<string>(StringComparer.Ordinal);
            var order = new List<string>(_ids.Count);
            while (order.Count < _ids.Count)
            {
                string next;
                if (ready.Count > 0) { next = ready.Min; ready.Remove(next); }
                else
                {
                    // A flow cycle: the lowest id entered from what is placed, else the lowest remaining.
                    var remaining = _ids.Where(id => !placed.Contains(id)).ToList();
                    // When only cycles remain, the next node is the lowest id entered from a
                    // placed node, else the lowest remaining id. Every pass places one node, so
                    // the loop ends after _ids.Count steps.
                    next = remaining.Where(id => _predecessors[id].Any(placed.Contains)).Min(StringComparer.Ordinal) ?? remaining.Min(StringComparer.Ordinal);
                }
                placed.Add(next);
                order.Add(next);
                foreach (var successor in _successors[next])
                    if (--waiting[successor] == 0 && !placed.Contains(successor)) ready.Add(successor);
            }
            return order;
        }

        /// <summary>Every node reachable from <paramref name="start"/> along <paramref name="adjacency"/>, the start included.</summary>
        private static HashSet<string> Reach(string start, Dictionary<string, List<string>> adjacency)
        {
            var reached = new HashSet<string>(StringComparer.Ordinal) { start };
            var queue = new Queue<string>([start]);
            while (queue.TryDequeue(out var id))
                foreach (var next in adjacency[id])
                    if (reached.Add(next)) queue.Enqueue(next);
            return reached;
        }
    }

    /// <summary>What a place in a node holds: its shape, and what its entries and items are in turn.</summary>
    private sealed record Slot(
        SlotShape Shape,
        WorkflowFieldSpec Field = null,
        WorkflowRecordSpec Record = null,
        Slot Item = null,
        Func<string, Slot> Entries = null,
        WorkflowExitSpec Exit = null,
        bool UserNamed = false)
    {
        public Slot EntryAt(string key) => Shape switch
        {
            SlotShape.Map when Record is { } recordSpec => recordSpec.Find(key) is { } entry ? Of(entry) : AnyValue(false),
            SlotShape.Map when Entries is { } entries => entries(key),
            SlotShape.Target => WorkflowNodeCatalog.Target.Find(key) is { } target ? Of(target) : AnyValue(false),
            SlotShape.Any => AnyValue(UserNamed),
            _ => AnyValue(false),
        };

        public Slot ItemAt() => Shape switch
        {
            SlotShape.List => Item,
            SlotShape.ScalarOrList => new Slot(SlotShape.Map, Field, Field.ListForm),
            SlotShape.Any => AnyValue(UserNamed),
            _ => AnyValue(false),
        };
    }

    /// <summary>Writes typed values into the tree, changing only what differs.</summary>
    private sealed class ValueWriter
    {
        private readonly WorkflowCatalogRules _rules;

        public ValueWriter(WorkflowCatalogRules rules)
        {
            _rules = rules;
        }

        /// <summary>
        /// Spells a typed <paramref name="value"/> as the node the slot's shape asks for, or says
        /// why the slot has no spelling for it.
        /// </summary>
        public (YamlNode Node, string Reason) Write(
            YamlNode current, WorkflowFieldValue value, Slot slot, YamlPath path)
        {
            switch (value)
            {
                case WorkflowFieldValue.Text text:
                    return WriteText(current, text.Value, slot, path);
                case WorkflowFieldValue.List list:
                    return WriteList(current, list.Items, slot, path);
                case WorkflowFieldValue.Map map:
                    return WriteMap(current, map.Entries, slot, path);
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value.GetType().Name,
                        "A value kind the writer does not know.");
            }
        }

        /// <summary>
        /// Text into a scalar setting or a transition's target; a transition written as a mapping
        /// keeps its mapping and only its <c>to</c> changes.
        /// </summary>
        private static (YamlNode Node, string Reason) WriteText(YamlNode current, string text, Slot slot, YamlPath path)
        {
            ArgumentNullException.ThrowIfNull(text);
            switch (slot.Shape)
            {
                case SlotShape.List:
                    return (null, "'" + KeyOf(path) + "' is a list, not a single value.");
                case SlotShape.Map:
                    return (null, "'" + KeyOf(path) + "' holds named values, not a single value.");
                case SlotShape.Target when current is YamlMapping mapping && mapping.Get(ToKey) is { } target
                    && !slot.Exit.Words.Contains(text, StringComparer.Ordinal):
                {
                    var (scalar, reason) = WriteText(target, text, Of(WorkflowNodeCatalog.Target.Find(ToKey)), path.Append(ToKey));
                    if (reason is not null) return (null, reason);
                    // The mapping instance is kept when the target is unchanged, so callers can
                    // see by reference that no edit happened.
                    return (ReferenceEquals(scalar, target) ? current : mapping.With(ToKey, scalar), null);
                }
            }
            var field = slot.Shape is SlotShape.Scalar or SlotShape.ScalarOrList ? slot.Field : null;
            var (yaml, scalarReason) = ScalarFor(field, path, text);
            if (yaml is null) return (null, scalarReason);
            if (current is YamlScalar old && SameScalar(old, yaml, field))
                return (old, null);
            return (yaml, null);
        }

        /// <summary>A list edited element by element, where an element only changes when its value does, so comments stay on the values they were written on.</summary>
        /// <remarks>The old and new elements are paired along their longest common subsequence; only the elements outside it are written.</remarks>
        private (YamlNode Node, string Reason) WriteList(YamlNode current, ImmutableArray<WorkflowFieldValue> items, Slot slot, YamlPath path)
        {
            switch (slot.Shape)
            {
                case SlotShape.Scalar:
                case SlotShape.Target:
                    return (null, "'" + KeyOf(path) + "' is a single value, not a list.");
                case SlotShape.Map:
                    return (null, "'" + KeyOf(path) + "' holds named values, not a list.");
            }
            var slotItem = slot.ItemAt();
            var sequence = current as YamlSequence;
            var existing = sequence?.Items ?? ImmutableArray<YamlItem>.Empty;
            var wanted = items.IsDefault ? ImmutableArray<WorkflowFieldValue>.Empty : items;

            // Table of longest common subsequences; a kept pair reuses the item, every other element is written.
            int n = existing.Length, m = wanted.Length;
            // Longest-common-subsequence table filled from the back: table[i, j] is the length of
            // the longest common run of existing[i..] and wanted[j..], so table[0, 0] is the
            // number of elements that can stay untouched. For old [a, b, c] and new [a, c, d],
            // table[0, 0] is 2 (a and c are kept).
            var table = new int[n + 1, m + 1];
            var kept = new bool[n, m];
            for (var i = n - 1; i >= 0; i--)
                for (var j = m - 1; j >= 0; j--)
                {
                    // Equality is decided against the item slot, so a value that would be written
                    // the same way (such as 007 and 7 for a whole number) counts as kept.
                    kept[i, j] = Equal(existing[i].Value, wanted[j], slotItem);
                    table[i, j] = kept[i, j] ? table[i + 1, j + 1] + 1 : Math.Max(table[i + 1, j], table[i, j + 1]);
                }

            // Per new element, the old element it is written over; -1 where none. Between two kept
            // pairs, the unmatched old and new elements are paired in order.
            var source = new int[m];
            var keep = new bool[m];
            Array.Fill(source, -1);

            var gapOld = new List<int>();
            var gapNew = new List<int>();
            void Flush()
            {
                // Unmatched old and new elements between two kept pairs are paired in order, so an
                // edited element is written over the old item and keeps that item's comments;
                // surplus old items are dropped and surplus new ones get fresh items. For old [a,
                // x, c] and new [a, y, c], y is written over x.
                for (var p = 0; p < Math.Min(gapOld.Count, gapNew.Count); p++) source[gapNew[p]] = gapOld[p];
                gapOld.Clear();
                gapNew.Clear();
            }

            int oldIndex = 0, newIndex = 0;
            while (oldIndex < n || newIndex < m)
            {
                // A pair is taken as kept only when it is both equal and actually on an optimal
                // path, i.e. taking it keeps the full LCS length; an equal pair off that path
                // would shorten the kept run and rewrite more elements than needed.
                if (oldIndex < n && newIndex < m && kept[oldIndex, newIndex]
                    && table[oldIndex, newIndex] == table[oldIndex + 1, newIndex + 1] + 1)
                {
                    Flush();
                    source[newIndex] = oldIndex;
                    keep[newIndex] = true;
                    oldIndex++;
                    newIndex++;
                }
                else if (newIndex < m && (oldIndex == n || table[oldIndex, newIndex + 1] >= table[oldIndex + 1, newIndex]))
                    gapNew.Add(newIndex++);
                else
                    gapOld.Add(oldIndex++);
            }
            Flush();

            // A length change or a missing sequence is always a change, even when every remaining
            // element was kept.
            var changed = sequence is null || m != n;
            var built = ImmutableArray.CreateBuilder<YamlItem>(m);
            for (var a = 0; a < m; a++)
            {
                if (keep[a]) { built.Add(existing[source[a]]); continue; }
                changed = true;
                var reused = source[a] < 0 ? null : existing[source[a]];
                var (node, reason) = Write(reused?.Value, wanted[a], slotItem, path.Append(a));
                if (reason is not null) return (null, reason);
                built.Add(reused is not null ? reused with { Value = node } : new YamlItem(node));
            }
            // Returning the very same sequence instance lets SetFieldValue see by reference that
            // nothing changed and leave the document as it was.
            if (!changed) return (sequence, null);
            return (sequence is not null ? sequence with { Items = built.ToImmutable() } : new YamlSequence(built.ToImmutable()), null);
        }

        /// <summary>
        /// A map written key by key, where a key only changes when its value does. Removed keys are
        /// dropped, and a new key is inserted where the canonical order puts it.
        /// </summary>
        private (YamlNode Node, string Reason) WriteMap(YamlNode current, ImmutableArray<WorkflowFieldEntry> entries, Slot slot, YamlPath path)
        {
            switch (slot.Shape)
            {
                case SlotShape.Scalar:
                case SlotShape.ScalarOrList:
                    return (null, "'" + KeyOf(path) + "' is a single value, not named values.");
                case SlotShape.List:
                    return (null, "'" + KeyOf(path) + "' is a list, not named values.");
            }
            var wanted = entries.IsDefault ? ImmutableArray<WorkflowFieldEntry>.Empty : entries;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in wanted)
            {
                ArgumentNullException.ThrowIfNull(entry);
                ArgumentNullException.ThrowIfNull(entry.Key);
                ArgumentNullException.ThrowIfNull(entry.Value);
                if (!seen.Add(entry.Key)) return (null, "Two entries are named '" + entry.Key + "': a name is used once.");
                if (UnstorableKey(entry.Key) is { } badKey) return (null, badKey);
            }
            var mapping = current as YamlMapping ?? YamlMapping.Empty;
            // A value that was not a mapping is always changed, even when no entries are wanted,
            // since an empty mapping is written.
            var changed = current is not YamlMapping;
            foreach (var old in (current as YamlMapping)?.Entries ?? ImmutableArray<YamlEntry>.Empty)
                if (!seen.Contains(old.Key.Value))
                {
                    mapping = mapping.Without(old.Key.Value);
                    changed = true;
                }
            foreach (var entry in wanted)
            {
                var existing = mapping.GetEntry(entry.Key);
                // An unchanged value keeps every comment around it.
                if (existing is not null && Equal(existing.Value, entry.Value, slot.EntryAt(entry.Key))) continue;
                var (node, reason) = Write(existing?.Value, entry.Value, slot.EntryAt(entry.Key), path.Append(entry.Key));
                if (reason is not null) return (null, reason);
                if (existing is null)
                {
                    mapping = WorkflowTree.InsertCanonical(mapping, path, new YamlEntry(entry.Key, node), _rules);
                    changed = true;
                }
                else if (!ReferenceEquals(node, existing.Value))
                {
                    mapping = mapping.With(entry.Key, node);
                    changed = true;
                }
            }
            return (changed ? mapping : current, null);
        }

        /// <summary>Whether a node's current value already says what a typed edit would write.</summary>
        private static bool Equal(YamlNode node, WorkflowFieldValue value, Slot slot) => value switch
        {
            WorkflowFieldValue.Text text => node is YamlScalar { IsAbsent: true } ? text.Value.Length == 0
                : node is YamlScalar current && ScalarFor(slot.Shape is SlotShape.Scalar or SlotShape.ScalarOrList ? slot.Field : null, YamlPath.Root, text.Value) is { Scalar: { } written }
                    && SameScalar(current, written, slot.Shape is SlotShape.Scalar or SlotShape.ScalarOrList ? slot.Field : null),
            WorkflowFieldValue.List list => node is YamlSequence sequence && sequence.Items.Length == list.Items.Length
                && sequence.Items.Select((item, i) => Equal(item.Value, list.Items[i], slot.ItemAt())).All(e => e),
            WorkflowFieldValue.Map map => node is YamlMapping mapping && mapping.Entries.Length == map.Entries.Length
                && map.Entries.All(e => mapping.Get(e.Key) is { } current && Equal(current, e.Value, slot.EntryAt(e.Key))),
            _ => false,
        };

        private static string KeyOf(YamlPath path)
            => (path.IsRoot ? "" : path.Last.Key) switch
            {
                not null and var key => key,
                _ when !path.Parent.IsRoot => path.Parent.Last.Key ?? "",
                _ => "",
            };
    }

    private enum SlotShape
    {
        Scalar = 0,
        List = 1,
        Map = 2,
        Target = 3,
        ScalarOrList = 4,
        Any = 5,
    }
}
