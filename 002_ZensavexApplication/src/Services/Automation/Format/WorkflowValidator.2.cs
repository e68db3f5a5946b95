using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// Checks a structurally valid workflow document and its graph against the rules the
/// format states: every node is wired in, the alternatives inside one node choose
/// unambiguously, every value that is written where a value is meant refers to
/// something that exists, and every cycle in the flow is crossed by a transition
/// marked as returning.
/// </summary>
public static class WorkflowValidator
{
    private const string ThenKey = "then";
    private const string ContinueWord = "continue";
    private const string DefaultKey = "default";
    private const string NextExit = "next";
    private const string BackKey = "back";

    /// <summary>Validates <paramref name="document"/> and its <paramref name="graph"/>.</summary>
    /// <param name="text">
    /// The document's source text. It lets a diagnostic point at the characters of a
    /// quoted value, rather than at the whole scalar.
    /// </param>
    public static ImmutableArray<WorkflowDiagnostic> Validate(
        YamlDocument document,
        WorkflowGraph graph,
        string? text = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(graph);

        return new Session(document.Root, graph, text).Run();
    }

    /// <summary>
    /// One validation pass. Held in fields so the rules share the document tree the
    /// graph was built from — and with it the spans a diagnostic points at.
    /// </summary>
    private sealed class Session
    {
        private readonly YamlMapping _root;
        private readonly WorkflowGraph _graph;
        private readonly string? _text;

        private readonly Dictionary<string, WorkflowNode> _nodes = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _idsIgnoringCase = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<WorkflowEdge>> _forward = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> _backward = new(StringComparer.Ordinal);

        private readonly List<WorkflowDiagnostic> _diagnostics = new();

        public Session(YamlMapping root, WorkflowGraph graph, string? text)
        {
            _root = root;
            _graph = graph;
            _text = text;

            foreach (var node in graph.Nodes)
            {
                // TryAdd keeps the first node of a repeated id, so every lookup by id resolves to
                // that first node; later duplicates still appear in graph.Nodes and are checked by
                // the per-node rules.
                _nodes.TryAdd(node.Id, node);
                // Maps any casing of an id to the first id written with it, so a reference that
                // misses only by case can name the node it probably meant.
                _idsIgnoringCase.TryAdd(node.Id, node.Id);
                _forward[node.Id] = new List<WorkflowEdge>();
                _backward[node.Id] = new List<string>();
            }

            foreach (var edge in graph.Edges)
            {
                // Back transitions stay out of the forward and backward maps, so the cycle search
                // and every reachability question run on the forward flow only. Edges to unknown
                // targets are skipped here and reported by Targets instead.
                if (edge.IsBack || !_nodes.ContainsKey(edge.To))
                {
                    continue;
                }

                // Assumes edge.From is a node id; an edge whose source is not among graph.Nodes
                // would throw a KeyNotFoundException here.
                _forward[edge.From].Add(edge);
                _backward[edge.To].Add(edge.From);
            }
        }

        public ImmutableArray<WorkflowDiagnostic> Run()
        {
            Connectivity();

            foreach (var node in _graph.Nodes)
            {
                if (node.Spec is { } spec)
                {
                    NodeRules(node, spec);
                }
            }

            Targets();
            Layout();
            Cycles();
            BackTransitions();
            Loops();
            Texts();

            // The rules run in a fixed order, but the result is sorted into reading order, so the
            // order of checks does not decide the order the author sees.
            return WorkflowBinder.InReadingOrder(_diagnostics);
        }

        /// <summary>
        /// Every node but one that starts the run has a transition into it, and every
        /// node but one that ends the run has a transition out of it.
        /// </summary>
        private void Connectivity()
        {
            // These sets come from all edges, including back edges and edges to unknown targets,
            // so a node counts as connected even when its only transition is one of those.
            var targets = _graph.Edges.Select(e => e.To).ToHashSet(StringComparer.Ordinal);
            var sources = _graph.Edges.Select(e => e.From).ToHashSet(StringComparer.Ordinal);

            foreach (var node in _graph.Nodes)
            {
                if (node.Spec is not { } spec)
                {
                    continue;
                }

                if (!spec.StartsRun && !targets.Contains(node.Id))
                {
                    Report(
                        WorkflowDiagnosticSeverity.Error,
                        "workflow.no-incoming",
                        $"{Name(node)} is not connected.",
                        node.Id,
                        node.Path,
                        node.KeySpan,
                        "Connect an exit of another node to it");
                }

                if (!spec.EndsRun && !sources.Contains(node.Id))
                {
                    // A single node with no way out is not flagged, because a one-step flow has
                    // nothing else to connect it to.
                    if (_graph.Nodes.Length > 1)
                    {
                        Report(
                            WorkflowDiagnosticSeverity.Warning,
                            "workflow.no-outgoing",
                            $"{Name(node)} has no outgoing transition.",
                            node.Id,
                            node.Path,
                            node.KeySpan,
                            "Connect it to the next step, or end the flow with an End node");
                    }
                }
            }
        }

