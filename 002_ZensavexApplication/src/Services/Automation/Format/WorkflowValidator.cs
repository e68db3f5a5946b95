using System.Collections.Immutable;
using System.Globalization;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
///     What raw YAML cannot say about a workflow: a required field is missing, a node is connected to nothing, a branch is taken twice, a
///     loop back has no limit, a piece of text does not parse.
/// </summary>
/// <remarks>
///     Every problem it finds is a <see cref="WorkflowDiagnostic" /> against a field or an edge, with a hint that says how to fix it.
/// </remarks>
public static class WorkflowValidator
{
    private const string ThenKey = "then";
    private const string ContinueWord = "continue";
    private const string DefaultKey = "default";
    private const string NextExit = "next";
    private const string BackKey = "back";

    /// <summary>
    ///     Runs every check and returns the diagnostics in reading order.
    /// </summary>
    public static ImmutableArray<WorkflowDiagnostic> Validate(YamlDocument document, WorkflowGraph graph, string? text = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(graph);

        return new Session(document.Root, graph, text).Run();
    }

    /// <summary>The keys a webhook workflow must write out as plain values.</summary>
    private static readonly string[] LiteralKeys = ["repository", "branch", "profile", "model",
        "permissions", "harness", "worktree"];

    /// <summary>One pass, so a check is one method and its diagnostic list is not threaded through every parameter.</summary>
    private sealed class Session
    {
        private readonly YamlMapping _root;
        private readonly WorkflowGraph _graph;
        private readonly string? _text;
        private readonly Dictionary<string, WorkflowNode> _nodes = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps any casing of an id to its real spelling, so an unknown name that differs only in
        /// case can say which node was meant.
        /// </summary>
        private readonly Dictionary<string, string> _idsIgnoringCase = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<WorkflowEdge>> _forward = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> _backward = new(StringComparer.Ordinal);
        private readonly List<WorkflowDiagnostic> _diagnostics = [];

        public Session(YamlMapping root, WorkflowGraph graph, string? text)
        {
            _root = root;
            _graph = graph;
            _text = text;

            foreach (var node in graph.Nodes)
            {
                // TryAdd keeps the first node of a duplicated id, and the case-insensitive map
                // keeps the first spelling, which NotANode then offers.
                _nodes.TryAdd(node.Id, node);
                _idsIgnoringCase.TryAdd(node.Id, node.Id);
                _forward[node.Id] = [];
                _backward[node.Id] = [];
            }

            // Back transitions are left out, so the adjacency holds only the forward flow.
            foreach (var edge in graph.Edges)
            {
                // An edge whose target is not a node stays out, so _forward and _backward only
                // ever hold known ids; Targets reports that edge instead.
                if (!edge.IsBack && _nodes.ContainsKey(edge.To))
                {
                    // This assumes edge.From is always a node id; a source missing from Nodes
                    // would throw here.
                    _forward[edge.From].Add(edge);
                    _backward[edge.To].Add(edge.From);
                }
            }
        }

        public ImmutableArray<WorkflowDiagnostic> Run()
        {
            Connectivity();

            foreach (var node in _graph.Nodes)
            {
                if (node.Spec is { } spec) NodeRules(node, spec);
            }

            Targets();
            Layout();
            // The loop marking is checked on the forward flow alone: any edge reaching a grey node
            // closes a cycle with no back transition on it.
            Cycles();
            BackTransitions();
            Loops();
            Texts();
            Webhook();

            // Checks run in groups, so the list is put back in document order here.
            return WorkflowBinder.InReadingOrder(_diagnostics);
        }

