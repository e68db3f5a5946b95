using System.Collections.Immutable;
using System.Globalization;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// The forms the editor renders in its inspector, derived from a lossless tree.
/// <see cref="WorkflowFormCatalog"/> says what the type may carry,
/// <see cref="WorkflowTree"/> says what is actually written, and this combines them with
/// the document's diagnostics.
/// </summary>
public static class WorkflowForms
{
    /// <summary>
    /// Keys written into the YAML; comparisons against them are ordinal and case-sensitive.
    /// </summary>
    private const string HarnessKey = "harness";

    private const string ToKey = "to";

    private const string LabelKey = "label";

    private const string BackKey = "back";

    private const string NameKey = "name";

    private const string OptionKey = "option";

    private const string MaxIterationsKey = "maxIterations";

    private const string OnLimitKey = "onLimit";

    /// <summary>
    /// Goes between a node's id and name in labels.
    /// </summary>
    private const string Separator = " · ";

    /// <summary>
    /// Everything the inspector shows for the selected node, or the form that fixes its
    /// header and problems on its own when the node has no type at all (an action, an agent
    /// whose <c>harness</c> names nothing, …).
    /// </summary>
    public static WorkflowNodeForm? ForNode(WorkflowDocument document, string nodeId)
    {
        // A missing node is answered with null, but a null argument is a caller error and throws.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(nodeId);

        var node = document.Graph.FindNode(nodeId);

        if (node is null)
        {
            return null;
        }

        // Matched ordinally, so ids that differ only by case never share diagnostics.
        var diagnostics = document.Diagnostics.Where(d => string.Equals(d.NodeId, nodeId, StringComparison.Ordinal)).ToImmutableArray();

        // Node-level problems (a workflow with no name, a branches matrix) are not owned by
        // any one field; they sit above the pages so they are never missed.
        var problems = Problems(diagnostics);

        // A node whose type is unknown has no spec, and so no catalog to build tabs from.
        var spec = node.Spec;

        if (spec is null)
        {
            // Nothing known about the type, so there is no catalog to build from. What was
            // written is still listed as data keys.
            return new WorkflowNodeForm(
                node.Id,
                node.TypeName ?? "No type",
                node.TypeName,
                node.Name,
                false,
                null,
                ImmutableArray<WorkflowFormPage>.Empty,
                problems,
                node.Mapping.Entries.Select(e => e.Key.Value).ToArray().AsImmutableArray());
        }

        // The diagnostics are filtered once and then shared by every tab and field.
        var context = new NodeContext(document, node, spec, diagnostics);

        // harness is only ever a string and the validator treats it as one, so no Value:
        // a non-string harness is a validation error to fix in YAML, not something to edit.
        var harness = spec.FindField(HarnessKey) is null ? null : node.GetText(HarnessKey);

        // A key is data-looking when the catalog does not classify it for this type.
        var dataKeys = node.Mapping.Entries.Select(e => e.Key.Value).Where(key => WorkflowNodeCatalog.Classify(spec, key).Role == WorkflowNodeKeyRole.Unknown).ToImmutableArray();

        // The tabs are always in this order: settings, data, retry.
        return new WorkflowNodeForm(node.Id, spec.Label, node.TypeName, node.Name, true, harness, [context.Settings(), context.Data(), context.Policy()], problems, dataKeys);
    }

    /// <summary>
    /// The persisted <c>loop</c> record of one loop, as a form: a trimmed,
    /// standalone view of the YAML. <c>null</c> when <paramref name="loopId"/> names no
    /// loop the document has.
    /// </summary>
    /// <remarks>
    /// Known fields only — the record is machine-owned (<see cref="LoopWriter"/>) and its
    /// schema is closed, so there is no free-form residue to show; a planted unknown key
    /// still reaches the validator and its unknown-key fix-it, and the YAML tab stays
    /// there regardless.
    /// </remarks>
    public static WorkflowLoopForm? ForLoop(WorkflowDocument document, string loopId)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(loopId);

        var loop = document.Graph.FindLoop(loopId);

        if (loop is null)
        {
            return null;
        }

        // Anything other than a mapping at the loop's path reads as no record, and every field
        // comes out null.
        var record = WorkflowTree.Get(document.Tree.Root, loop.Path) as YamlMapping;

        // A key that is missing, absent or not a scalar counts as not written.
        string? Field(string key) => record?.Get(key) is YamlScalar scalar && !scalar.IsAbsent ? scalar.Value : null;

        var onLimit = Field(OnLimitKey);

        var failures = WorkflowFormCatalog.FailureWords;

        // A written onLimit word outside the known list is added as an option showing itself, so
        // the picker can still display it.
        if (onLimit is not null && failures.All(o => o.Value != onLimit))
        {
            failures = failures.Add(new WorkflowFormOption(onLimit, onLimit, false));
        }