        private void NodeRules(WorkflowNode node, WorkflowNodeTypeSpec spec)
        {
            Requirements(node, spec);
            // Policy fields are checked together with the ordinary fields, so a node named in
            // either one must exist.
            CheckNodeReferences(spec.Fields.Concat(spec.PolicyFields), node.Mapping, node.Path, node.Id);
            ExclusiveKeys(node, spec);
            Branches(node, spec);

            // A kind without a mode field gives a null mode, and its routing still runs below. A
            // null mode matters only when the kind declares a mode field and the node does not
            // fill it in.
            var mode = spec.ModeOf(node.Mapping);
            if (spec.ModeField is not null && mode is null)
            {
                // The mode itself is missing.
                return;
            }

            Routing(node, spec, mode);
            ContinueWithoutDefault(node, spec, mode);
        }

        /// <summary>
        /// Every key the kind cannot say without, written and filled in. A key left out
        /// is reported on the node; a key written empty is reported on the key, and it is
        /// the same diagnostic — empty is how this format says nothing.
        /// </summary>
        private void Requirements(WorkflowNode node, WorkflowNodeTypeSpec spec)
        {
            foreach (var field in spec.Fields)
            {
                if (field.Requirement is not { } requirement)
                {
                    continue;
                }

                var entry = node.Mapping.GetEntry(field.Key);
                if (entry is null)
                {
                    Report(
                        WorkflowDiagnosticSeverity.Error,
                        requirement.Code,
                        requirement.MessageFor(Name(node)),
                        node.Id,
                        node.Path,
                        node.KeySpan,
                        requirement.Hint);
                }
                else if (entry.Value is YamlScalar { } scalar && string.IsNullOrWhiteSpace(scalar.Value))
                {
                    Report(
                        WorkflowDiagnosticSeverity.Error,
                        requirement.Code,
                        requirement.MessageFor(Name(node)),
                        node.Id,
                        node.Path.Append(field.Key),
                        entry.Key.Span,
                        requirement.Hint);
                }
            }
        }

        /// <summary>
        /// Every written scalar that is written where a node is named actually names
        /// one, in the node's own fields and in the records nested in them.
        /// </summary>
        private void CheckNodeReferences(IEnumerable<WorkflowFieldSpec> fields, YamlMapping mapping, YamlPath path, string? nodeId)
        {
            foreach (var field in fields)
            {
                if (mapping.GetEntry(field.Key) is not { } entry)
                {
                    continue;
                }

                var at = path.Append(field.Key);

                switch (entry.Value)
                {
                    // Absent scalars are skipped: an empty reference is left to Requirements, so
                    // one mistake is not reported twice.
                    case YamlScalar scalar when !scalar.IsAbsent && field.Kind == WorkflowFieldKind.NodeReference:
                        CheckNodeReference(scalar, at, nodeId);
                        break;

                    case YamlSequence { } sequence when field.Kind == WorkflowFieldKind.NodeReferenceList:
                        for (var i = 0; i < sequence.Items.Length; i++)
                        {
                            if (sequence.Items[i].Value is YamlScalar { } item && !item.IsAbsent)
                            {
                                CheckNodeReference(item, at.Append(i), nodeId);
                            }
                        }
                        break;

                    case YamlMapping record when field is { Kind: WorkflowFieldKind.Record, Record: { } single }:
                        CheckNodeReferences(single.AllFields, record, at, nodeId);
                        break;

                    // A sequence is read as records when the field is a RecordList, or otherwise
                    // through its list form. When neither gives a record spec, the sequence is not
                    // looked into.
                    case YamlSequence { } list
                        when (field.Kind == WorkflowFieldKind.RecordList ? field.Record : field.ListForm) is { } record:
                        for (var i = 0; i < list.Items.Length; i++)
                        {
                            // Items that are not mappings are passed over silently here; their
                            // shape is not checked in this method.
                            if (list.Items[i].Value is YamlMapping item)
                            {
                                CheckNodeReferences(record.AllFields, item, at.Append(i), nodeId);
                            }
                        }
                        break;
                }
            }
        }

        private void CheckNodeReference(YamlScalar id, YamlPath path, string? nodeId)
        {
            if (_nodes.ContainsKey(id.Value))
            {
                return;
            }

            Report(
                WorkflowDiagnosticSeverity.Error,
                "workflow.unknown-node",
                NotANode(id.Value),
                nodeId,
                path,
                id.Span,
                "Pick an existing node");
        }