        /// <summary>
        /// What a workflow a Zensavex server webhook starts must keep to: the webhook is its only trigger, its event is spelled exactly, its
        /// replies go only where they may, it runs under the current schema, and the sender's data chooses nothing it runs in.
        /// </summary>
        private void Webhook()
        {
            var webhook = WorkflowFormat.IsWebhookWorkflow(_graph);

            foreach (var trigger in _graph.Nodes.Where(n => n.Type == WorkflowNodeType.Trigger))
            {
                // isWebhook matches any spelling of the event; the exact check below then tells
                // which spelling is delivered.
                var isWebhook = WorkflowFormat.IsWebhookEvent(trigger.GetText("event"));

                // A second spelling of the event is one the engine never delivers to.

                if (isWebhook && !WorkflowFormat.IsExactWebhookEvent(trigger.GetText("event")))
                {
                    Report(WorkflowDiagnosticSeverity.Error, "workflow.webhook-event-spelling",
                        $"{Name(trigger)}'s event must be written exactly zensavex.webhook: no delivery ever starts another spelling of it.",
                        trigger.Id, trigger.Path.Append("event"), trigger.GetScalar("event")?.Span ?? trigger.KeySpan,
                        "Write the event as zensavex.webhook");
                }

                if (trigger.Mapping.GetEntry("reply") is { } reply && !isWebhook)
                {
                    Report(WorkflowDiagnosticSeverity.Warning, "workflow.reply-not-webhook",
                        $"{Name(trigger)} has a reply, but only a zensavex.webhook trigger answers anyone.",
                        trigger.Id, trigger.Path.Append("reply"), reply.Key.Span,
                        "Remove reply, or make the event zensavex.webhook");
                }

                if (isWebhook)
                {
                    Reply(trigger);
                }
                else if (webhook)
                {
                    Report(WorkflowDiagnosticSeverity.Warning, "workflow.webhook-other-trigger",
                        $"{Name(trigger)} never starts this workflow: a workflow with a Zensavex server webhook runs only on its deliveries.",
                        trigger.Id, trigger.Path, trigger.KeySpan, "Remove this trigger, or move it to a workflow of its own");
                }
            }

            // Every check below applies only to a workflow a Zensavex server webhook starts.
            if (!webhook) return;

            // And the schema it runs under.

            if (_graph.SchemaVersion is { } version && version < 2)
            {
                var schemaEntry = _root.GetEntry("schemaVersion");

                Report(WorkflowDiagnosticSeverity.Error, "workflow.webhook-schema-version",
                    "A workflow a Zensavex server webhook starts is schemaVersion 2: " +
                    "older Zensavex builds then open it read-only and never run it.",
                    null, YamlPath.Of("schemaVersion"), schemaEntry?.Value.Span ?? schemaEntry?.Key.Span,
                    "Set schemaVersion: 2 " +
                    "(Zensavex writes it on the next edit)");
            }

            foreach (var node in _graph.Nodes)
            {
                if (node.Spec is not { } spec) continue;

                // A value the sender wrote never chooses what this runs in.

                foreach (var key in LiteralKeys)
                {
                    // Only keys this node type declares are checked; the same key on another type
                    // is left alone.
                    if (spec.FindField(key) == null) continue;

                    // Both braces are tested, so even half an expression counts as one and the
                    // sender's data never reaches these keys.
                    if (node.Mapping.Get(key) is YamlScalar scalar && !scalar.IsAbsent
                        && (scalar.Value.Contains("{{", StringComparison.Ordinal)
                            || scalar.Value.Contains("}}", StringComparison.Ordinal)))
                    {
                        Report(WorkflowDiagnosticSeverity.Error, "workflow.webhook-not-literal",
                            $"{Name(node)}'s {key} must be written out in a webhook workflow: no {{{{ … }}}}, "
                            + "so the sender's data never chooses it.",
                            node.Id, node.Path.Append(key), scalar.Span, "Replace the expression with the value itself");
                    }
                }

                // A read only agent has no sandbox in a webhook's run, so it may allow no shell.

                if (node.Type == WorkflowNodeType.Agent
                    && node.GetText("permissions")?.Trim() is not ("development" or "fullAccess")
                    && node.Get("tools") is YamlMapping tools
                    && tools.Get("allow") is YamlSequence rules)
                {
                    for (var i = 0; i < rules.Items.Length; i++)
                    {
                        if (rules.Items[i].Value is YamlScalar rule && !rule.IsAbsent && WorkflowFormat.IsShellRule(rule.Value))
                        {
                            Report(WorkflowDiagnosticSeverity.Error, "workflow.webhook-readonly-shell",
                                $"{Name(node)} is read only, which has no sandbox in a webhook's run: it may not allow {rule.Value.Trim()}.",
                                node.Id, node.Path.Append("tools").Append("allow").Append(i), rule.Span,
                                "Remove it, or make the agent development (its shell runs sandboxed, with no network)");
                        }
                    }
                }

                // A local element runs commands of this machine, which a webhook's sender may never start.

                if (node.Type == WorkflowNodeType.Action
                    && node.GetText("uses") is { } uses && uses.Trim().StartsWith("local.", StringComparison.OrdinalIgnoreCase))
                {
                    Report(WorkflowDiagnosticSeverity.Error, "workflow.webhook-local-action",
                        $"{Name(node)} runs a local element: a workflow a Zensavex server webhook starts may not run commands of your machine.",
                        node.Id, node.Path.Append("uses"), node.GetScalar("uses")?.Span,
                        "Use an app action, or move it to a workflow no webhook starts");
                }
            }
        }

        /// <summary>
        /// Where a reply's text may go: every destination's origin and path prefix must be allowed, and the default URL must fall under one
        /// of the destinations.
        /// </summary>
        private void Reply(WorkflowNode trigger)
        {
            // A reply that is not a mapping has nothing here to check.
            if (trigger.Get("reply") is not YamlMapping reply) return;
            var path = trigger.Path.Append("reply");

            if (reply.Get("destinations") is YamlSequence destinations)
            {
                for (var i = 0; i < destinations.Items.Length; i++)
                {
                    if (destinations.Items[i].Value is not YamlMapping destination) continue;
                    var where = path.Append("destinations").Append(i);

                    var origin = destination.Get("origin") as YamlScalar;

                    // An origin that is missing or written empty is passed as null, so the rules
                    // report it as missing rather than as a wrong value.
                    if (WorkflowReplyRules.OriginProblem(origin is { IsAbsent: false } ? origin.Value : null) is { } wrongOrigin)
                    {
                        Report(WorkflowDiagnosticSeverity.Error, "workflow.webhook-reply", wrongOrigin, trigger.Id,
                            where.Append("origin"), origin?.Span ?? destinations.Items[i].Value.Span,
                            "Reply › Destinations");
                    }

                    var prefix = destination.Get("pathPrefix") as YamlScalar;

                    if (WorkflowReplyRules.PathPrefixProblem(prefix is { IsAbsent: false } ? prefix.Value : null) is { } wrongPrefix)
                    {
                        Report(WorkflowDiagnosticSeverity.Error, "workflow.webhook-reply", wrongPrefix, trigger.Id,
                            where.Append("pathPrefix"), prefix?.Span ?? destinations.Items[i].Value.Span,
                            "Reply › Destinations");
                    }
                }
            }

            // The default is what remains when a sender names nothing, and it is held to the same destinations.

            if (reply.Get("defaultUrl") is YamlScalar defaultUrl && !defaultUrl.IsAbsent
                && WorkflowReplyRules.Match(WorkflowReplyRules.DestinationsOf(trigger), defaultUrl.Value, out var problem) == null)
            {
                Report(WorkflowDiagnosticSeverity.Error, "workflow.webhook-reply",
                    $"The default reply URL is not one Zensavex may send to. {problem}", trigger.Id, path.Append("defaultUrl"),
                    defaultUrl.Span, "Use an https URL under one of the reply destinations");
            }
        }