        return new WorkflowLoopForm(
            loop.Id,
            Field(NameKey),
            Field(MaxIterationsKey),
            onLimit,
            failures,
            loop.Members.Select(id => NodeRef(document.Graph, id)).ToArray().AsImmutableArray(),
            Problems(document.Diagnostics.Where(d => StartsWith(d.Path, loop.Path))));
    }

    /// <summary>
    /// The document-level form: the workflow's own name and description, and the problems
    /// that belong to the workflow as a whole. Node-scoped diagnostics are left out — they
    /// sit on their own nodes' forms.
    /// </summary>
    public static WorkflowDocumentForm ForWorkflow(WorkflowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var graph = document.Graph;

        // The ambient facts of a copied template: a caption, not a field to edit. A
        // workflow without an origin template says nothing here.
        string? origin = null;

        var stamp = graph.Origin;

        // Version and source are each left out when blank. Example: template "Triage", version
        // "2", no source gives "Your own copy of Triage 2.".
        if (stamp?.Template is { } template)
        {
            origin = "Your own copy of " + template +
                (string.IsNullOrWhiteSpace(stamp.Version) ? "" : " " + stamp.Version) +
                (string.IsNullOrWhiteSpace(stamp.Source) ? "" : " from " + stamp.Source) + ".";
        }

        return new WorkflowDocumentForm(
            graph.Name,
            graph.Description,
            origin,
            graph.Nodes.Length,
            graph.Edges.Length,
            graph.Loops.Length,
            Problems(document.Diagnostics.Where(d => d.NodeId is null)));
    }

    /// <summary>
    /// The form of a multi-selection: the selected nodes, and whether
    /// they may be grouped into a loop. Null when the selection is empty or names a node
    /// the graph does not have.
    /// </summary>
    public static WorkflowNodesForm? ForNodes(WorkflowDocument document, ImmutableArray<string> nodeIds)
    {
        ArgumentNullException.ThrowIfNull(document);

        // A default array counts as empty. Ordinal de-duplication means a node selected twice is
        // counted once.
        var ids = (nodeIds.IsDefault ? ImmutableArray<string>.Empty : nodeIds).Distinct(StringComparer.Ordinal).ToImmutableArray();

        // A null id or one not in the graph rejects the whole selection rather than part of it.
        if (ids.IsEmpty || ids.Any(id => id is null || document.Graph.FindNode(id) is null))
        {
            return null;
        }

        // CreateLoop on a scratch copy: the one set-level question the group's toolbar
        // asks — whether a loop may contain exactly these — answered by the same edit
        // that would answer it at apply time, so the button and the eventual refusal
        // never disagree.
        var probe = WorkflowEdits.CreateLoop(document, ids);

        return new WorkflowNodesForm(
            ids,
            ids.Select(id => NodeRef(document.Graph, id)).ToArray().AsImmutableArray(),
            !probe.IsRefused,
            probe.Refusal);
    }

    /// <summary>
    /// One transition, rebuilt from its written condition by rule rather than generically:
    /// every route choice is a picker over the actual option
    /// collection at that path, plain comparison sides are typed text with their type
    /// named. Null when the reference no longer names an edge of the current graph.
    /// </summary>
    public static WorkflowTransitionForm? ForTransition(WorkflowDocument document, WorkflowEdgeRef edge)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(edge);

        var graph = document.Graph;

        // A reference that no longer resolves gives null, so an inspector left open on a deleted
        // edge closes instead of failing.
        var resolved = WorkflowIntents.Resolve(graph, edge);

        if (resolved is null)
        {
            return null;
        }

        var from = graph.FindNode(resolved.From);

        var to = graph.FindNode(resolved.To);

        // The source node's own spec is preferred. If the source is gone or untyped, any catalog
        // exit with that key is used.
        var exit = from?.Spec?.FindExit(resolved.ExitKey) ?? WorkflowNodeCatalog.FindAnyExit(resolved.ExitKey);

        // The document root, for resolving each condition field against the current
        // document, so the tab shows what is actually written rather than a blank form.
        var root = document.Tree.Root;

        var conditions = ImmutableArray.CreateBuilder<WorkflowFormField>();

        // Only case-shaped exits with an item record have condition fields; every other transition
        // gets an empty list.
        if (exit is { Shape: WorkflowExitShape.Cases } && exit.Item is { } item)
        {
            // The target, label and back keys describe the edge rather than its condition, so they
            // get no field here.
            foreach (var field in item.Fields.Where(f => f.Key is not (ToKey or LabelKey or BackKey)))
            {
                var value = Value(WorkflowTree.Get(root, resolved.Path.Append(field.Key)));

                // The source node's own option collection, for a case's option choice: the
                // options offered are the producer's vocabulary, not every word there is.
                var options = field.Key == OptionKey && from is not null ? RouteOptions(from, exit) : ImmutableArray<WorkflowFormOption>.Empty;

                string? text = null;

                // A written route the producer's own option collection no longer offers
                // is shown as itself, still savable, so the value is never invented.
                switch (value)
                {
                    case WorkflowFieldValue.Text stale:
                    {
                        text = stale.Value;

                        // An empty option list is left empty, so the control stays a text box
                        // instead of becoming a one-item picker.
                        if (options.Length > 0 && options.All(o => o.Value != text))
                        {
                            options = options.Add(new WorkflowFormOption(text, text, false));
                        }

                        break;
                    }
                }

                var (label, control, placeholder) = field.Key switch
                {
                    "equals" => ("Equals", WorkflowFormControl.Text, (string?)"e.g. approved"),
                    "key" => ("Route", WorkflowFormControl.Text, (string?)"e.g. question"),
                    "description" => ("Description", WorkflowFormControl.Multiline, (string?)"When the router takes this route"),
                    OptionKey => ("Option", options.IsEmpty ? WorkflowFormControl.Text : WorkflowFormControl.Select, (string?)"One of the choice's options"),
                    _ => (field.Key, WorkflowFormControl.Text, (string?)null),
                };

                var type = field.Key == "equals" ? "true, false, null and numbers are compared as such; anything else as text." : null;

                conditions.Add(new WorkflowFormField(
                    field.Key,
                    WorkflowFieldStep.Path(field.Key),
                    label,
                    control,
                    WorkflowFormWrite.Transition,
                    value,
                    field.Default,
                    options,
                    null,
                    null,
                    placeholder,
                    type,
                    false,
                    Problems(document.Diagnostics.Where(d => StartsWith(d.Path, resolved.Path.Append(field.Key)))),
                    [],
                    []));
            }
        }

        // Failure is checked first: a transition that is both failure and back is shown as
        // failure.
        var kind = resolved.IsFailure ? WorkflowTransitionKind.FailurePath : resolved.IsBack ? WorkflowTransitionKind.LoopBack : WorkflowTransitionKind.Flow;

        return new WorkflowTransitionForm(
            edge,
            resolved.ExitKey,
            resolved.From,
            from is null ? resolved.From : NameOf(from),
            resolved.To,
            to is null ? resolved.To : NameOf(to),
            kind,
            !resolved.IsFailure,
            resolved.Label,
            conditions.ToImmutable(),
            Problems(document.Diagnostics.Where(d => StartsWith(d.Path, resolved.Path))));
    }

    /// <summary>
    /// Caption form of a node: the id alone when the name is blank, else id, separator and name,
    /// e.g. "review · Check draft".
    /// </summary>
    private static string LabelOf(WorkflowNode node) =>
        string.IsNullOrWhiteSpace(node.Name) ? node.Id : node.Id + Separator + node.Name;

    /// <summary>
    /// The name when it has one, else the id; used where the id is already shown next to it.
    /// </summary>
    private static string NameOf(WorkflowNode node) =>
        string.IsNullOrWhiteSpace(node.Name) ? node.Id : node.Name;

    private static WorkflowFormNodeRef NodeRef(WorkflowGraph graph, string id)
    {
        var node = graph.FindNode(id);

        // An id the graph no longer has still yields a reference whose label is the id itself, so
        // a stale member is listed rather than dropped.
        return node is null ? new WorkflowFormNodeRef(id, null, id) : new WorkflowFormNodeRef(id, node.Name, LabelOf(node));
    }

    private static WorkflowFormOption NodeOption(WorkflowNode node) =>
        new(node.Id, LabelOf(node), true);

    /// <summary>
    /// Order is kept as given, so problems appear in the order the document reported them.
    /// </summary>
    private static ImmutableArray<WorkflowFormProblem> Problems(IEnumerable<WorkflowDiagnostic> diagnostics) =>
        diagnostics.Select(d => new WorkflowFormProblem(d.IsError, d.Code, d.Message, d.Hint)).ToArray().AsImmutableArray();

    private static bool StartsWith(YamlPath? path, YamlPath prefix)
    {
        // A diagnostic without a path never belongs to a subtree, and a shorter path cannot lie
        // under a longer prefix.
        if (path is null || path.Depth < prefix.Depth)
        {
            return false;
        }

        // Segment by segment, so a key "a" never matches a key "ab"; an empty prefix matches every
        // path that is not null.
        for (var i = 0; i < prefix.Depth; i++)
        {
            if (!path[i].Equals(prefix[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The written value in its own shape, so the one serializer is the only way it ever
    /// becomes YAML again. Null is the value that is not written at all.
    /// </summary>
    private static WorkflowFieldValue? Value(YamlNode? node) => node switch
    {
        null or YamlScalar { IsAbsent: true } => null,
        YamlScalar scalar => new WorkflowFieldValue.Text(scalar.Value),
        YamlSequence sequence => new WorkflowFieldValue.List(sequence.Items.Select(i => Value(i.Value) ?? new WorkflowFieldValue.Text("")).ToArray().AsImmutableArray()),
        YamlMapping mapping => new WorkflowFieldValue.Map(mapping.Entries.Select(e => new WorkflowFieldEntry(e.Key.Value, Value(e.Value) ?? new WorkflowFieldValue.Text(""))).ToArray().AsImmutableArray()),
        _ => null,
    };

    /// <summary>
    /// What a cell shows for any value: the value itself for a scalar, a comma-joined list
    /// for a sequence, braces for a mapping — never an empty box for something is written
    /// there.
    /// </summary>
    private static string Summary(YamlNode? node) => node switch
    {
        YamlScalar scalar => scalar.Value,
        YamlSequence sequence => "[" + string.Join(", ", sequence.Items.Select(i => Summary(i.Value))) + "]",
        YamlMapping mapping => "{" + string.Join(", ", mapping.Entries.Select(e => e.Key.Value + ": " + Summary(e.Value))) + "}",
        _ => "",
    };

    /// <summary>
    /// Keys and indices keep their own kind, so an index step is never written back as a string
    /// key.
    /// </summary>
    private static ImmutableArray<WorkflowFieldStep> Steps(YamlPath path) =>
        path.Segments.Select(s => s.IsKey ? WorkflowFieldStep.Of(s.Key) : WorkflowFieldStep.At(s.Index)).ToArray().AsImmutableArray();

    /// <summary>
    /// <paramref name="head"/> followed by <paramref name="tail"/>: the single place a
    /// relative path (inside a node, a loop record, a transition's condition) is spelled
    /// against the document it lives in.
    /// </summary>
    private static YamlPath Concat(YamlPath head, YamlPath tail)
    {
        // The result starts at head; an empty tail returns head unchanged.
        var result = head;

        foreach (var segment in tail.Segments)
        {
            result = segment.IsKey ? result.Append(segment.Key) : result.Append(segment.Index);
        }

        return result;
    }

    /// <summary>
    /// The choosable options of the node's selector, read from the node's own option
    /// collection (<see cref="WorkflowExitSpec.SelectorOptions"/>). Empty when the selector
    /// or the collection is not settled, which falls back to a text box.
    /// </summary>
    private static ImmutableArray<WorkflowFormOption> RouteOptions(WorkflowNode node, WorkflowExitSpec exit)
    {
        // Each link must be settled: the selector key, the path to the option collection, the
        // selected name as text, a mapping at that path and a sequence under the name. Any gap
        // returns no options, which makes the caller show a text box.
        if (exit.Selector is not { } selector || exit.SelectorOptions is not { } path || node.GetText(selector.Key) is not { } name || node.Get(path) is not YamlMapping options || options.Get(name) is not YamlSequence children)
        {
            return [];
        }

        // Only present scalars become options; nested or absent items are skipped rather than
        // shown as blanks.
        return children.Items.Select(i => i.Value).OfType<YamlScalar>().Where(s => !s.IsAbsent).Select(s => new WorkflowFormOption(s.Value, s.Value, false)).ToArray().AsImmutableArray();
    }

    /// <summary>
    /// The catalog field at a node-relative path: key steps descend into records. Null
    /// for where the structure is not known — a choice's own keys, a branch's conditions —
    /// and indistinguishable from "catalog absent", which is exactly how the cases are
    /// used: as nothing to validate against.
    /// </summary>
    private static WorkflowFieldSpec? CatalogField(WorkflowNodeTypeSpec spec, YamlPath path)
    {
        // The first step has to be a key to name a node field; the root or a leading index has no
        // catalog field.
        if (path.IsRoot || !path[0].IsKey)
        {
            return null;
        }

        // From the second step on, only key steps descend into a record. An index step, or a field
        // with no record, ends in null.
        WorkflowFieldSpec? field = WorkflowNodeCatalog.Classify(spec, path[0].Key).Field;

        for (var i = 1; field is not null && i < path.Depth; i++)
        {
            field = path[i].IsKey ? field.Record?.Find(path[i].Key) : null;
        }

        return field;
    }

    /// <summary>
    /// One node, as its fixed tabs. The context binds the document, the node, its spec,
    /// the diagnostics each field is checked against, and the
    /// <see cref="WorkflowFormContext"/> the fields' visibility predicates are evaluated on.
    /// </summary>
    private sealed class NodeContext
    {
        private readonly WorkflowDocument _document;
        private readonly WorkflowNode _node;
        private readonly WorkflowNodeTypeSpec _spec;
        private readonly ImmutableArray<WorkflowDiagnostic> _diagnostics;
        private readonly WorkflowFormContext _visibility;

        public NodeContext(WorkflowDocument document, WorkflowNode node, WorkflowNodeTypeSpec spec, ImmutableArray<WorkflowDiagnostic> diagnostics)
        {
            _document = document;
            _node = node;
            _spec = spec;
            _diagnostics = diagnostics;
            // The mode is read once per build, so every visibility predicate sees the same value.
            _visibility = new WorkflowFormContext(_node, _spec.ModeOf(_node.Mapping));
        }

        /// <summary>
        /// The settings sections the catalog declares for the type, plus the Branches
        /// matrix for a node that routes to more than one place.
        /// </summary>
        public WorkflowFormPage Settings()
        {
            var sections = ImmutableArray.CreateBuilder<WorkflowFormSection>();

            foreach (var section in WorkflowFormCatalog.SettingsFor(_spec.Type))
            {
                AddSection(sections, section.Title, section.Fields);
            }

            // A switch's routing is shown as one matrix field: appended to an existing
            // "Branches" section when the catalog declares one, else in a section of its own.
            var isSwitch = _spec.Exits.Length > 1 || _spec.Exits.Any(e => e.Shape != WorkflowExitShape.Single);

            if (isSwitch)
            {
                var editIndex = -1;

                // Stops at the first section titled "Branches"; the matrix is added only once.
                for (var i = 0; i < sections.Count && editIndex < 0; i++)
                {
                    editIndex = sections[i].Title == "Branches" ? i : -1;
                }

                if (editIndex >= 0)
                {
                    // Sections are immutable records, so the matched slot is replaced by a copy
                    // with the field added.
                    sections[editIndex] = sections[editIndex] with { Fields = sections[editIndex].Fields.Add(BranchesField()) };
                }
                else
                {
                    sections.Add(new WorkflowFormSection("Branches", [BranchesField()]));
                }
            }

            return Page(WorkflowFormTab.Settings, sections.ToImmutable());
        }

        /// <summary>
        /// The reliability settings: the catalog's policy fields, limited to the keys the
        /// type's policy accepts.
        /// </summary>
        public WorkflowFormPage Policy()
        {
            // A type without a policy gets an empty retry page with a note rather than no page at
            // all.
            if (_spec.Policy is null)
            {
                return Page(WorkflowFormTab.Policy, [], "No retry settings for this node.");
            }

            var sections = ImmutableArray.CreateBuilder<WorkflowFormSection>();

            foreach (var section in WorkflowFormCatalog.Policy)
            {
                // A catalog policy field is kept only when its first key is one the type's policy
                // accepts.
                AddSection(sections, section.Title, section.Fields.Where(f => _spec.PolicyKeys.Contains(f.Path[0].Key, StringComparer.Ordinal)));
            }

            return Page(WorkflowFormTab.Policy, sections.ToImmutable());
        }

        /// <summary>
        /// The node's contract, read from the document's own references
        /// (<see cref="WorkflowGraph.DataReferences"/>) on one side and from the node's
        /// declared output mappings on the other, with the nodes that consume each output.
        /// </summary>
        public WorkflowFormPage Data()
        {
            var graph = _document.Graph;

            var inputs = ImmutableArray.CreateBuilder<WorkflowFormRow>();

            // The row key is the position among this node's own references, counting from zero.
            foreach (var (reference, index) in graph.DataReferences.Where(r => string.Equals(r.ConsumerId, _node.Id, StringComparison.Ordinal)).Select((r, i) => (r, i)))
            {
                var relative = Relative(reference.FieldPath);

                ImmutableArray<string> cells = [FieldLabel(relative), reference.Text];

                // The problem list is cleared, so the input list does not repeat problems that the
                // settings fields already show.
                inputs.Add(Row(index.ToString(CultureInfo.InvariantCulture), cells, relative, null, false) with { Problems = [] });
            }

            var outputs = ImmutableArray.CreateBuilder<WorkflowFormRow>();

            foreach (var field in _spec.Fields.Where(f => f.Kind is WorkflowFieldKind.OptionsMap or WorkflowFieldKind.TypeMap))
            {
                if (_node.Get(field.Key) is not YamlMapping declared)
                {
                    continue;
                }

                foreach (var entry in declared.Entries)
                {
                    // A type-map key may carry an optionality qualifier; the name is the
                    // key without it.
                    var name = field.Kind == WorkflowFieldKind.TypeMap ? WorkflowValueGrammar.SplitFieldName(entry.Key.Value).Name : entry.Key.Value;

                    string type;

                    // An options-map list is shown as its choices separated by bars, e.g. "low |
                    // high". Other shapes use the general summary.
                    if (entry.Value is YamlSequence choices && field.Kind == WorkflowFieldKind.OptionsMap)
                    {
                        type = string.Join(" | ", choices.Items.Select(i => Summary(i.Value)));
                    }
                    else
                    {
                        type = Summary(entry.Value);
                    }

                    // Each consumer is listed once, even if it references the output several
                    // times.
                    var consumers = graph.ReferencesTo(_node.Id)
                        .Where(r => IsOutput(r.Reference.Path, name))
                        .Select(r => r.ConsumerId)
                        .Distinct(StringComparer.Ordinal)
                        .Select(id => NodeRef(graph, id).Label)
                        .ToList();

                    outputs.Add(Row(
                        $"{field.Key}.{entry.Key.Value}",
                        [name, type, consumers.Count == 0 ? "Not used" : string.Join(", ", consumers)],
                        YamlPath.Of([field.Key, entry.Key.Value]),
                        Value(entry.Value),
                        false) with { Problems = [] });
                }
            }

            var sections = ImmutableArray.CreateBuilder<WorkflowFormSection>();

            if (inputs.Count > 0)
            {
                sections.Add(new WorkflowFormSection("Inputs",
                [
                    References("inputs", "Inputs", ["Field", "Reference"], inputs.ToImmutable()),
                ]));
            }

            if (outputs.Count > 0)
            {
                sections.Add(new WorkflowFormSection("Outputs",
                [
                    References("outputs", "Outputs", ["Name", "Type", "Used by"], outputs.ToImmutable()),
                ]));
            }

            // The reference note is added only when some section exists, so an empty page shows a
            // single message.
            if (sections.Count == 0)
            {
                return Page(WorkflowFormTab.Data, [], "This node has no inputs or outputs.");
            }

            // The reference syntax is stated once, as a read-only note after the sections.
            sections.Add(new WorkflowFormSection("",
            [
                Plain("data.note", "", WorkflowFormControl.Note, WorkflowFormWrite.None) with { Help = "Reference any upstream value with {{nodes.<id>.output.<field>}}." },
            ]));

            return Page(WorkflowFormTab.Data, sections.ToImmutable());
        }

        /// <summary>
        /// Whether a reference path is this produced field or a member of its value: the
        /// exact field (<c>output.author</c>), its record members
        /// (<c>output.author.email</c>), or a bracketed continuation
        /// (<c>output.author[0]</c>). A prefix match past a field boundary
        /// (<c>output.author_team</c>) is a different field and must not be misclaimed.
        /// </summary>
        private static bool IsOutput(string referencePath, string name)
        {
            var prefix = "output." + name;

            // Ordinal prefix match, then a boundary check. For name "author",
            // "output.author.email" matches and "output.author_team" does not.
            return referencePath.StartsWith(prefix, StringComparison.Ordinal) &&
                (referencePath.Length == prefix.Length || referencePath[prefix.Length] is '.' or '[');
        }

        private static WorkflowFormField References(string id, string label, ImmutableArray<string> columns, ImmutableArray<WorkflowFormRow> rows) =>
            Plain(id, label, WorkflowFormControl.References, WorkflowFormWrite.None) with { Columns = columns, Rows = rows };

        private static WorkflowFormField Plain(string id, string label, WorkflowFormControl control, WorkflowFormWrite write) =>
            new(id, [], label, control, write, null, null, [], null, null, null, null, false, [], [], []);

        /// <summary>
        /// The most specific catalog label for a relative path, with whatever sits deeper
        /// than it appended — "Authorizing Agent › author", so a row like
        /// <c>author.name</c> is never mistaken for a field of its own.
        /// </summary>
        private string FieldLabel(YamlPath relative)
        {
            // Paths no catalog field covers stay as the raw path rather than a guessed label.
            var best = WorkflowFormCatalog.AllFields(_spec.Type)
                .Where(f => !f.Path.IsRoot && StartsWith(relative, f.Path))
                .MaxBy(f => f.Path.Depth);

            if (best is null)
            {
                return relative.ToString();
            }

            var suffix = string.Join(".", relative.Segments.Skip(best.Path.Depth).Select(s => s.ToString()));

            // E.g. a field labelled "Author" at path author, with relative path author.name, gives
            // "Author › name".
            return suffix.Length == 0 ? best.Label : best.Label + " › " + suffix;
        }

        private YamlPath Relative(YamlPath absolute)
        {
            var path = YamlPath.Root;

            // The node's own path depth is dropped from the front. This assumes the absolute path
            // lies under the node.
            foreach (var segment in absolute.Segments.Skip(_node.Path.Depth))
            {
                path = segment.IsKey ? path.Append(segment.Key) : path.Append(segment.Index);
            }

            return path;
        }

        private void AddSection(ImmutableArray<WorkflowFormSection>.Builder sections, string title, IEnumerable<WorkflowFormFieldSpec> specs)
        {
            var fields = specs.Where(IsShown).Select(Build).ToImmutableArray();

            if (fields.Length > 0)
            {
                sections.Add(new WorkflowFormSection(title, fields));
            }
        }

        /// <summary>
        /// A spec shows when its visibility declaration is met, or when its key is present
        /// at all: written data keeps its inspector representation and must remain editable
        /// until the user saves a replacement. Absent spec data is hidden.
        /// </summary>
        private bool IsShown(WorkflowFormFieldSpec field)
        {
            // A missing predicate, or one that returns true, means visible.
            if (field.Visible?.Invoke(_visibility) != false)
            {
                return true;
            }

            // Only fields that ask to show when set, that have a path and that are not notes can
            // be brought back by written data.
            if (!field.ShowWhenSet || field.Path.IsRoot || field.Control is WorkflowFormControl.Note)
            {
                return false;
            }

            // Presence is enough; the written value does not have to be valid.
            return WorkflowTree.Get(_node.Mapping, field.Path) is { } yaml and not YamlScalar { IsAbsent: true };
        }

        private WorkflowFormField Build(WorkflowFormFieldSpec field)
        {
            var catalog = WorkflowForms.CatalogField(_spec, field.Path);

            var yaml = field.Path.IsRoot ? null : WorkflowTree.Get(_node.Mapping, field.Path);

            // A failure-targets choice spells its target as the string form wherever the
            // mapping spelling is not written, and must open on what it spells — else the
            // round trip silently re-mints the mapping shape the author never had.
            if (field.Choices == WorkflowFormChoices.FailureTargets && yaml is YamlMapping failure && failure.Get(ToKey) is YamlScalar target && !target.IsAbsent)
            {
                yaml = target;
            }

            // The kind field shows the node's own type name rather than a written value,
            // and a note carries no value at all.
            WorkflowFieldValue? value = field.Id == "kind"
                ? new WorkflowFieldValue.Text(_spec.TypeName)
                : field.Control == WorkflowFormControl.Note
                    ? null
                    : Value(yaml);

            var control = field.Control;
            var write = field.Write;
            var help = field.Help;
            var options = Options(field, catalog);

            // A written value that is not one of the options still renders as itself.
            if (value is WorkflowFieldValue.Text stale && control is WorkflowFormControl.Select or WorkflowFormControl.Duration or WorkflowFormControl.NodeReference && options.All(o => o.Value != stale.Value))
            {
                options = options.Add(new WorkflowFormOption(stale.Value, stale.Value, _document.Graph.FindNode(stale.Value) is not null));
            }

            // A choice may only offer values it can then write back honestly: a written
            // value that is no shape of the control's own would be rendered and then
            // written as something it was not (a `false` toggle, a 0 slider) — show such
            // a stale value as itself instead.
            if (!Fits(control, yaml))
            {
                if (IsScalarControl(control) && yaml is YamlScalar)
                {
                    // A scalar of the wrong flavour stays text-editable.
                    control = WorkflowFormControl.Text;
                }
                else
                {
                    // A collection or mapping must keep its own shape — saving a text box
                    // over it would silently destroy what was written.
                    control = WorkflowFormControl.Text;
                    // Turning writing off is what stops the summary text from being saved over the
                    // collection.
                    write = WorkflowFormWrite.None;
                    value = new WorkflowFieldValue.Text(Summary(yaml));
                    help = "This value has a shape the inspector cannot show: edit it in the YAML tab.";
                }
            }

            var policyDefault = _spec.Policy?.DefaultFor(field.Path);

            // An empty field shows the catalog default, or, for a policy key, the default
            // the policy supplies.
            var defaultValue = catalog?.Default ?? (!field.Path.IsRoot && _spec.PolicyKeys.Contains(field.Path[0].Key, StringComparer.Ordinal) ? policyDefault : null);

            // The placeholder shows the policy default by its option label when it has one, else
            // the raw value.
            var placeholder = field.Placeholder ?? (policyDefault is null ? null : options.FirstOrDefault(o => o.Value == policyDefault)?.Label ?? policyDefault);

            // Rows are built only while the control is the declared one; a downgraded field shows
            // no rows.
            var rows = control == field.Control ? Rows(field, yaml) : [];

            return new WorkflowFormField(
                field.Id,
                Steps(field.Path),
                field.Label,
                control,
                write,
                value,
                defaultValue,
                control == WorkflowFormControl.Duration ? WorkflowFormCatalog.DurationUnits : options,
                field.OptionsSource,
                field.Unit,
                placeholder,
                help,
                catalog?.Requirement is not null,
                FieldProblems(field, catalog),
                field.Columns,
                rows);
        }

        private static bool IsScalarControl(WorkflowFormControl control) =>
            control is WorkflowFormControl.Text or WorkflowFormControl.Multiline or WorkflowFormControl.Select or WorkflowFormControl.Number or WorkflowFormControl.Toggle or WorkflowFormControl.Duration or WorkflowFormControl.NodeReference;

        /// <summary>
        /// Whether a written value can be rendered by the control at all — the same shape
        /// each control writes back, so a round trip through it never changes the value
        /// the author wrote. <c>finalOutput</c> chips over a written sequence
        /// are the case the inspector used to corrupt.
        /// </summary>
        private static bool Fits(WorkflowFormControl control, YamlNode? yaml) => yaml is null or YamlScalar { IsAbsent: true } || control switch
        {
            WorkflowFormControl.Toggle => yaml is YamlScalar t && t.IsPlain && t.Value is "true" or "false" && t.Origin is not YamlScalarOrigin.String,
            WorkflowFormControl.Number => yaml is YamlScalar n && n.IsPlain && n.Origin is not YamlScalarOrigin.String && WorkflowValueGrammar.TryParseInteger(n.Value, out _),
            WorkflowFormControl.Duration => yaml is YamlScalar d && WorkflowValueGrammar.IsDuration(d.Value),
            WorkflowFormControl.Chips => yaml is YamlSequence sq && sq.Items.All(i => i.Value is YamlScalar),
            WorkflowFormControl.Pairs => yaml is YamlMapping,
            WorkflowFormControl.TypedPairs => yaml is YamlMapping,
            WorkflowFormControl.OptionLists => yaml is YamlMapping,
            WorkflowFormControl.Rows => yaml is YamlSequence rows && rows.Items.All(i => i.Value is YamlMapping or YamlScalar { IsAbsent: true }),

            // Branches spells its own empty answer and edit; References is derived,
            // read-only, and over any written shape.
            WorkflowFormControl.Branches or WorkflowFormControl.References or WorkflowFormControl.Note => true,

            _ => yaml is YamlScalar,
        };

        /// <summary>
        /// A field's offered values: from the catalog or the graph where the field names
        /// them (so the picker can never offer a name the validator would reject) and from
        /// closed lists otherwise. Free text offers none.
        /// </summary>
        private ImmutableArray<WorkflowFormOption> Options(WorkflowFormFieldSpec field, WorkflowFieldSpec? catalog)
        {
            // A node is never offered as a target of itself.
            IEnumerable<WorkflowNode> others() => _document.Graph.Nodes.Where(n => !string.Equals(n.Id, _node.Id, StringComparison.Ordinal));

            var options = field.Choices switch
            {
                WorkflowFormChoices.Vocabulary => catalog?.Values.Select(v => new WorkflowFormOption(v, LabelFor(field, v), false)).ToArray().AsImmutableArray() ?? [],
                WorkflowFormChoices.Presets => new List<WorkflowFormOption>
                {
                    new("", "Custom", false),
                }.Concat(WorkflowAgentPresets.All.Select(p => new WorkflowFormOption(p.Id, p.Label, false))).ToArray().AsImmutableArray(),
                WorkflowFormChoices.Agents => others().Where(n => n.Type == WorkflowNodeType.Agent).Select(NodeOption).ToArray().AsImmutableArray(),
                WorkflowFormChoices.OtherNodes => others().Select(NodeOption).ToArray().AsImmutableArray(),
                WorkflowFormChoices.FailureTargets => WorkflowFormCatalog.FailureWords.Where(w => _spec.FailureExit?.Words.Contains(w.Value, StringComparer.Ordinal) != false)
                    .Concat(others().Select(n => NodeOption(n) with { Label = "Go to " + LabelOf(n) }))
                    .ToArray().AsImmutableArray(),
                WorkflowFormChoices.ChoiceKeys when _node.Get("choices") is YamlMapping choices => choices.Entries.Select(e => new WorkflowFormOption(e.Key.Value, e.Key.Value, false)).ToArray().AsImmutableArray(),
                WorkflowFormChoices.Operations => WorkflowPaletteCatalog.Items.Where(i => i.Kind == WorkflowPaletteItemKind.Extension && i.Uses is not null).Select(i => new WorkflowFormOption(i.Uses!, i.Label, false)).ToArray().AsImmutableArray(),
                WorkflowFormChoices.Kinds => [new WorkflowFormOption(WorkflowNodeCatalog.Get(WorkflowNodeType.Condition).TypeName, "Condition", false), new WorkflowFormOption(WorkflowNodeCatalog.Get(WorkflowNodeType.Switch).TypeName, "Switch", false)],

                // The outputs/inputs value vocabulary: base types plus their
                // `[]` array forms, so the picker can never offer a type the validator
                // would reject.
                WorkflowFormChoices.FieldTypes => WorkflowValueGrammar.BaseTypes.Select(t => new WorkflowFormOption(t, t, false)).Concat(WorkflowValueGrammar.BaseTypes.Select(t => new WorkflowFormOption(t + "[]", t + "[]", false))).ToArray().AsImmutableArray(),
                _ => [],
            };

            // The empty choice always comes first.
            return field.EmptyLabel is null ? options : options.Insert(0, new WorkflowFormOption("", field.EmptyLabel, false));
        }

        private static string LabelFor(WorkflowFormFieldSpec field, string value) =>
            field.Labels.FirstOrDefault(l => l.Value == value)?.Label ?? value;

        /// <summary>
        /// The diagnostics a field's editor can show: those at or under the field, those on
        /// a container between the node and the field, and a missing-requirement diagnostic
        /// the node reports for this field.
        /// </summary>
        private ImmutableArray<WorkflowFormProblem> FieldProblems(WorkflowFormFieldSpec field, WorkflowFieldSpec? catalog)
        {
            // Branches draws its problems from the node's exits itself.
            if (field.Id == "branches" || field.Path.IsRoot)
            {
                // Rootless fields have no path, so nothing can be matched to them.
                return [];
            }

            var absolute = Concat(_node.Path, field.Path);

            return Problems(_diagnostics.Where(d =>
                StartsWith(d.Path, absolute) ||
                d.Path is not null && d.Path.Depth > _node.Path.Depth && d.Path.Depth < absolute.Depth && StartsWith(absolute, d.Path) ||
                catalog?.Requirement is { } requirement && d.Code == requirement.Code && _node.Path.Equals(d.Path)));
        }

        /// <summary>
        /// Problems a container group owns but whose entries may not exist yet — the
        /// group's own path and everything under it, including an empty collection whose
        /// required-empty diagnostic addresses the group itself.
        /// </summary>
        private ImmutableArray<WorkflowFormProblem> ProblemsUnder(YamlPath absolute) =>
            Problems(_diagnostics.Where(d => StartsWith(d.Path, absolute)));

        private ImmutableArray<WorkflowFormRow> Rows(WorkflowFormFieldSpec field, YamlNode? yaml)
        {
            switch (field.Control)
            {
                case WorkflowFormControl.Pairs when yaml is YamlMapping pairs:
                {
                    return pairs.Entries.Select(e => Row(e.Key.Value, [e.Key.Value, Summary(e.Value)], field.Path.Append(e.Key.Value), Value(e.Value), e.Value is YamlScalar)).ToArray().AsImmutableArray();
                }

                case WorkflowFormControl.TypedPairs when yaml is YamlMapping typed:
                {
                    return typed.Entries.Select(e =>
                    {
                        var (name, optional) = WorkflowValueGrammar.SplitFieldName(e.Key.Value);

                        return Row(e.Key.Value, [name, Summary(e.Value)], field.Path.Append(e.Key.Value), Value(e.Value), e.Value is YamlScalar) with { IsOptional = optional };
                    }).ToArray().AsImmutableArray();
                }

                case WorkflowFormControl.OptionLists when yaml is YamlMapping lists:
                {
                    // A list entry is editable only when every item is a scalar.
                    return lists.Entries.Select(e => Row(e.Key.Value, [e.Key.Value, e.Value is YamlSequence seq ? string.Join(" | ", seq.Items.Select(i => Summary(i.Value))) : Summary(e.Value)], field.Path.Append(e.Key.Value), Value(e.Value), e.Value is YamlSequence list && list.Items.All(i => i.Value is YamlScalar))).ToArray().AsImmutableArray();
                }

                case WorkflowFormControl.Rows when yaml is YamlSequence rows:
                {
                    var record = CatalogField(_spec, field.Path)?.Record;

                    // Without a record spec a row has no cells. It still keeps its value and path.
                    return rows.Items.Select((item, i) => Row(i.ToString(CultureInfo.InvariantCulture), (record?.Fields ?? []).Select(f => CellOf(f, (item.Value as YamlMapping)?.Get(f.Key))).ToImmutableArray(), field.Path.Append(i), Value(item.Value), item.Value is YamlMapping mapping && mapping.Entries.All(e => e.Value is YamlScalar))).ToArray().AsImmutableArray();
                }

                default:
                    return [];
            }
        }

        /// <summary>
        /// The display text of one record column of one row. A node-reference cell shows
        /// the target's label and keeps the id as the fallback when it names
        /// nothing in the graph.
        /// </summary>
        private string CellOf(WorkflowFieldSpec field, YamlNode? value)
        {
            // Shows the target's label only when the reference resolves; otherwise the raw
            // summary.
            if (field.Kind == WorkflowFieldKind.NodeReference && value is YamlScalar { IsAbsent: false } scalar && _document.Graph.FindNode(scalar.Value) is { } target)
            {
                return LabelOf(target);
            }

            return Summary(value);
        }

        private WorkflowFormRow Row(string key, ImmutableArray<string> cells, YamlPath relative, WorkflowFieldValue? value, bool editable) =>
            new(key, cells, Steps(relative), value, false, editable, null, null, relative.IsRoot ? [] : ProblemsUnder(Concat(_node.Path, relative)));

        /// <summary>
        /// The Branches matrix: one row per non-failure outgoing edge, ordered by the
        /// spec's exits, with a placeholder row for an unconnected single exit, followed by
        /// edges on exits the spec does not list.
        /// </summary>
        private WorkflowFormField BranchesField()
        {
            var mode = _spec.ModeOf(_node.Mapping);

            var outgoing = _document.Graph.EdgesFrom(_node.Id).Where(e => !e.IsFailure).ToList();

            var rows = ImmutableArray.CreateBuilder<WorkflowFormRow>();

            var listed = new HashSet<string>(StringComparer.Ordinal);

            foreach (var exit in _spec.Exits)
            {
                var edges = outgoing.Where(e => e.ExitKey == exit.Key).ToList();

                // An exit the current mode does not use is skipped, unless it already has edges,
                // which are still shown.
                if (!exit.AppliesTo(mode) && edges.Count == 0)
                {
                    continue;
                }

                if (exit.Shape == WorkflowExitShape.Single)
                {
                    var edge = edges.FirstOrDefault();

                    // A single exit always gets a row; an unconnected one shows a placeholder with
                    // no edge reference.
                    rows.Add(edge is null
                        ? new WorkflowFormRow(exit.Key, [Word(exit.Key), "Not connected", ""], [], null, false, false, null, null, ProblemsUnder(_node.Path.Append(exit.Key)))
                        : BranchRow(edge, exit));
                }
                else
                {
                    rows.AddRange(edges.Select(e => BranchRow(e, exit)));
                }

                // Slots are recorded so the leftover pass below never lists an edge twice.
                listed.UnionWith(edges.Select(e => e.Slot));
            }

            // A wire this node's current spec does not carry is still shown rather than
            // silently hidden.
            foreach (var edge in outgoing.Where(e => !listed.Contains(e.Slot)))
            {
                // The exit can be null when no catalog type knows the key; the row then falls back
                // to the key as its caption.
                rows.Add(BranchRow(edge, WorkflowNodeCatalog.FindAnyExit(edge.ExitKey)));
            }

            // Problems under any of the node's exits anchor the whole matrix.
            var exitKeys = _spec.Exits.Select(e => e.Key).Concat(outgoing.Select(e => e.ExitKey)).Distinct(StringComparer.Ordinal);

            var problems = Problems(_diagnostics.Where(d => exitKeys.Any(k => StartsWith(d.Path, _node.Path.Append(k)))));

            var branches = WorkflowFormCatalog.Branches;

            return new WorkflowFormField(branches.Id, [], branches.Label, WorkflowFormControl.Branches, WorkflowFormWrite.Transition, null, null, [], null, null, branches.Placeholder, branches.Help, false, problems, branches.Columns, rows.ToImmutable());
        }

        private WorkflowFormRow BranchRow(WorkflowEdge edge, WorkflowExitSpec? exit)
        {
            var target = _document.Graph.FindNode(edge.To) is { } node ? LabelOf(node) : edge.To;

            string branch;

            string? on = null;

            WorkflowFieldValue? condition = null;

            // The switch's own discriminator (moved off the transition target onto
            // each case), read from the case itself.
            if (exit is { Shape: WorkflowExitShape.Cases, Discriminator: { } discriminator })
            {
                on = discriminator.Key;

                var value = WorkflowTree.Get(_document.Tree.Root, edge.Path.Append(discriminator.Key));

                condition = Value(value);

                branch = Summary(value);
            }
            else
            {
                // List branches count from one for display: index 0 shows as "Branch 1".
                branch = edge.Index is { } index && exit?.Shape == WorkflowExitShape.List
                    ? $"Branch {index + 1}"
                    : Word(edge.ExitKey);
            }

            return new WorkflowFormRow(edge.Slot, [branch, target, edge.Label ?? ""], [], condition, false, true, WorkflowEdgeRef.Of(edge), on, ProblemsUnder(edge.Path));
        }

        /// <summary>
        /// An exit key as a row caption: its first letter upper-cased.
        /// </summary>
        private static string Word(string exitKey) =>
            exitKey.Length == 0 ? exitKey : char.ToUpperInvariant(exitKey[0]) + exitKey[1..];

        private static WorkflowFormPage Page(WorkflowFormTab tab, ImmutableArray<WorkflowFormSection> sections, string? emptyNote = null) =>
            new(tab, sections, emptyNote, sections.SelectMany(s => s.Fields).Any(f => f.HasErrors));
    }
}