        /// <summary>
        /// A key and the keys it cannot stand beside are not both written; the second is
        /// reported at its own position, because that is where the choice turned.
        /// </summary>
        private void ExclusiveKeys(WorkflowNode node, WorkflowNodeTypeSpec spec)
        {
            foreach (var field in spec.Fields)
            {
                // A key written with no value counts as unset, so a key left empty never clashes
                // with its exclusive partner.
                if (node.Mapping.GetEntry(field.Key) is not { } entry || IsUnset(entry.Value))
                {
                    continue;
                }

                // Written as a list, each source carries the keys of the list form itself,
                // so those keys cannot also be written beside the list.
                if (field.ListForm is { } listForm && entry.Value is YamlSequence)
                {
                    foreach (var key in listForm.Keys)
                    {
                        // The list key is itself one of its list form's keys; skipping it keeps
                        // the list from being reported as standing beside itself.
                        if (key == field.Key)
                        {
                            continue;
                        }

                        var beside = node.Mapping.GetEntry(key);
                        if (beside is null || IsUnset(beside.Value))
                        {
                            continue;
                        }

                        Report(
                            WorkflowDiagnosticSeverity.Error,
                            "workflow.exclusive-keys",
                            $"'{key}' cannot stand beside a list of '{field.Key}' sources: each source in the list has its own.",
                            node.Id,
                            node.Path.Append(key),
                            beside.Key.Span,
                            $"Move '{key}' into each source of '{field.Key}'");
                    }
                }

                foreach (var other in field.ExclusiveWith)
                {
                    if (node.Mapping.GetEntry(other) is not { } beside || IsUnset(beside.Value))
                    {
                        continue;
                    }

                    // The later of the two is the mistake.
                    var later = node.Mapping.IndexOf(other) > node.Mapping.IndexOf(field.Key) ? beside : entry;

                    Report(
                        WorkflowDiagnosticSeverity.Error,
                        "workflow.exclusive-keys",
                        $"'{field.Key}' and '{other}' cannot both be set.",
                        node.Id,
                        node.Path.Append(later.Key.Value),
                        later.Key.Span,
                        $"Keep either '{field.Key}' or '{other}'");
                }
            }
        }

        /// <summary>
        /// No two items of one switch answer the same question: the later of two equal
        /// cases is never taken, and a reader cannot tell which branch is meant.
        /// </summary>
        private void Branches(WorkflowNode node, WorkflowNodeTypeSpec spec)
        {
            foreach (var exit in spec.Exits)
            {
                if (exit.Discriminator is not { } discriminator)
                {
                    continue;
                }

                if (node.Mapping.Get(exit.Key) is not YamlSequence branches)
                {
                    continue;
                }

                var seen = new List<(string Value, WorkflowLiteralKind Kind)>();

                for (var i = 0; i < branches.Items.Length; i++)
                {
                    if (branches.Items[i].Value is not YamlMapping branch)
                    {
                        continue;
                    }

                    // The value must be a scalar that is present. A mapping or sequence written as
                    // the discriminator fails this test but is not reported as empty by the check
                    // below, because that check matches only a missing or absent value.
                    if (branch.Get(discriminator.Key) is not YamlScalar { IsAbsent: false } value)
                    {
                        if (branch.Get(discriminator.Key) is null or YamlScalar { IsAbsent: true })
                        {
                            Report(
                                WorkflowDiagnosticSeverity.Warning,
                                "workflow.empty-case",
                                $"This item of {exit.Key} has no {discriminator.Key}: it is never taken.",
                                node.Id,
                                node.Path.Append(exit.Key).Append(i),
                                branch.Span,
                                $"Set the {discriminator.Key} that selects it");
                        }

                        continue;
                    }

                    // Only literal discriminators are classified, so that 1 and 1.0 can match as
                    // numbers. Any other kind compares as an ordinal string.
                    var kind = discriminator.Kind == WorkflowFieldKind.Literal
                        ? WorkflowValueGrammar.ClassifyLiteral(value)
                        : WorkflowLiteralKind.String;

                    var path = node.Path.Append(exit.Key).Append(i).Append(discriminator.Key);

                    // An empty literal is reported on its own, not as a duplicate.
                    var empty = discriminator.Kind == WorkflowFieldKind.Literal &&
                                kind == WorkflowLiteralKind.String && value.Value.Length == 0;

                    // A duplicate is not added to seen, so a third equal case is still compared
                    // against the first one and is reported too.
                    if (!empty && seen.Any(s => SameCase(s.Value, s.Kind, value.Value, kind)))
                    {
                        Report(
                            WorkflowDiagnosticSeverity.Error,
                            "workflow.duplicate-branch",
                            $"{Name(node)} already has a branch for {Show(value.Value, kind)}: this one is never taken.",
                            node.Id,
                            path,
                            value.Span,
                            $"Change or remove this {discriminator.Key}");
                    }
                    else
                    {
                        seen.Add((value.Value, kind));
                    }

                    // An empty literal skips the duplicate check entirely: two empty cases both
                    // get this warning and neither is reported as a duplicate.
                    if (empty)
                    {
                        Report(
                            WorkflowDiagnosticSeverity.Warning,
                            "workflow.empty-case",
                            "This case matches only an empty value.",
                            node.Id,
                            path,
                            value.Span,
                            $"Set the value it matches in {discriminator.Key}");
                    }
                }
            }
        }