        /// <summary>A node nothing leads to never runs, and one that leads nowhere ends the flow early.</summary>
        private void Connectivity()
        {
            // Any transition counts, a back one or one to an unknown node included, so such a node
            // is still called connected.
            var hasIncoming = _graph.Edges.Select(e => e.To).ToHashSet(StringComparer.Ordinal);
            var hasOutgoing = _graph.Edges.Select(e => e.From).ToHashSet(StringComparer.Ordinal);

            foreach (var node in _graph.Nodes)
            {
                if (node.Spec is not { } spec) continue;

                if (!spec.StartsRun && !hasIncoming.Contains(node.Id))
                {
                    Report(WorkflowDiagnosticSeverity.Error, "workflow.no-incoming", $"{Name(node)} is not connected.",
                        node.Id, node.Path, node.KeySpan, "Connect an exit of another node to it");
                }

                // A flow with one node is not a workflow: there is nothing for that node to lead to.
                if (!spec.EndsRun && !hasOutgoing.Contains(node.Id) && _graph.Nodes.Length > 1)
                {
                    Report(WorkflowDiagnosticSeverity.Warning, "workflow.no-outgoing",
                        $"{Name(node)} has no outgoing transition.", node.Id, node.Path, node.KeySpan,
                        "Connect it to the next step, or end the flow with an End node");
                }
            }
        }

        /// <summary>Per node: what the spec requires is set, and what the node decides from is there to decide from.</summary>
        private void NodeRules(WorkflowNode node, WorkflowNodeTypeSpec spec)
        {
            Requirements(node, spec);

            if (WorkflowFormat.ScratchTargetProblem(node) is { } target)
            {
                Report(WorkflowDiagnosticSeverity.Error, "workflow.field-value", target, node.Id,
                    node.Path.Append("worktree"), node.Get("worktree")?.Span, "Session & target › Worktree");
            }

            CheckNodeReferences(spec.Fields.Concat(spec.PolicyFields), node.Mapping, node.Path, node.Id);

            ExclusiveKeys(node, spec);
            Branches(node, spec);

            var mode = spec.ModeOf(node.Mapping);

            // A node whose mode is not set has no routes to check yet.

            if (spec.ModeField is not null && mode is null) return;

            Routing(node, spec, mode);
            ContinueWithoutDefault(node, spec, mode);
        }

        private void Requirements(WorkflowNode node, WorkflowNodeTypeSpec spec)
        {
            foreach (var field in spec.Fields)
            {
                if (field.Requirement is not { } requirement) continue;

                // A scratch agent runs in no repository, so its missing one is no problem.

                if (requirement.Code == "workflow.agent-no-repository" && node.GetText("worktree") == "scratch") continue;

                var entry = node.Mapping.GetEntry(field.Key);

                // A missing key is reported on the node, an empty one on its key, so the editor
                // points at where to type.
                if (entry is null)
                {
                    Report(WorkflowDiagnosticSeverity.Error, requirement.Code, requirement.MessageFor(Name(node)), node.Id,
                        node.Path, node.KeySpan, requirement.Hint);
                }
                else if (entry.Value is YamlScalar scalar && string.IsNullOrWhiteSpace(scalar.Value))
                {
                    Report(WorkflowDiagnosticSeverity.Error, requirement.Code, requirement.MessageFor(Name(node)), node.Id,
                        node.Path.Append(field.Key), entry.Key.Span, requirement.Hint);
                }
            }
        }

        /// <summary>A node reference must name a node in this document, also inside records and lists of records.</summary>
        private void CheckNodeReferences(IEnumerable<WorkflowFieldSpec> fields, YamlMapping mapping, YamlPath path, string? nodeId)
        {
            foreach (var field in fields)
            {
                var entry = mapping.GetEntry(field.Key);
                if (entry is null) continue;
                var fieldPath = path.Append(field.Key);

                switch (entry.Value)
                {
                    case YamlScalar scalar when !scalar.IsAbsent && field.Kind == WorkflowFieldKind.NodeReference:
                        CheckNodeReference(scalar, fieldPath, nodeId);

                        break;
                    case YamlSequence sequence when field.Kind == WorkflowFieldKind.NodeReferenceList:
                        for (var i = 0; i < sequence.Items.Length; i++)
                        {
                            if (sequence.Items[i].Value is YamlScalar { IsAbsent: false } scalar) CheckNodeReference(scalar, fieldPath.Append(i), nodeId);
                        }

                        break;
                    // A record is checked with the same rules, its path extending the field's, so
                    // a reference in it is found at any depth.
                    case YamlMapping record when field is { Kind: WorkflowFieldKind.Record }
                        && field.Record is { } recordSpec:
                        CheckNodeReferences(recordSpec.AllFields, record, fieldPath, nodeId);

                        break;
                    // This catches every other sequence: a record list, or a field whose list form
                    // folds records in; a node reference list was taken above.
                    case YamlSequence list:
                        var listRecord = field.Kind == WorkflowFieldKind.RecordList ? field.Record : field.ListForm;

                        if (listRecord is not null)
                        {
                            for (var i = 0; i < list.Items.Length; i++)
                            {
                                if (list.Items[i].Value is YamlMapping item) CheckNodeReferences(listRecord.AllFields, item, fieldPath.Append(i), nodeId);
                            }
                        }

                        break;
                }
            }
        }

        private void CheckNodeReference(YamlScalar id, YamlPath path, string? nodeId)
        {
            if (!_nodes.ContainsKey(id.Value))
            {
                Report(WorkflowDiagnosticSeverity.Error, "workflow.unknown-node", NotANode(id.Value), nodeId, path, id.Span,
                    "Pick an existing node");
            }
        }

        /// <summary>Keys that exclude each other may not both be set.</summary>
        private void ExclusiveKeys(WorkflowNode node, WorkflowNodeTypeSpec spec)
        {
            foreach (var field in spec.Fields)
            {
                var entry = node.Mapping.GetEntry(field.Key);
                if (entry is null || IsUnset(entry.Value)) continue;

                // A key that a list of sources folds in cannot also stand beside that list: each source in the list has its own.

                if (field.ListForm is { } folded && entry.Value is YamlSequence)
                {
                    foreach (var companion in folded.Keys)
                    {
                        if (companion == field.Key) continue;

                        var rival = node.Mapping.GetEntry(companion);

                        if (rival is not null && !IsUnset(rival.Value))
                        {
                            Report(WorkflowDiagnosticSeverity.Error, "workflow.exclusive-keys",
                                $"'{companion}' cannot stand beside a list of '{field.Key}' sources: each source in the list has its own.",
                                node.Id, node.Path.Append(companion), rival.Key.Span, $"Move '{companion}' into each source of '{field.Key}'");
                        }
                    }
                }

                foreach (var other in field.ExclusiveWith)
                {
                    var rival = node.Mapping.GetEntry(other);
                    if (rival is null || IsUnset(rival.Value)) continue;

                    // The second of the two written is reported, so the problems list reads top to bottom against the document.
                    var second = node.Mapping.IndexOf(other) > node.Mapping.IndexOf(field.Key) ? rival : entry;
                    Report(WorkflowDiagnosticSeverity.Error, "workflow.exclusive-keys",
                        $"'{field.Key}' and '{other}' cannot both be set.", node.Id, node.Path.Append(second.Key.Value),
                        second.Key.Span, $"Keep either '{field.Key}' or '{other}'");
                }
            }
        }

        /// <summary>Two cases are not two branches if the same value takes them both, and an item naming no case is none at all.</summary>
        private void Branches(WorkflowNode node, WorkflowNodeTypeSpec spec)
        {
            foreach (var group in spec.Exits)
            {
                if (group.Discriminator is not { } discriminator) continue;
                if (node.Mapping.Get(group.Key) is not YamlSequence items) continue;

                var seen = new List<(string Value, WorkflowLiteralKind Kind)>();

                for (var i = 0; i < items.Items.Length; i++)
                {
                    if (items.Items[i].Value is not YamlMapping item) continue;

                    // Only a missing or absent value means no case; a mapping or list written
                    // under the key is skipped without a report.
                    if ((item.Get(discriminator.Key) as YamlScalar) is not { IsAbsent: false } scalar)
                    {
                        var notSet = item.Get(discriminator.Key);

                        if (notSet is null || (notSet is YamlScalar absent && absent.IsAbsent))
                        {
                            Report(WorkflowDiagnosticSeverity.Warning, "workflow.empty-case",
                                $"This item of {group.Key} has no {discriminator.Key}: it is never taken.", node.Id,
                                node.Path.Append(group.Key).Append(i), item.Span, $"Set the {discriminator.Key} that selects it");
                        }

                        continue;
                    }

                    // A case matches the value a literal resolves to, so one that resolves to a value already taken is a second branch
                    // that is never taken.

                    var kind = discriminator.Kind == WorkflowFieldKind.Literal ? WorkflowValueGrammar.ClassifyLiteral(scalar) : default;
                    var span = node.Path.Append(group.Key).Append(i).Append(discriminator.Key);

                    // An empty case is reported on its own rather than as a duplicate.

                    var unset = discriminator.Kind == WorkflowFieldKind.Literal && kind == WorkflowLiteralKind.String && scalar.Value.Length == 0;

                    // The first spelling stays in seen; a duplicate is not added, so each later
                    // copy is reported against the first.
                    if (!unset && seen.Any(s => SameCase(s.Value, s.Kind, scalar.Value, kind)))
                    {
                        Report(WorkflowDiagnosticSeverity.Error, "workflow.duplicate-branch",
                            $"{Name(node)} already has a branch for {Show(scalar.Value, kind)}: this one is never taken.", node.Id, span,
                            scalar.Span, $"Change or remove this {discriminator.Key}");
                    }
                    else
                    {
                        seen.Add((scalar.Value, kind));
                    }

                    if (unset)
                    {
                        Report(WorkflowDiagnosticSeverity.Warning, "workflow.empty-case",
                            "This case matches only an empty value.", node.Id, span, scalar.Span, $"Set the value it matches in {discriminator.Key}");
                    }
                }
            }
        }