        /// <summary>
        /// A switch routed by a selector names one of the node's options, and each of its
        /// cases answers with one of the values that option lists.
        /// </summary>
        private void Routing(WorkflowNode node, WorkflowNodeTypeSpec spec, string? mode)
        {
            foreach (var exit in spec.Exits)
            {
                if (exit.Selector is not { } selector || exit.SelectorOptions is not { } optionsKey)
                {
                    continue;
                }

                if (!exit.AppliesTo(mode))
                {
                    continue;
                }

                var keyEntry = node.Mapping.GetEntry(exit.Key);
                var routed = keyEntry?.Value as YamlSequence;

                // A selector written as a mapping or sequence is a shape error that is reported
                // elsewhere, so routing is not judged from it.
                if (node.Mapping.Get(selector.Key) is YamlNode and not YamlScalar)
                {
                    continue;
                }

                if (node.Mapping.Get(selector.Key) is not YamlScalar { IsAbsent: false } written)
                {
                    // The missing selector is reported only when at least one routed case is a
                    // mapping. An empty or malformed route list says nothing about a choice.
                    if (routed?.Items.Any(i => i.Value is YamlMapping) == true)
                    {
                        Report(
                            WorkflowDiagnosticSeverity.Error,
                            "workflow.route-by",
                            $"{Name(node)} has {exit.Key} but no {selector.Key}: name the choice that picks the route.",
                            node.Id,
                            node.Path.Append(exit.Key),
                            keyEntry!.Key.Span,
                            $"Set {selector.Key} to one of the {optionsKey}");
                    }
                }
                else
                {
                    var options = node.Mapping.Get(optionsKey) as YamlMapping;
                    // Option names are looked up through the mapping's own key lookup, exactly as
                    // written in selector.
                    var picked = options?.GetEntry(written.Value);

                    if (picked is null)
                    {
                        // If the options key is missing or is not a mapping, names ends up empty
                        // and the message says the node has no options at all, rather than listing
                        // nothing.
                        var names = options?.Entries.Select(e => e.Key.Value).ToList() ?? [];
                        Report(
                            WorkflowDiagnosticSeverity.Error,
                            "workflow.route-by",
                            names.Count == 0
                                ? $"'{written.Value}' names no choice: {Name(node)} has no {optionsKey}."
                                : $"'{written.Value}' is not one of the {optionsKey}: {string.Join(", ", names)}.",
                            node.Id,
                            node.Path.Append(selector.Key),
                            written.Span,
                            $"Set {selector.Key} to one of the {optionsKey}");
                    }
                    else if (picked.Value is YamlSequence pickedRoute && routed is not null)
                    {
                        // The option's values are the only answers it has: a case of the switch
                        // keyed on anything else is a route the node never takes.
                        if (exit.Discriminator is { } discriminator)
                        {
                            // For example, if the option lists [yes, no] and a case is keyed
                            // "maybe", only the "maybe" case gets the warning.
                            var answers = pickedRoute.Items
                                .Select(i => i.Value)
                                .OfType<YamlScalar>()
                                .Where(s => !s.IsAbsent)
                                .Select(s => s.Value)
                                .ToList();

                            for (var i = 0; i < routed.Items.Length; i++)
                            {
                                if (routed.Items[i].Value is not YamlMapping option)
                                {
                                    continue;
                                }

                                if (option.Get(discriminator.Key) is not YamlScalar { IsAbsent: false } answer)
                                {
                                    continue;
                                }

                                // The comparison is ordinal: a case that differs from an option's
                                // value only by case or number form counts as not matching.
                                if (answers.Contains(answer.Value, StringComparer.Ordinal))
                                {
                                    continue;
                                }

                                Report(
                                    WorkflowDiagnosticSeverity.Warning,
                                    "workflow.route-by",
                                    $"'{answer.Value}' is not an option of '{written.Value}' ({string.Join(", ", answers)}): this route is never taken.",
                                    node.Id,
                                    node.Path.Append(exit.Key).Append(i).Append(discriminator.Key),
                                    answer.Span,
                                    $"Pick one of the options of {optionsKey} › {written.Value}");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A node without a next exit that says <c>then: continue</c> names, in
        /// <c>default</c>, the exit or option it continues on.
        /// </summary>
        private void ContinueWithoutDefault(WorkflowNode node, WorkflowNodeTypeSpec spec, string? mode)
        {
            // A node with a next exit in this mode already knows where continue goes, so it needs
            // no default.
            if (spec.Exits.Any(e => e.Key == NextExit && e.AppliesTo(mode)))
            {
                return;
            }

            foreach (var field in spec.Fields)
            {
                // Only record fields whose spec defines both then and default can take part. The
                // match on the continue word is exact and ordinal.
                if (field is not { Kind: WorkflowFieldKind.Record, Record: { } record } ||
                    record.Find(ThenKey) is null ||
                    record.Find(DefaultKey) is null)
                {
                    continue;
                }

                if (node.Mapping.Get(field.Key) is not YamlMapping written ||
                    written.Get(ThenKey) is not YamlScalar { Value: ContinueWord } then)
                {
                    continue;
                }

                var next = written.Get(DefaultKey);
                // A default written as a mapping or sequence is left to the shape checks.
                if (next is not null and not YamlScalar)
                {
                    continue;
                }

                if (next is not YamlScalar { IsAbsent: false } scalar)
                {
                    Report(
                        WorkflowDiagnosticSeverity.Error,
                        "workflow.continue-without-default",
                        $"{Name(node)} has no next to continue on{(mode is null ? "" : " in " + mode + " mode")}: name the exit or option to take in {DefaultKey}.",
                        node.Id,
                        node.Path.Append(field.Key).Append(ThenKey),
                        then.Span,
                        $"{field.Key} › default");
                    continue;
                }

                var targets = ContinueTargets(node, spec, mode);

                // A null list means a selector could not be read, and an empty list means no exit
                // applies. In both cases the default is not judged, so it is never reported
                // against a list it cannot be compared with.
                if (targets is not null && targets.Count > 0 && !targets.Contains(scalar.Value, StringComparer.Ordinal))
                {
                    Report(
                        WorkflowDiagnosticSeverity.Error,
                        "workflow.continue-without-default",
                        $"'{scalar.Value}' is neither an exit nor an option of {Name(node)}: name one of {string.Join(", ", targets)} in {DefaultKey}.",
                        node.Id,
                        node.Path.Append(field.Key).Append(DefaultKey),
                        scalar.Span,
                        $"{field.Key} › default");
                }
            }
        }

        /// <summary>
        /// What <c>then: continue</c> may say in this node — every exit, and every
        /// option of every switch among them, in the mode the node declared.
        /// </summary>
        /// <remarks>
        /// Null when a written selector cannot be read: the check above leaves a node
        /// alone once its own validation already said why it cannot be followed.
        /// </remarks>
        private static List<string>? ContinueTargets(WorkflowNode node, WorkflowNodeTypeSpec spec, string? mode)
        {
            var targets = new List<string>();

            foreach (var exit in spec.Exits.Where(e => e.AppliesTo(mode)))
            {
                // A direct exit is named by its own key. An exit of another shape contributes the
                // values of the option its selector picked.
                if (exit.Shape == WorkflowExitShape.Direct)
                {
                    targets.Add(exit.Key);
                    continue;
                }

                if (exit.Selector is not { } selector || exit.SelectorOptions is not { } optionsKey)
                {
                    continue;
                }

                if (node.Mapping.Get(selector.Key) is not YamlScalar { IsAbsent: false } chosen ||
                    node.Mapping.Get(optionsKey) is not YamlMapping options ||
                    options.Get(chosen.Value) is not YamlSequence route)
                {
                    // One unreadable switch makes the whole list unknown, not partial. A partial
                    // list would flag a valid default as not being one of the targets.
                    return null;
                }

                targets.AddRange(route.Items
                    .Select(i => i.Value)
                    .OfType<YamlScalar>()
                    .Where(s => !s.IsAbsent)
                    .Select(s => s.Value));
            }

            return targets;
        }

        private void Targets()
        {
            foreach (var edge in _graph.Edges)
            {
                if (!_nodes.ContainsKey(edge.To))
                {
                    Report(
                        WorkflowDiagnosticSeverity.Error,
                        "workflow.unknown-target",
                        NotANode(edge.To),
                        edge.From,
                        edge.ToPath,
                        edge.ToSpan,
                        "Pick an existing node as the target");
                }
            }
        }

        private void Layout()
        {
            if (_root.Get("layout") is not YamlMapping { } layout ||
                layout.Get("nodes") is not YamlMapping { } nodes)
            {
                return;
            }

            foreach (var entry in nodes.Entries)
            {
                // Layout keys are matched against node ids exactly, with ordinal case.
                if (_nodes.ContainsKey(entry.Key.Value))
                {
                    continue;
                }

                Report(
                    WorkflowDiagnosticSeverity.Warning,
                    "workflow.layout-unknown-node",
                    $"The layout places '{entry.Key.Value}', which is not a node.",
                    null,
                    YamlPath.Of("layout", "nodes", entry.Key.Value),
                    entry.Key.Span,
                    "Remove the entry, or rename it to the node it was for");
            }
        }

        /// <summary>
        /// Every cycle in the flow takes a transition marked as returning. That is what
        /// lets a reader see where a loop runs from, without following the arrows: a
        /// cycle with no back transition in it has no entry point a reader can name.
        /// </summary>
        /// <remarks>
        /// Depth-first search over the forward edges. Every back edge of that search
        /// closes a cycle none of whose edges is marked back; reporting those finds all
        /// such cycles without naming them individually — one is enough to say no
        /// transition marks this loop.
        /// </remarks>
        private void Cycles()
        {
            const int OnStack = 1, Done = 2;
            var state = new Dictionary<string, int>(StringComparer.Ordinal);

            // The roots the search begins from: the nodes that start the run first, so
            // a cycle with no transition marked as returning is reported where it is
            // reached from the start, then anything left over.
            var starts = _graph.Nodes
                .Where(n => n.Spec is { StartsRun: true })
                .Select(n => n.Id)
                .Order(StringComparer.Ordinal);

            // Start nodes appear again in this list, but the state check skips any root that has
            // already been searched.
            var others = _graph.Nodes.Select(n => n.Id).Order(StringComparer.Ordinal);

            // An iterative depth-first search: the flow's chains are as long as its
            // steps and nothing bounds their length, so the recursion is kept off the
            // call stack. Each frame is a node and how many of its exits are explored.
            var stack = new Stack<(string Id, int Next)>();

            foreach (var root in starts.Concat(others))
            {
                if (state.ContainsKey(root))
                {
                    continue;
                }

                state[root] = OnStack;
                stack.Push((root, 0));

                while (stack.Count > 0)
                {
                    var (node, next) = stack.Pop();
                    var exits = _forward[node];

                    // A node is marked Done only after all its exits have been explored. A target
                    // still OnStack is therefore an ancestor, and the edge into it closes a cycle.
                    if (next == exits.Count)
                    {
                        state[node] = Done;
                        continue;
                    }

                    // The frame is pushed back with its counter advanced before the child goes on
                    // the stack, so the child is explored first and the parent resumes at its next
                    // exit afterwards.
                    stack.Push((node, next + 1));
                    var exit = exits[next];

                    // Only forward edges to known nodes appear in _forward, so exit.To always
                    // exists as a key in _forward.
                    if (!state.TryGetValue(exit.To, out var seen))
                    {
                        state[exit.To] = OnStack;
                        stack.Push((exit.To, 0));
                    }
                    else if (seen == OnStack)
                    {
                        // Edges into a Done node are cross or forward edges and close no cycle;
                        // only edges into a node still on the stack are reported.
                        Report(
                            WorkflowDiagnosticSeverity.Error,
                            "workflow.cycle-without-back",
                            $"{exit.From} → {exit.To} closes a cycle in which no transition is a loop back.",
                            exit.From,
                            exit.Path,
                            exit.ToSpan,
                            $"mark this transition as Loop back (back: true)");
                    }
                }
            }
        }

        /// <summary>
        /// A transition marked as returning leads, through forward transitions, from its
        /// target back to its source, and a loop holding both of its ends bounds it.
        /// </summary>
        private void BackTransitions()
        {
            foreach (var edge in _graph.Edges)
            {
                if (!edge.IsBack || !_nodes.ContainsKey(edge.To))
                {
                    continue;
                }

                // Points at the back key when it is written at that path, and otherwise at the
                // transition itself.
                var backPath = At(edge.Path.Append(BackKey)) is { } backNode
                    ? edge.Path.Append(BackKey)
                    : edge.Path;
                var backSpan = At(edge.Path.Append(BackKey))?.Span ?? edge.ToSpan;

                // Reaching is tested over forward edges only, from the target to the source. For a
                // back edge a→b, b must lead to a.
                if (!Reaches(edge.To, edge.From))
                {
                    Report(
                        WorkflowDiagnosticSeverity.Error,
                        "workflow.back-without-cycle",
                        $"{edge.From} → {edge.To} is marked as a loop back, but {edge.To} does not lead back to {edge.From}.",
                        edge.From,
                        backPath,
                        backSpan,
                        $"Remove back: true, or connect the loop");
                    continue;
                }

                // The loop's members come from graph.Loops, so this test uses the member list the
                // graph resolved, not the list as written.
                if (!_graph.Loops.Any(l => l.Members.Contains(edge.From, StringComparer.Ordinal) &&
                                          l.Members.Contains(edge.To, StringComparer.Ordinal)))
                {
                    Report(
                        WorkflowDiagnosticSeverity.Warning,
                        "workflow.unbounded-back",
                        $"{edge.From} → {edge.To} loops back with no limit: no loop holds both {edge.To} and {edge.From}.",
                        edge.From,
                        backPath,
                        backSpan,
                        "Group the nodes it returns over into a loop with maxIterations");
                }
            }
        }

        private void Loops()
        {
            var membership = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var loop in _graph.Loops)
            {
                var loopNode = At(loop.Path) switch
                {
                    YamlMapping m => m,
                    YamlScalar { IsAbsent: true } => YamlMapping.Empty,
                    _ => null
                };

                if (loopNode is null)
                {
                    continue;
                }

                var name = string.IsNullOrEmpty(loop.Name) ? loop.Id : loop.Name;

                // A null nodeId means these reference errors belong to the loop, not to any node.
                CheckNodeReferences(WorkflowNodeCatalog.Loop.AllFields, loopNode, loop.Path, nodeId: null);

                if (loopNode.Get("members") is YamlSequence membersSeq)
                {
                    for (var i = 0; i < membersSeq.Items.Length; i++)
                    {
                        if (membersSeq.Items[i].Value is not YamlScalar { IsAbsent: false } member)
                        {
                            continue;
                        }

                        // A node listed twice in the same loop is not an error. TryAdd fails
                        // there, but the stored loop id is the same, so nothing is reported.
                        if (_nodes.ContainsKey(member.Value) &&
                            !membership.TryAdd(member.Value, loop.Id) &&
                            membership[member.Value] != loop.Id)
                        {
                            Report(
                                WorkflowDiagnosticSeverity.Error,
                                "workflow.node-in-two-loops",
                                $"{member.Value} is in two loops, {membership[member.Value]} and {loop.Id}: a node belongs to at most one loop.",
                                member.Value,
                                loop.Path.Append("members").Append(i),
                                member.Span,
                                "Remove it from one of the loops");
                        }
                    }
                }

                // The members are expected to be the nodes on the loop's paths back: for
                // every back transition the loop holds in full and whose target leads to
                // its source, the nodes from that target to that source.
                var members = loop.Members.Where(_nodes.ContainsKey).ToHashSet(StringComparer.Ordinal);
                var returns = _graph.Edges
                    .Where(e => e.IsBack && members.Contains(e.From) && members.Contains(e.To))
                    .ToList();

                if (returns.Count == 0)
                {
                    // Members written in some other shape, such as a mapping, get no report here,
                    // so a shape error is not repeated as a missing back edge.
                    switch (loopNode.Get("members"))
                    {
                        case null:
                        case YamlSequence:
                        case YamlScalar { IsAbsent: true }:
                            Report(
                                WorkflowDiagnosticSeverity.Error,
                                "workflow.loop-no-back",
                                $"{name} has no loop back between two of its members.",
                                null,
                                loop.Path,
                                loop.KeySpan,
                                $"Mark the transition that returns to its first node as Loop back (back: true)");
                            break;
                    }
                }
                else
                {
                    // Back edges whose target does not lead to their source were already reported
                    // by BackTransitions, so they add no expected members here.
                    var back = returns.Where(e => Reaches(e.To, e.From)).ToList();

                    if (back is [_, ..])
                    {
                        // Example: with a forward path b→c→a and a back edge a→b, the expected
                        // members are {a, b, c}.
                        var expected = back
                            .SelectMany(e => Between(e.To, e.From))
                            .ToHashSet(StringComparer.Ordinal);

                        var extra = loop.Members.Where(m => members.Contains(m) && !expected.Contains(m))
                            .Distinct(StringComparer.Ordinal)
                            .ToList();
                        // Missing nodes are listed in graph order, so the suggested members list
                        // reads in the same order the nodes are written.
                        var missing = _graph.Nodes.Select(n => n.Id)
                            .Where(id => expected.Contains(id) && !members.Contains(id))
                            .ToList();

                        if (extra.Count > 0 || missing.Count > 0)
                        {
                            var notes = new List<string>();
                            if (extra.Count > 0)
                            {
                                notes.Add($"{string.Join(", ", extra)} {(extra.Count == 1 ? "is" : "are")} not on them");
                            }
                            if (missing.Count > 0)
                            {
                                notes.Add($"{string.Join(", ", missing)} {(missing.Count == 1 ? "is" : "are")} missing");
                            }

                            var listed = _graph.Nodes.Select(n => n.Id).Where(expected.Contains);

                            Report(
                                WorkflowDiagnosticSeverity.Error,
                                "workflow.loop-members",
                                $"The members of {name} are not the nodes on its paths back: {string.Join("; ", notes)}.",
                                null,
                                loop.Path.Append("members"),
                                loopNode.Get("members")?.Span ?? loop.KeySpan,
                                $"members: [{string.Join(", ", listed)}]");
                        }
                    }
                }

                var limit = loopNode.Get("maxIterations");
                // A limit that is written is not range-checked here. Only a missing or empty
                // maxIterations is reported.
                if (limit is null || limit is YamlScalar { IsAbsent: true })
                {
                    Report(
                        WorkflowDiagnosticSeverity.Error,
                        "workflow.loop-no-limit",
                        $"{name} has no maxIterations.",
                        null,
                        loop.Path,
                        loop.KeySpan,
                        "Set maxIterations, the most times the loop may run");
                }
            }
        }

        /// <summary>
        /// Every text field parses as the kind of text it is, and every node a reference
        /// in it reads from exists.
        /// </summary>
        private void Texts()
        {
            foreach (var field in _graph.TextFields)
            {
                foreach (var error in WorkflowExpressions.Parse(field.Kind, field.Value).Errors)
                {
                    // A dynamic scalar gets its own code and hint. Every other parse error is
                    // reported as an expression syntax error.
                    var isDynamic = error.Kind == WorkflowExpressionErrorKind.DynamicScalar;

                    Report(
                        WorkflowDiagnosticSeverity.Error,
                        isDynamic ? "workflow.dynamic-scalar" : "workflow.expression-syntax",
                        InValue(error.Message, error.Span),
                        field.NodeId,
                        field.Path,
                        InSource(field, error.Span),
                        isDynamic
                            ? "Write a plain value, or a single {{ … }}"
                            : field.Kind == WorkflowTextKind.Template
                                ? "A literal {{ is written {{ \"{{\" }}; text in an expression is quoted"
                                : "Text in an expression is quoted: \"approved\"");
                }
            }

            foreach (var reference in _graph.DataReferences)
            {
                if (_nodes.ContainsKey(reference.NodeId))
                {
                    continue;
                }

                // The case-insensitive lookup only tailors the message; the reference is still
                // reported as unknown.
                var ignoringCase = _idsIgnoringCase.GetValueOrDefault(reference.NodeId);

                var explanation = ignoringCase is null
                    ? $"'{reference.Text}' names no node."
                    : $"'{reference.Text}' names no node: ids are case-sensitive, and the node is '{ignoringCase}'.";

                Report(
                    WorkflowDiagnosticSeverity.Error,
                    "workflow.unknown-reference",
                    InValue(explanation, reference.Reference.Span),
                    reference.ConsumerId,
                    reference.FieldPath,
                    InSource(reference.Field, reference.Reference.Span),
                    "Pick an existing node, or remove the reference");
            }
        }

        /// <summary>
        /// The span of some characters inside a value, as a span of the document: the
        /// parser states spans in value-inner coordinates, and the diagnostic points at
        /// the characters the author sees.
        /// </summary>
        private YamlSpan? InSource(WorkflowTextField field, WorkflowValueSpan span)
        {
            if (At(field.Path) is not YamlScalar scalar ||
                YamlScalarSource.OffsetOf(scalar, span.Offset, _text) is not { } start)
            {
                return field.Span;
            }

            var end = YamlScalarSource.OffsetOf(scalar, span.Offset + span.Length, _text) ?? start;

            // A negative length is clamped to zero, so an end that maps before the start gives an
            // empty span at the start.
            return new YamlSpan(start, end >= start ? end - start : 0);
        }

        /// <summary>
        /// Whether a chain of forward transitions leads from one node to another. A
        /// back transition is not forward, so a loop is reached the way the flow reads
        /// it: through the transitions that go ahead.
        /// </summary>
        private bool Reaches(string from, string to) =>
            Reach(from, e => e.To, _forward).Contains(to);

        /// <summary>
        /// The nodes on forward transitions from <paramref name="from"/> to
        /// <paramref name="to"/>, both included — unioned over every path between them,
        /// so a loop reached along more than one branch is still held in full.
        /// </summary>
        private HashSet<string> Between(string from, string to)
        {
            var between = Reach(from, e => e.To, _forward);
            // Example: nodes reachable forward from b, intersected with nodes that can reach a.
            // This keeps only the nodes on some b…a path, including both ends.
            between.IntersectWith(Reach(to, id => id, _backward));
            return between;
        }

        private static HashSet<string> Reach<T>(string start, Func<T, string> next, Dictionary<string, List<T>> adjacency)
        {
            // The start node is always included, so a node counts as reaching itself even with no
            // cycle.
            var reached = new HashSet<string>(StringComparer.Ordinal) { start };
            var queue = new Queue<string>([start]);

            while (queue.TryDequeue(out var node))
            {
                foreach (var edge in adjacency[node])
                {
                    if (reached.Add(next(edge)))
                    {
                        queue.Enqueue(next(edge));
                    }
                }
            }

            return reached;
        }

        private YamlNode? At(YamlPath path)
        {
            YamlNode? current = _root;

            foreach (var segment in path.Segments)
            {
                current = segment.IsKey
                    ? (current as YamlMapping)?.Get(segment.Key)
                    : current is YamlSequence sequence && segment.Index < sequence.Items.Length
                        ? sequence.Items[segment.Index].Value
                        : null;
            }

            return current;
        }

        private string NotANode(string id)
        {
            var ignoringCase = _idsIgnoringCase.GetValueOrDefault(id);

            return ignoringCase is null
                ? $"'{id}' is not a node."
                : $"'{id}' is not a node: ids are case-sensitive, and the node is '{ignoringCase}'.";
        }

        private static bool IsUnset(YamlNode value) =>
            value is YamlScalar { IsAbsent: true };

        private static bool SameCase(string a, WorkflowLiteralKind aKind, string b, WorkflowLiteralKind bKind) =>
            aKind == bKind && (aKind == WorkflowLiteralKind.Number
                ? double.Parse(a, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture) ==
                  double.Parse(b, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)
                : string.Equals(a, b, StringComparison.Ordinal));

        private static string Show(string value, WorkflowLiteralKind kind) =>
            kind == WorkflowLiteralKind.String ? "\"" + value + "\"" : value;

        private static string Name(WorkflowNode node) =>
            string.IsNullOrWhiteSpace(node.Name) ? node.Id : node.Name;

        /// <summary>
        /// A message about some characters of a value, with the position in the value
        /// they start at.
        /// </summary>
        private static string InValue(string message, WorkflowValueSpan span) =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{message.TrimEnd('.')} (character {span.Offset + 1} of the value).");

        private void Report(
            WorkflowDiagnosticSeverity severity,
            string code,
            string message,
            string? nodeId,
            YamlPath path,
            YamlSpan? span,
            string? hint) =>
            _diagnostics.Add(new WorkflowDiagnostic(severity, code, message, nodeId, path, span, hint));
    }
}