        /// <summary>A selector chooses the options the node routes by; one that is missing or names no option, or a route that is not an option, is a route nothing takes.</summary>
        private void Routing(WorkflowNode node, WorkflowNodeTypeSpec spec, string? mode)
        {
            foreach (var group in spec.Exits)
            {
                if (group.Selector is not { } selector || group.SelectorOptions is not { } options) continue;
                if (!group.AppliesTo(mode)) continue;

                var exits = node.Mapping.GetEntry(group.Key);
                var taken = exits?.Value as YamlSequence;

                // A selector written as a mapping or list is not a route choice and is left alone.
                if (node.Mapping.Get(selector.Key) is YamlScalar or null)
                {
                    if (node.Mapping.Get(selector.Key) is not YamlScalar chosen || chosen.IsAbsent)
                    {
                        // Only an item written as a mapping is a route, so a list of bare scalars
                        // needs no selector.
                        if (taken != null && taken.Items.Any(i => i.Value is YamlMapping))
                        {
                            Report(WorkflowDiagnosticSeverity.Error, "workflow.route-by",
                                $"{Name(node)} has {group.Key} but no {selector.Key}: name the choice that picks the route.",
                                node.Id, node.Path.Append(group.Key), exits!.Key.Span, $"Set {selector.Key} to one of the {options}");
                        }

                        continue;
                    }

                    // The chosen name must be a key of the options table; a missing table says so
                    // instead of listing options.
                    if (node.Mapping.Get(options) is not YamlMapping table || table.GetEntry(chosen.Value) is not { } named)
                    {
                        var names = node.Mapping.Get(options) is YamlMapping all ? all.Entries.Select(e => e.Key.Value).ToList() : [];

                        Report(WorkflowDiagnosticSeverity.Error, "workflow.route-by",
                            names.Count == 0
                                ? $"'{chosen.Value}' names no choice: {Name(node)} has no {options}."
                                : $"'{chosen.Value}' is not one of the {options}: {string.Join(", ", names)}.",
                            node.Id, node.Path.Append(selector.Key), chosen.Span, $"Set {selector.Key} to one of the {options}");

                        continue;
                    }

                    if (named.Value is YamlSequence cases && taken != null && group.Discriminator is { } reads)
                    {
                        // Options are matched by exact spelling, with absent items dropped.
                        var available = cases.Items.Select(i => i.Value).OfType<YamlScalar>().Where(s => !s.IsAbsent).Select(s => s.Value).ToList();

                        for (var i = 0; i < taken.Items.Length; i++)
                        {
                            if (taken.Items[i].Value is YamlMapping item && item.Get(reads.Key) is YamlScalar key && !key.IsAbsent
                                && !available.Contains(key.Value, StringComparer.Ordinal))
                            {
                                Report(WorkflowDiagnosticSeverity.Warning, "workflow.route-by",
                                    $"'{key.Value}' is not an option of '{chosen.Value}' ({string.Join(", ", available)}): this route is never taken.",
                                    node.Id, node.Path.Append(group.Key).Append(i).Append(reads.Key), key.Span,
                                    $"Pick one of the options of {options} › {chosen.Value}");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Continuing on a node with no next exit needs a default that names where to go.</summary>
        private void ContinueWithoutDefault(WorkflowNode node, WorkflowNodeTypeSpec spec, string? mode)
        {
            // A node with a next exit for this mode continues there, so continue needs no default.
            if (spec.Exits.Any(e => e.Key == NextExit && e.AppliesTo(mode))) return;

            foreach (var field in spec.Fields)
            {
                if (field is not { Kind: WorkflowFieldKind.Record } || field.Record is not { } record) continue;
                if (record.Find(ThenKey) is null || record.Find(DefaultKey) is null) continue;
                if (node.Mapping.Get(field.Key) is not YamlMapping fields) continue;
                // Only the exact word continue counts; case and spaces make it another value.
                if (fields.Get(ThenKey) is not YamlScalar then || then.Value != ContinueWord) continue;
                if (fields.Get(DefaultKey) is null or YamlScalar { IsAbsent: true })
                {
                    Report(WorkflowDiagnosticSeverity.Error, "workflow.continue-without-default",
                        $"{Name(node)} has no {NextExit} to continue on{(mode is null ? "" : $" in {mode} mode")}: name the exit or option to take in {DefaultKey}.",
                        node.Id, node.Path.Append(field.Key).Append(ThenKey), then.Span,
                        $"{field.Key} › {DefaultKey}");

                    continue;
                }

                // A default that names no branch of this node would fail a run the moment it is taken; it is only checked when the node
                // has branches to name at all.

                if (fields.Get(DefaultKey) is not YamlScalar defaultKey || defaultKey.IsAbsent) continue;

                // Targets are null when a selector's choice cannot be read, and empty when the
                // node has no branches; both skip the check.
                if (ContinueTargets(node, spec, mode) is { Count: > 0 } targets && !targets.Contains(defaultKey.Value, StringComparer.Ordinal))
                {
                    Report(WorkflowDiagnosticSeverity.Error, "workflow.continue-without-default",
                        $"'{defaultKey.Value}' is neither an exit nor an option of {Name(node)}: "
                        + $"name one of {string.Join(", ", targets)} in {DefaultKey}.",
                        node.Id, node.Path.Append(field.Key).Append(DefaultKey), defaultKey.Span,
                        $"{field.Key} › {DefaultKey}");
                }
            }
        }

        /// <summary>
        /// Every branch <c>continue</c> may name: exit keys, then the options of every selector whose group applies in <paramref name="mode" />.
        /// </summary>
        /// <remarks>
        /// Null when a selector's chosen options cannot be read from the node: those options cannot be named, so nothing is checked.
        /// </remarks>
        private static List<string>? ContinueTargets(WorkflowNode node, WorkflowNodeTypeSpec spec, string? mode)
        {
            var targets = new List<string>();

            foreach (var group in spec.Exits.Where(e => e.AppliesTo(mode)))
            {
                // A key-shaped exit is named by its key; other shapes name the options their
                // selector picks.
                if (group.Shape == WorkflowExitShape.Key)
                {
                    targets.Add(group.Key);
                    continue;
                }

                if (group.Selector is not { } selector || group.SelectorOptions is not { } optionsKey) continue;
                // One unreadable selector makes the whole list unknown, so no default is called
                // wrong on partial options.
                if (node.Mapping.Get(selector.Key) is not YamlScalar { IsAbsent: false } chosen) return null;
                if (node.Mapping.Get(optionsKey) is not YamlMapping options || options.Get(chosen.Value) is not YamlSequence exits) return null;

                targets.AddRange(exits.Items.Select(i => i.Value).OfType<YamlScalar>().Where(s => !s.IsAbsent).Select(s => s.Value));
            }

            return targets;
        }

        private void Targets()
        {
            foreach (var edge in _graph.Edges)
            {
                if (!_nodes.ContainsKey(edge.To))
                {
                    Report(WorkflowDiagnosticSeverity.Error, "workflow.unknown-target", NotANode(edge.To), edge.From,
                        edge.ToPath, edge.ToSpan, "Pick an existing node as the target");
                }
            }
        }

        private void Layout()
        {
            if (_root.Get("layout") is not YamlMapping layout || layout.Get("nodes") is not YamlMapping nodes) return;

            foreach (var entry in nodes.Entries)
            {
                if (!_nodes.ContainsKey(entry.Key.Value))
                {
                    Report(WorkflowDiagnosticSeverity.Warning, "workflow.layout-unknown-node",
                        $"The layout places '{entry.Key.Value}', which is not a node.", null,
                        YamlPath.Of("layout", "nodes", entry.Key.Value), entry.Key.Span,
                        "Remove the entry, or rename it to the node it was for");
                }
            }
        }

        /// <summary>Back transitions are left out of the forward flow, so a cycle that remains in it has no transition marked as a loop back.</summary>
        private void Cycles()
        {
            // A node missing from the map is white; 1 means it is on the current path, 2 that all
            // its edges are done.
            var state = new Dictionary<string, int>(StringComparer.Ordinal); // 0 white, 1 grey, 2 black

            // Start nodes come first, in ordinal order, so a cycle is reported on the transition
            // that closes it as the run reaches it; every node follows so cycles no start reaches
            // are found too, and the visited check skips the repeats.
            foreach (var root in _graph.Nodes.Where(n => n.Spec is { StartsRun: true }).Select(n => n.Id)
                         .Order(StringComparer.Ordinal).Concat(_graph.Nodes.Select(n => n.Id).Order(StringComparer.Ordinal)))
            {
                if (state.ContainsKey(root)) continue;

                state[root] = 1;
                // An explicit stack with the next edge index per node, so a long chain of nodes
                // cannot overflow the call stack.
                var stack = new Stack<(string Id, int Next)>();
                stack.Push((root, 0));

                while (stack.Count > 0)
                {
                    var (id, index) = stack.Pop();
                    var edges = _forward[id];

                    if (index == edges.Count)
                    {
                        state[id] = 2;
                        continue;
                    }

                    // The node is pushed again before its child so it resumes at the next edge
                    // once the child is done; at index == Count it turns black.
                    stack.Push((id, index + 1));
                    var edge = edges[index];

                    // The constructor keeps only edges whose target is a node, so every edge.To
                    // here has a list in _forward.
                    if (!state.TryGetValue(edge.To, out var seen))
                    {
                        state[edge.To] = 1;
                        stack.Push((edge.To, 0));
                    }
                    else if (seen == 1)
                    {
                        // The back edge of the cycle, reported on the transition that closes it.
                        Report(WorkflowDiagnosticSeverity.Error, "workflow.cycle-without-back",
                            $"{edge.From} → {edge.To} closes a cycle in which no transition is a loop back.",
                            edge.From, edge.Path, edge.ToSpan, "mark this transition as Loop back (back: true)");
                    }
                }
            }
        }

        private void BackTransitions()
        {
            foreach (var edge in _graph.Edges)
            {
                if (!edge.IsBack || !_nodes.ContainsKey(edge.To)) continue;

                // The diagnostic points at the back key when it is written, and at the
                // transition's target otherwise.
                var ack = At(edge.Path.Append(BackKey));
                var ackPath = ack is null ? edge.Path : edge.Path.Append(BackKey);
                var span = ack?.Span ?? edge.ToSpan;

                // A back transition whose target cannot lead forward to its source does not close
                // a loop.
                if (!Reaches(edge.To, edge.From))
                {
                    Report(WorkflowDiagnosticSeverity.Error, "workflow.back-without-cycle",
                        $"{edge.From} → {edge.To} is marked as a loop back, but {edge.To} does not lead back to {edge.From}.",
                        edge.From, ackPath, span, "Remove back: true, or connect the loop");

                    continue;
                }

                // The limit comes from a loop that holds both ends; without one the back
                // transition may repeat without end.
                if (!_graph.Loops.Any(l => l.Members.Contains(edge.From, StringComparer.Ordinal)
                                          && l.Members.Contains(edge.To, StringComparer.Ordinal)))
                {
                    Report(WorkflowDiagnosticSeverity.Warning, "workflow.unbounded-back",
                        $"{edge.From} → {edge.To} loops back with no limit: no loop holds both {edge.To} and {edge.From}.",
                        edge.From, ackPath, span, "Group the nodes it returns over into a loop with maxIterations");
                }
            }
        }

        /// <summary>
        /// Each loop is an element of the workflow in its own right, so it is validated the way a node is: its references name nodes, a node
        /// belongs to at most one loop, it has a loop back, its members are the nodes on its paths back, and it has a limit.
        /// </summary>
        private void Loops()
        {
            var membership = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var loop in _graph.Loops)
            {
                // A loop written with no value counts as an empty mapping, so its missing members
                // and limit are still reported; any other shape is skipped.
                var where = At(loop.Path) switch
                {
                    YamlMapping m => m,
                    YamlScalar { IsAbsent: true } => YamlMapping.Empty,
                    _ => null
                };
                if (where is null) continue;

                var label = string.IsNullOrEmpty(loop.Name) ? loop.Id : loop.Name;
                CheckNodeReferences(WorkflowNodeCatalog.Loop.AllFields, where, loop.Path, null);

                if (where.Get("members") is YamlSequence members)
                {
                    for (var i = 0; i < members.Items.Length; i++)
                    {
                        if (members.Items[i].Value is not YamlScalar { IsAbsent: false } scalar || !_nodes.ContainsKey(scalar.Value)) continue;

                        // TryAdd fails on a repeat; a node named twice in the same loop is no
                        // error, only a second loop is.
                        if (!membership.TryAdd(scalar.Value, loop.Id) && membership[scalar.Value] != loop.Id)
                        {
                            Report(WorkflowDiagnosticSeverity.Error, "workflow.node-in-two-loops",
                                $"{scalar.Value} is in two loops, {membership[scalar.Value]} and {loop.Id}: a node belongs to at most one loop.",
                                scalar.Value, loop.Path.Append("members").Append(i), scalar.Span, "Remove it from one of the loops");
                        }
                    }
                }

                // Members that name no node are dropped, so they neither count as passes nor show
                // as outside; the reference check above reports them.
                var members2 = loop.Members.Where(_nodes.ContainsKey).ToHashSet(StringComparer.Ordinal);
                // A loop's back transitions are those with both ends among its members; one whose
                // ends are in no loop is reported by BackTransitions as unbounded.
                var passes = _graph.Edges.Where(e => e.IsBack && members2.Contains(e.From) && members2.Contains(e.To)).ToList();

                if (passes.Count == 0)
                {
                    // A members entry that is a mapping or a written scalar is shaped wrong, so no
                    // missing loop back is reported on top of that.
                    if (where.Get("members") is null or YamlScalar { IsAbsent: true } or YamlSequence)
                    {
                        Report(WorkflowDiagnosticSeverity.Error, "workflow.loop-no-back", $"{label} has no loop back between two of its members.",
                            null, loop.Path, loop.KeySpan, "Mark the transition that returns to its first node as Loop back (back: true)");
                    }
                }

                // The passes are what bound the loop, so what they reach is what the loop is.

                var reachable = passes.Where(e => Reaches(e.To, e.From)).ToList();

                if (reachable.Count > 0)
                {
                    // For back edge From → To the loop is every node reachable from To that also
                    // reaches From; for A → B → C with C → A back, that is {A, B, C}.
                    var expected = reachable.SelectMany(e => Between(e.To, e.From)).ToHashSet(StringComparer.Ordinal);
                    var outside = loop.Members.Where(m => members2.Contains(m) && !expected.Contains(m)).Distinct(StringComparer.Ordinal).ToList();
                    // Listed in node order, so the message and the suggested members read in the
                    // order the document declares the nodes.
                    var missing = _graph.Nodes.Select(n => n.Id).Where(id => expected.Contains(id) && !members2.Contains(id)).ToList();

                    if (outside.Count > 0 || missing.Count > 0)
                    {
                        var problems = new List<string>();
                        if (outside.Count > 0) problems.Add($"{string.Join(", ", outside)} {(outside.Count == 1 ? "is" : "are")} not on them");
                        if (missing.Count > 0) problems.Add($"{string.Join(", ", missing)} {(missing.Count == 1 ? "is" : "are")} missing");

                        Report(WorkflowDiagnosticSeverity.Error, "workflow.loop-members",
                            $"The members of {label} are not the nodes on its paths back: {string.Join("; ", problems)}.", null,
                            loop.Path.Append("members"), where.Get("members")?.Span ?? loop.KeySpan,
                            $"members: [{string.Join(", ", _graph.Nodes.Select(x => x.Id).Where(expected.Contains))}]");
                    }
                }

                if (where.Get("maxIterations") is null or YamlScalar { IsAbsent: true })
                {
                    Report(WorkflowDiagnosticSeverity.Error, "workflow.loop-no-limit", $"{label} has no maxIterations.",
                        null, loop.Path, loop.KeySpan, "Set maxIterations, the most times the loop may run");
                }
            }
        }

        /// <summary>Each text is parsed in the grammar its consumer reads it in. A dynamic scalar is reported under its own diagnostic code.</summary>
        private void Texts()
        {
            foreach (var field in _graph.TextFields)
            {
                foreach (var error in WorkflowExpressions.Parse(field.Kind, field.Value).Errors)
                {
                    var whole = error.Kind == WorkflowExpressionErrorKind.DynamicScalar;

                    var hint = whole
                        ? "Write a plain value, or a single {{ … }}"
                        : field.Kind == WorkflowTextKind.Template
                            ? """A literal {{ is written {{ "{{" }}; text in an expression is quoted"""
                            : "Text in an expression is quoted: \"approved\"";

                    Report(WorkflowDiagnosticSeverity.Error, whole ? "workflow.dynamic-scalar" : "workflow.expression-syntax",
                        InValue(error.Message, error.Span), field.NodeId, field.Path, InSource(field, error.Span), hint);
                }
            }

            // Every reference must name a real node.
            foreach (var reference in _graph.DataReferences)
            {
                if (!_nodes.ContainsKey(reference.NodeId))
                {
                    // A reference that differs only in case also names the node meant.
                    var other = _idsIgnoringCase.GetValueOrDefault(reference.NodeId);

                    Report(WorkflowDiagnosticSeverity.Error, "workflow.unknown-reference",
                        InValue(other == null ? $"'{reference.Text}' names no node." : $"'{reference.Text}' names no node: ids are case-sensitive, and the node is '{other}'.", reference.Reference.Span),
                        reference.ConsumerId, reference.FieldPath, InSource(reference.Field, reference.Reference.Span),
                        "Pick an existing node, or remove the reference");
                }
            }
        }

        /// <summary>A value span counts characters of a scalar's value, which in the source may be written escaped; the span is mapped back to the source where it can be, and is the whole field where it cannot.</summary>
        private YamlSpan? InSource(WorkflowTextField field, WorkflowValueSpan span)
        {
            // With no source text or no mapping for the offset the whole field is the span.
            if (At(field.Path) is not YamlScalar scalar
                || YamlScalarSource.OffsetOf(scalar, span.Offset, _text) is not { } start)
            {
                return field.Span;
            }

            var end = YamlScalarSource.OffsetOf(scalar, span.Offset + span.Length, _text);

            // An end that cannot be mapped, or lands before the start, gives a zero-length span at
            // the start.
            return new YamlSpan(start, end is { } e && e >= start ? e - start : 0);
        }

        /// <summary>
        /// Forward flow only: back transitions never count as a way back.
        /// </summary>
        private bool Reaches(string from, string to) => Reach(from, e => e.To, _forward).Contains(to);

        /// <summary>The members a back edge's loop can be: reachable from its target, and leading back to where it is written.</summary>
        private HashSet<string> Between(string from, string to)
        {
            // Intersects what the target reaches forward with what reaches the source backward,
            // both of which include their own start.
            var forward = Reach(from, e => e.To, _forward);
            forward.IntersectWith(Reach(to, id => id, _backward));
            return forward;
        }

        private static HashSet<string> Reach<T>(string start, Func<T, string> next, Dictionary<string, List<T>> adjacency)
        {
            // The start is seen from the outset, so it is in the result even with no edges, and
            // Reaches(a, a) is always true.
            var seen = new HashSet<string>(StringComparer.Ordinal) { start };
            var queue = new Queue<string>([start]);

            while (queue.TryDequeue(out var id))
            {
                foreach (var edge in adjacency[id])
                {
                    var reached = next(edge);
                    if (seen.Add(reached)) queue.Enqueue(reached);
                }
            }

            return seen;
        }

        /// <summary>The node at a path, following keys and sequence indexes the way the document is written.</summary>
        private YamlNode? At(YamlPath path)
        {
            YamlNode? at = _root;

            foreach (var segment in path.Segments)
            {
                // A key on a non-mapping, or an index past the end, yields null, and null stays
                // null for every later segment.
                at = segment.IsKey ? (at as YamlMapping)?.Get(segment.Key) : at is YamlSequence s && segment.Index < s.Items.Length ? s.Items[segment.Index].Value : null;
            }

            return at;
        }

        /// <summary>"not a node" is right for a name nowhere near a real one; a name that differs from a real node only in case also says which.</summary>
        private string NotANode(string id)
        {
            return _idsIgnoringCase.GetValueOrDefault(id) is { } other
                ? $"'{id}' is not a node: ids are case-sensitive, and the node is '{other}'."
                : $"'{id}' is not a node.";
        }

        private static bool IsUnset(YamlNode value) => value is YamlScalar { IsAbsent: true };

        /// <summary>Two branches are one when the same value takes both: numbers compare by value, everything else by its spelling.</summary>
        private static bool SameCase(string a, WorkflowLiteralKind aKind, string b, WorkflowLiteralKind bKind)
        {
            // Numbers compare as doubles, so 1, 1.0 and 1e0 are one branch; "1" as text stays
            // apart by kind.
            return aKind == bKind
                && (aKind == WorkflowLiteralKind.Number
                    ? double.Parse(a, NumberStyles.Float, CultureInfo.InvariantCulture) == double.Parse(b, NumberStyles.Float, CultureInfo.InvariantCulture)
                    : string.Equals(a, b, StringComparison.Ordinal));
        }

        private static string Show(string value, WorkflowLiteralKind kind)
        {
            return kind == WorkflowLiteralKind.String ? $"\"{value}\"" : value;
        }

        /// <summary>
        /// A node with a blank name is shown by its id.
        /// </summary>
        private static string Name(WorkflowNode node) => string.IsNullOrWhiteSpace(node.Name) ? node.Id : node.Name;

        /// <summary>A message about a text says where in that text the problem is.</summary>
        private static string InValue(string message, WorkflowValueSpan span)
            => string.Create(CultureInfo.InvariantCulture, $"{message.TrimEnd('.')} (character {span.Offset + 1} of the value).");

        private void Report(WorkflowDiagnosticSeverity severity, string code, string message, string? nodeId, YamlPath path, YamlSpan? span, string? hint)
        {
            _diagnostics.Add(new WorkflowDiagnostic(severity, code, message, nodeId, path, span, hint));
        }
    }
}
