/*
 * Turns a parsed YAML document into a WorkflowGraph and a list of diagnostics, recording problems
 * in the file instead of stopping at them. Bind creates one Session per call, and the session
 * walks the root mapping, sending each known top-level key through BindField. BindField's map
 * kinds hand off to BindNode, BindLoop and BindPoint, which fill the session's node, edge, loop,
 * text and layout collections. Nodes bind their type first, then their fields, then their exits as
 * edges, with BindRecord and BindTarget checking nested keys. Every problem goes through Report
 * into one list, which is sorted by source offset and returned alongside the graph.
 */
using System.Collections.Immutable;
using System.Globalization;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>Binds a YAML document to the workflow graph model, recording problems as diagnostics.</summary>
public static class WorkflowBinder
{
    /// <summary>Binds a document.</summary>
    /// <param name="document">The document to bind.</param>
    public static WorkflowBinding Bind(YamlDocument document)
    {
        // A null document is a caller error and throws; every problem inside the document becomes
        // a diagnostic instead.
        ArgumentNullException.ThrowIfNull(document);

        // A fresh Session per call keeps its collections and id set from carrying over between
        // documents, so binding the same document twice gives equal results.
        return new Session().Bind(document.Root);
    }

    /// <summary>The diagnostics sorted into reading order, stable for positionless ones, so equal input yields equal output.</summary>
    internal static ImmutableArray<WorkflowDiagnostic> InReadingOrder(IEnumerable<WorkflowDiagnostic> diagnostics) =>
        diagnostics.OrderBy(d => d.Span?.Offset ?? -1).ToArray().ToImmutableArray();

    /// <summary>The binder for one document.</summary>
    private sealed class Session
    {
        /// <summary>
        /// Every Report appends here, and the list is only sorted in Done, so the order of
        /// reporting within the walk matters only for ties.
        /// </summary>
        private readonly List<WorkflowDiagnostic> _diagnostics = [];
        /// <summary>
        /// Nodes, edges, loops and texts are appended in the order the walk meets them, and that
        /// order is carried into the graph's arrays.
        /// </summary>
        private readonly List<WorkflowNode> _nodes = [];
        private readonly List<WorkflowEdge> _edges = [];
        private readonly List<WorkflowLoop> _loops = [];
        /// <summary>
        /// Only texts that belong to a node are kept here (see AddText), and they are the input for
        /// the graph's data references.
        /// </summary>
        private readonly List<WorkflowTextField> _texts = [];
        /// <summary>
        /// Layout points are keyed by the exact, case-sensitive key written under the layout map,
        /// and a repeated key overwrites the earlier point.
        /// </summary>
        private readonly ImmutableDictionary<string, WorkflowLayoutPoint>.Builder _layout =
            ImmutableDictionary.CreateBuilder<string, WorkflowLayoutPoint>(StringComparer.Ordinal);
        /// <summary>
        /// Node and loop ids share this one set, compared ignoring case. Each value is the first
        /// spelling seen, so a later clash can quote it.
        /// </summary>
        private readonly Dictionary<string, string> _ids = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Walks the root once and returns through Done on both paths, so the graph is built
        /// whether or not 'nodes' is present.
        /// </summary>
        public WorkflowBinding Bind(YamlMapping root)
        {
            // Bound before the loop, so its value and diagnostics do not depend on where the key
            // sits in the file.
            int? schemaVersion = SchemaVersion(root);

            foreach (YamlEntry entry in root.Entries)
            {
                string key = entry.Key.Value;
                if (key == "schemaVersion") continue;  // Bound on its own above.

                // Top-level fields get a path of just their key and no node id, so any texts under
                // them are not collected.
                YamlPath path = YamlPath.Root.Append(key);
                // Known keys go through BindField, whose NodeMap, LoopMap and PointMap kinds are
                // what reach BindNode, BindLoop and BindPoint. Unknown keys only warn and are
                // otherwise left alone.
                if (WorkflowNodeCatalog.Document.Find(key) is { } field)
                    BindField(field, entry.Value, path, null, entry.TrailingComment);
                else
                    UnknownKey(entry, path, null, "the top level");
            }

            // Any present 'nodes' value passes this check, even an empty mapping or a value of the
            // wrong shape, which BindField has already reported. Only a missing key or a
            // placeholder adds the error, and the graph is built either way.
            if (root.Get("nodes") is not (null or YamlScalar { IsAbsent: true }))
                return Done();

            Report(WorkflowDiagnosticSeverity.Error, "workflow.missing-nodes", "The workflow has no 'nodes' section.", null, YamlPath.Root, null);
            return Done();

            // Builds the graph from whatever was collected, so a document with errors still yields
            // a partial graph.
            WorkflowBinding Done()
            {
                // Origin and template are read straight from the root and only when they are
                // mappings, so a scalar or list there gives null. Their inner values come through
                // Text, which turns non-scalar values into null.
                YamlMapping? origin = root.Get("origin") as YamlMapping;
                YamlMapping? template = root.Get("template") as YamlMapping;
                // ToArray copies the session's lists into immutable arrays after the whole walk,
                // so the graph does not share the mutable lists.
                var graph = new WorkflowGraph(
                    schemaVersion,
                    Text(root, "name"),
                    Text(root, "description"),
                    origin is null ? null : new WorkflowOrigin(Text(origin, "template"), Text(origin, "version"), Text(origin, "source")),
                    template is null ? null : new WorkflowTemplateInfo(Text(template, "version"), Text(template, "summary")),
                    _nodes.ToArray().ToImmutableArray(), _edges.ToArray().ToImmutableArray(), _loops.ToArray().ToImmutableArray(),
                    _layout.ToImmutable(), _texts.ToArray().ToImmutableArray(), WorkflowExpressions.DataReferencesOf(_texts));

                return new WorkflowBinding(graph, InReadingOrder(_diagnostics));
            }
        }

        // ---- The schema version ------------------------------------------------

        private int? SchemaVersion(YamlMapping root)
        {
            // The checks run in order, and the first failure returns null: missing, not a plain
            // whole number, below 1. A version above the supported one only warns and is still
            // returned.
            YamlPath path = YamlPath.Of("schemaVersion");
            YamlEntry? entry = root.GetEntry("schemaVersion");
            YamlNode? node = entry?.Value;
            if (node is null or YamlScalar { IsAbsent: true })
            {
                // When the key itself is missing there is no span, so this diagnostic sorts first.
                // When the key is present with a placeholder value, the key's span is used.
                Report(WorkflowDiagnosticSeverity.Error, "workflow.schema-version",
                    "The file has no schemaVersion; add 'schemaVersion: 1' at the top.", null, path, entry?.Key.Span);
                return null;
            }

            // A quoted value fails even if it reads as a number: schemaVersion: "1" is not plain
            // and is rejected here, while schemaVersion: 1 passes.
            if (node is not YamlScalar { IsPlain: true } scalar || !WorkflowValueGrammar.TryParseInteger(scalar.Value, out int version))
            {
                Report(WorkflowDiagnosticSeverity.Error, "workflow.schema-version",
                    "schemaVersion must be a whole number, such as 1, without quotes.", null, path, node.Span);
                return null;
            }

            // Zero and negative numbers parse but are rejected, so schemaVersion: 0 gets this
            // error and null.
            if (version < 1)
            {
                Report(WorkflowDiagnosticSeverity.Error, "workflow.schema-version",
                    "schemaVersion must be 1 or more.", null, path, node.Span);
                return null;
            }

            // For example, if WorkflowFormat.SchemaVersion is 1, schemaVersion: 2 gets this
            // warning and still returns 2, so the graph records the newer version.
            if (version > WorkflowFormat.SchemaVersion)
            {
                Report(WorkflowDiagnosticSeverity.Warning, "workflow.schema-version",
                    string.Create(CultureInfo.InvariantCulture, $"This file uses a newer workflow format (schemaVersion {version}); this version of Zensavex reads {WorkflowFormat.SchemaVersion} and opens it read-only."), null, path, node.Span);
            }

            return version;
        }

        // ---- Fields ------------------------------------------------------------

        private void BindField(WorkflowFieldSpec field, YamlNode value, YamlPath path, string? nodeId, string? trailingComment)
        {
            if (value is YamlScalar { IsAbsent: true }) return;  // A placeholder written by the skeleton: nothing to bind.

            // Scalar fields expect one value, but a field with a ListForm also accepts a list of
            // records in that form.
            if (field.IsScalar)
            {
                if (field.ListForm is { } list && value is YamlSequence products)
                {
                    BindRecordList(list, products, path, nodeId);
                    return;
                }

                // Any other collection under a scalar field is a shape error, and nothing under it
                // is bound.
                if (value is not YamlScalar scalar)
                {
                    Shape(field, value, path, nodeId);
                    return;
                }

                BindScalar(field, scalar, path, nodeId, trailingComment);
                return;
            }

            // For collection kinds, each case first checks the value's structure. On a mismatch it
            // reports a shape error and stops; otherwise it binds or checks the contents.
            switch (field.Kind)
            {
                // Only EnumList items have their values checked. String and node-reference items
                // are only required to be single values here.
                case WorkflowFieldKind.StringList or WorkflowFieldKind.EnumList or WorkflowFieldKind.NodeReferenceList:
                    if (value is not YamlSequence items)
                    {
                        Shape(field, value, path, nodeId);
                        break;
                    }

                    for (int i = 0; i < items.Items.Length; i++)
                    {
                        YamlNode item = items.Items[i].Value;
                        YamlPath itemPath = path.Append(i);
                        // Placeholder items are skipped silently. The index still advances, so
                        // later items keep paths that match their place in the file.
                        if (item is YamlScalar { IsAbsent: true }) continue;
                        if (item is not YamlScalar itemScalar)
                            Shape(field, item, itemPath, nodeId, "Each item must be a single value.");
                        else if (field.Kind == WorkflowFieldKind.EnumList)
                            CheckEnum(field, itemScalar, itemPath, nodeId);
                    }
                    break;

                // Template maps may nest mappings and lists to any depth, and BindTemplates
                // records every scalar in them as template text.
                case WorkflowFieldKind.TemplateMap:
                    if (value is not YamlMapping templates)
                    {
                        Shape(field, value, path, nodeId);
                        break;
                    }

                    BindTemplates(templates, path, nodeId);
                    break;

                case WorkflowFieldKind.TypeMap:
                    if (value is not YamlMapping types)
                    {
                        Shape(field, value, path, nodeId);
                        break;
                    }

                    // Each entry is 'name: type'. The type is checked only when it is a
                    // non-placeholder scalar. The name check below runs even when the value had
                    // the wrong shape, so one entry can give two diagnostics.
                    foreach (YamlEntry entry in types.Entries)
                    {
                        YamlPath entryPath = path.Append(entry.Key.Value);
                        if (entry.Value is YamlScalar type)
                        {
                            if (type is { IsAbsent: false, Value: var typeText } && !WorkflowValueGrammar.IsTypeString(typeText))
                                Report(WorkflowDiagnosticSeverity.Error, "workflow.field-value", $"'{Shorten(typeText)}' is not a type: use string, markdown, number, boolean, file, object or enum(a|b), optionally followed by [].", nodeId, entryPath, type.Span);
                        }
                        else
                        {
                            Shape(field, entry.Value, entryPath, nodeId, "Each entry must be 'name: type'.");
                        }

                        // The name, with any '?', must not be empty.
                        (string name, _) = WorkflowValueGrammar.SplitFieldName(entry.Key.Value);
                        // A key that SplitFieldName reduces to an empty name is reported on the
                        // key's own span rather than on the value's.
                        if (name.Length == 0)
                            Report(WorkflowDiagnosticSeverity.Error, "workflow.field-value", "A field needs a name before '?'.", nodeId, entryPath, entry.Key.Span);
                    }
                    break;

                case WorkflowFieldKind.OptionsMap:
                    if (value is not YamlMapping choices)
                    {
                        Shape(field, value, path, nodeId);
                        break;
                    }

                    // Choices map to lists of options, and placeholder choices are skipped. An
                    // option is rejected only when it is itself a mapping or list, so plain,
                    // quoted and placeholder options all pass.
                    foreach (YamlEntry entry in choices.Entries)
                    {
                        YamlPath entryPath = path.Append(entry.Key.Value);
                        if (entry.Value is YamlScalar { IsAbsent: true }) continue;

                        if (entry.Value is not YamlSequence options)
                        {
                            Shape(field, entry.Value, entryPath, nodeId, "Each choice must be a list of options.");
                            continue;
                        }

                        for (int i = 0; i < options.Items.Length; i++)
                        {
                            if (options.Items[i].Value is YamlMapping or YamlSequence)
                                Shape(field, options.Items[i].Value, entryPath.Append(i), nodeId, "Each option must be a single value.");
                        }
                    }
                    break;

                // Record fields bind against the record spec the field carries, and BindRecord
                // warns about keys that spec does not know.
                case WorkflowFieldKind.Record:
                    if (value is not YamlMapping record)
                    {
                        Shape(field, value, path, nodeId);
                        break;
                    }

                    BindRecord(field.Record!, record, path, nodeId);
                    break;

                case WorkflowFieldKind.RecordList:
                    if (value is not YamlSequence records)
                    {
                        Shape(field, value, path, nodeId);
                        break;
                    }

                    BindRecordList(field.Record!, records, path, nodeId);
                    break;

                case WorkflowFieldKind.NodeMap:
                    if (value is not YamlMapping nodes)
                    {
                        Shape(field, value, path, nodeId);
                        break;
                    }

                    // Each entry of the node, loop and point maps goes to its own binder, with a
                    // path ending in the entry's key.
                    foreach (YamlEntry entry in nodes.Entries)
                        BindNode(entry, path.Append(entry.Key.Value));
                    break;

                case WorkflowFieldKind.LoopMap:
                    if (value is not YamlMapping loops)
                    {
                        Shape(field, value, path, nodeId);
                        break;
                    }

                    foreach (YamlEntry entry in loops.Entries)
                        BindLoop(entry, path.Append(entry.Key.Value));
                    break;

                case WorkflowFieldKind.PointMap:
                    if (value is not YamlMapping points)
                    {
                        Shape(field, value, path, nodeId);
                        break;
                    }

                    foreach (YamlEntry entry in points.Entries)
                        BindPoint(entry, path.Append(entry.Key.Value));
                    break;

                // Any kind this switch does not list throws instead of reporting, since no file
                // content chooses the kind.
                default:
                    throw new InvalidOperationException($"No binding for field kind {field.Kind}.");
            }
        }

        private void BindScalar(WorkflowFieldSpec field, YamlScalar scalar, YamlPath path, string? nodeId, string? trailingComment)
        {
            // Kinds with no case here, such as plain strings, take any scalar without checks. The
            // three text kinds are recorded for the node but not validated here.
            switch (field.Kind)
            {
                case WorkflowFieldKind.Enum:
                    CheckEnum(field, scalar, path, nodeId);
                    break;

                case WorkflowFieldKind.Duration:
                    // IsDuration decides validity. The message lists the accepted forms, and the
                    // failing value is shown cut to 40 characters.
                    if (!WorkflowValueGrammar.IsDuration(scalar.Value))
                        Report(WorkflowDiagnosticSeverity.Error, "workflow.field-value", $"'{Shorten(scalar.Value)}' is not a duration: use a number with s, m, h or d (30s, 45m, 4h, 7d), or never.", nodeId, path, scalar.Span);
                    break;

                case WorkflowFieldKind.Boolean:
                    // Only plain true or false pass. For enabled: "true" the value is quoted, so
                    // the message explains that quotes make it text; for enabled: yes it just asks
                    // for true or false. Key(path) names the field from the path's last key.
                    if (!IsPlainBoolean(scalar))
                        Report(WorkflowDiagnosticSeverity.Error, "workflow.field-value",
                            scalar.IsPlain
                                ? $"'{Key(path)}' must be true or false."
                                : $"'{Key(path)}' must be true or false without quotes: a quoted value is text.", nodeId, path, scalar.Span);
                    break;

                case WorkflowFieldKind.Integer:
                    CheckInteger(field, scalar, path, nodeId);
                    break;

                case WorkflowFieldKind.Expression:
                    AddText(nodeId, path, WorkflowTextKind.Expression, scalar);
                    break;

                case WorkflowFieldKind.Template:
                    AddText(nodeId, path, WorkflowTextKind.Template, scalar);
                    break;

                case WorkflowFieldKind.DynamicScalar:
                    AddText(nodeId, path, WorkflowTextKind.DynamicScalar, scalar);
                    break;
            }

            // Runs after the kind check, so a free-text field can get both a kind diagnostic and
            // the comment warning.
            if (field.IsFreeText)
                CheckCommentTrap(scalar, path, nodeId, trailingComment);
        }

        /// <summary>Binds templates recursively: text can sit under any key and in any list, to any depth.</summary>
        private void BindTemplates(YamlNode node, YamlPath path, string? nodeId, string? trailingComment = null)
        {
            switch (node)
            {
                case YamlScalar { IsAbsent: true }:
                    break;

                // Each scalar is recorded as template text and checked for the comment trap, using
                // the comment of the entry or item that holds it.
                case YamlScalar scalar:
                    AddText(nodeId, path, WorkflowTextKind.Template, scalar);
                    CheckCommentTrap(scalar, path, nodeId, trailingComment);
                    break;

                case YamlMapping mapping:
                    // A nested entry inherits the comment of the key it hangs from — '# 2026-04-12' reads as the
                    // version's comment — which is how the trap reaches a version written as '2.0 # ...'.
                    foreach (YamlEntry entry in mapping.Entries)
                        BindTemplates(entry.Value, path.Append(entry.Key.Value), nodeId, entry.TrailingComment);
                    break;

                case YamlSequence sequence:
                    // List items carry their own trailing comments, which are passed down the same
                    // way as those of mapping entries.
                    for (int i = 0; i < sequence.Items.Length; i++)
                        BindTemplates(sequence.Items[i].Value, path.Append(i), nodeId, sequence.Items[i].TrailingComment);
                    break;
            }
        }

        private void BindRecord(WorkflowRecordSpec spec, YamlMapping record, YamlPath path, string? nodeId)
        {
            // Keys are matched against the record spec one by one. Unknown keys warn and name
            // spec.Name. Known keys recurse through BindField with the same node id, so nested
            // texts stay attached to the node.
            foreach (YamlEntry entry in record.Entries)
            {
                YamlPath entryPath = path.Append(entry.Key.Value);
                if (spec.Find(entry.Key.Value) is { } field)
                    BindField(field, entry.Value, entryPath, nodeId, entry.TrailingComment);
                else
                    UnknownKey(entry, entryPath, nodeId, spec.Name);
            }
        }

        /// <summary>A list of records; an entry that is not a mapping (a bare scalar, say) is reported rather than dropped.</summary>
        private void BindRecordList(WorkflowRecordSpec spec, YamlSequence records, YamlPath path, string? nodeId)
        {
            // Placeholders are skipped. Other non-mappings are reported with the spec's keys
            // listed, for example 'Each item must be a mapping (a, b).' for a spec with keys a and
            // b. Passing no field makes Shape use the workflow.field-shape code.
            for (int i = 0; i < records.Items.Length; i++)
            {
                YamlNode node = records.Items[i].Value;
                YamlPath itemPath = path.Append(i);

                if (node is YamlMapping mapping)
                    BindRecord(spec, mapping, itemPath, nodeId);
                else if (node is not YamlScalar { IsAbsent: true })
                    Shape(null, node, itemPath, nodeId, $"Each item must be a mapping ({string.Join(", ", spec.Keys)}).");
            }
        }

        // ---- Nodes -------------------------------------------------------------

        private void BindNode(YamlEntry entry, YamlPath path)
        {
            string id = entry.Key.Value;
            // The id is checked and registered before the body is read, so a duplicate or badly
            // formed id is reported even for a node that fails later. The node is still added.
            CheckId(id, entry.Key.Span, path);

            // A non-mapping body is reported, and the node is kept as Unknown with an empty body.
            // A placeholder body is treated as an empty mapping and goes on to report a missing
            // type.
            if (entry.Value is not YamlMapping body)
            {
                if (entry.Value is not YamlScalar { IsAbsent: true })
                {
                    Report(WorkflowDiagnosticSeverity.Error, "workflow.field-shape", $"Node '{Shorten(id)}' must be a mapping of keys (type, name, …).", id, path, entry.Value.Span);
                    _nodes.Add(new(id, WorkflowNodeType.Unknown, null, null, YamlMapping.Empty, path, entry.Key.Span));
                    return;
                }

                body = YamlMapping.Empty;
            }

            // The type decides which keys are legal, so it is bound before anything else in the node.
            YamlEntry? typeEntry = body.GetEntry("type");
            string? typeText = null;
            WorkflowNodeTypeSpec? spec = null;
            // There are three cases. A present scalar is looked up in the catalog. A missing or
            // placeholder type counts as no type. A mapping or list is a shape error, checked
            // against the first header field.
            switch (typeEntry?.Value)
            {
                case YamlScalar { IsAbsent: false } typeScalar:
                    typeText = typeScalar.Value;
                    spec = WorkflowNodeCatalog.Find(typeText);
                    // An unknown type keeps its written text in typeText, so the node still shows
                    // what the file said.
                    if (spec is null)
                        Report(WorkflowDiagnosticSeverity.Error, "workflow.unknown-type", $"'{Shorten(typeText)}' is not a node type; the node is kept as written.", id, path.Append("type"), typeScalar.Span);
                    break;

                case null or YamlScalar:
                    Report(WorkflowDiagnosticSeverity.Error, "workflow.unknown-type", $"Node '{Shorten(id)}' has no type.", id, path, entry.Key.Span);
                    break;

                default:
                    Shape(WorkflowNodeCatalog.Header[0], typeEntry!.Value, path.Append("type"), id);
                    break;
            }

            // The name is bound before the type-dependent body, so it is checked even for a node
            // whose type is unknown.
            YamlEntry? nameEntry = body.GetEntry("name");
            if (nameEntry is not null)
                BindField(WorkflowNodeCatalog.Header[1], nameEntry.Value, path.Append("name"), id, nameEntry.TrailingComment);

            // Added before the exits are bound, so the node is in the graph even when its type is
            // unknown. Text gives null for a missing or non-scalar name.
            _nodes.Add(new(id, spec?.Type ?? WorkflowNodeType.Unknown, typeText, Text(body, "name"), body, path, entry.Key.Span));
            // Without a type spec no key can be classified, so the remaining keys are neither
            // bound nor warned about.
            if (spec is null) return;

            // The mode decides which exits apply. ModeOf reads it from the body, and it may be
            // null.
            string? mode = spec.ModeOf(body);

            // The body, splitting exits, selectors and ordinary fields.
            var exitEntries = new Dictionary<string, YamlEntry>(StringComparer.Ordinal);
            // Own exits are collected by key and bound after the loop, while foreign exits keep
            // file order in a list. If an exit key appears twice, the later entry replaces the
            // earlier one in the dictionary.
            var foreignExits = new List<(WorkflowExitSpec Exit, YamlEntry Entry)>();

            foreach (YamlEntry child in body.Entries)
            {
                string key = child.Key.Value;
                YamlPath childPath = path.Append(key);

                // Classify gives each key a role for this type. Field and policy keys bind as
                // fields. Exits are only collected here, and selectors bind as fields now. Keys
                // naming an exit this type lacks warn and are still bound later. Header keys were
                // handled above, and anything else is an unknown key.
                switch (WorkflowNodeCatalog.Classify(spec, key))
                {
                    case { Role: WorkflowNodeKeyRole.Field or WorkflowNodeKeyRole.Policy } key2:
                        BindField(key2.Field!, child.Value, childPath, id, child.TrailingComment);
                        break;

                    case { Role: WorkflowNodeKeyRole.Exit, Exit: { } exit }:
                        // An exit outside the current mode only warns; it is still collected and
                        // bound as edges.
                        if (!exit.AppliesTo(mode)) NotForMode(spec, mode, child, childPath, id);
                        exitEntries[key] = child;
                        break;

                    case { Role: WorkflowNodeKeyRole.Selector, Exit: { } exit2 } selector:
                        if (!exit2.AppliesTo(mode)) NotForMode(spec, mode, child, childPath, id);
                        BindField(selector.Field!, child.Value, childPath, id, child.TrailingComment);
                        break;

                    case { Role: WorkflowNodeKeyRole.ForeignExit, Exit: var foreignExit }:
                        Report(WorkflowDiagnosticSeverity.Warning, "workflow.exit-not-applicable", $"'{key}' is not an exit of {spec.TypeName} nodes.", id, childPath, child.Key.Span);
                        foreignExits.Add((foreignExit, child));
                        break;

                    case { Role: WorkflowNodeKeyRole.Header }:
                        break;  // Bound above.

                    default:
                        UnknownKey(child, childPath, id, $"{spec.TypeName} nodes");
                        break;
                }
            }

            // The declared exits (and the type's own failure exit) are bound from whatever the file wrote under them.
            foreach (WorkflowExitSpec exit in spec.Exits)
            {
                // Own exits are bound in the order of spec.Exits. An exit the file does not write
                // produces no edges.
                if (exitEntries.TryGetValue(exit.Key, out YamlEntry? exitEntry))
                    BindExit(exit, exitEntry, path.Append(exit.Key), id);
            }

            // The type's failure exit, when it has one, is bound after the declared exits if the
            // file wrote it.
            if (spec.FailureExit is { } failure && exitEntries.TryGetValue(failure.Key, out YamlEntry? failureEntry))
                BindExit(failure, failureEntry, path.Append(failure.Key), id);

            // A foreign exit is bound after the node's own ones, so the file's order is preserved among its edges.
            foreach ((WorkflowExitSpec exit, YamlEntry child) in foreignExits)
                BindExit(exit, child, path.Append(child.Key.Value), id);
        }

        private void NotForMode(WorkflowNodeTypeSpec spec, string? mode, YamlEntry entry, YamlPath path, string nodeId)
        {
            // Lists the keys usable in this mode, with each exit's selector key before its own
            // key. For example, an exit 'cases' with selector 'on' yields 'on, cases'.
            IEnumerable<string> allowed = spec.Exits.Where(e => e.AppliesTo(mode)).SelectMany(e => e.Selector is null ? new[] { e.Key } : new[] { e.Selector.Key, e.Key });
            Report(WorkflowDiagnosticSeverity.Warning, "workflow.exit-not-applicable", $"'{entry.Key.Value}' does not apply to {spec.TypeName} nodes in {mode} mode, which use {string.Join(", ", allowed)}.", nodeId, path, entry.Key.Span);
        }

        /// <summary>Binds an exit's value — one target, or a list, or a list of cases — as edges.</summary>
        private void BindExit(WorkflowExitSpec exit, YamlEntry entry, YamlPath path, string from)
        {
            // A placeholder exit adds no edge and no diagnostic.
            if (entry.Value is YamlScalar { IsAbsent: true })
                return;

            switch (exit.Shape)
            {
                case WorkflowExitShape.Single:
                    // A single exit takes one target. A scalar that is one of the exit's reserved
                    // words, compared case-sensitively, ends the exit with no edge.
                    if (entry.Value is YamlScalar word && exit.Words.Contains(word.Value, StringComparer.Ordinal))
                        return;  // A word the exit keeps — 'done' — is not a target.

                    BindTarget(exit, entry.Value, path, from, null, null);
                    break;

                case WorkflowExitShape.List:
                    if (entry.Value is not YamlSequence targets)
                    {
                        Shape(null, entry.Value, path, from, $"'{exit.Key}' must be a list of targets.");
                        break;
                    }

                    // Each list item becomes its own edge with its index, so the edge keys read
                    // like 'next[0]', 'next[1]'.
                    for (int i = 0; i < targets.Items.Length; i++)
                        BindTarget(exit, targets.Items[i].Value, path.Append(i), from, i, null);
                    break;

                case WorkflowExitShape.Cases:
                    if (entry.Value is not YamlSequence cases)
                    {
                        Shape(null, entry.Value, path, from, $"'{exit.Key}' must be a list of {exit.Discriminator!.Key} and to.");
                        break;
                    }

                    // Each case is a mapping. Its keys are first checked against the exit's item
                    // spec, and then it is bound as a target with its case value. recordBound
                    // stops BindTarget from checking the same keys again against the generic
                    // target spec.
                    for (int i = 0; i < cases.Items.Length; i++)
                    {
                        YamlNode item = cases.Items[i].Value;
                        YamlPath itemPath = path.Append(i);

                        if (item is YamlScalar { IsAbsent: true }) continue;

                        if (item is not YamlMapping mapping)
                        {
                            Shape(null, item, itemPath, from, $"Each item of '{exit.Key}' must be a mapping ({string.Join(", ", exit.Item!.Keys)}).");
                            continue;
                        }

                        BindRecord(exit.Item!, mapping, itemPath, from);
                        BindTarget(exit, mapping, itemPath, from, i, CaseValue(exit.Discriminator!, mapping), recordBound: true);
                    }
                    break;
            }
        }

        /// <summary>The case value an item compares on; the literal's kind decides how an analyzer reads it.</summary>
        private static WorkflowCaseValue? CaseValue(WorkflowFieldSpec discriminator, YamlMapping item)
        {
            // There is no case value when the discriminator is missing, a placeholder or not a
            // scalar. BindTarget still adds the edge if the item has a 'to'.
            if (item.Get(discriminator.Key) is not YamlScalar { IsAbsent: false } scalar)
                return null;

            // Only Literal discriminators are classified from the scalar; any other kind is
            // compared as a string.
            WorkflowLiteralKind literal = discriminator.Kind == WorkflowFieldKind.Literal
                ? WorkflowValueGrammar.ClassifyLiteral(scalar)
                : WorkflowLiteralKind.String;

            return new(discriminator.Key, scalar.Value, literal);
        }

        private void BindTarget(WorkflowExitSpec exit, YamlNode value, YamlPath path, string from, int? index, WorkflowCaseValue? caseValue, bool recordBound = false)
        {
            // Index 2 of exit 'cases' gives the key 'cases[2]', while a single target keeps the
            // bare exit key.
            string exitKey = index is null ? exit.Key : string.Create(CultureInfo.InvariantCulture, $"{exit.Key}[{index}]");

            switch (value)
            {
                case YamlScalar { IsAbsent: true }:
                    return;

                case YamlScalar scalar:  // A node id, given bare.
                    // A bare id uses the same path for the edge and its target, has no label, is
                    // never a back edge and takes IsFailure from the exit. The id is recorded as
                    // written; nothing here checks that the node exists.
                    _edges.Add(new(from, scalar.Value, exitKey, exit.Key, index, path, path, scalar.Span, null, IsBack: false, exit.IsFailure, caseValue));
                    return;

                case YamlMapping target:
                    // Case items were already checked against the exit's item spec, so only plain
                    // targets are checked against the generic target spec.
                    if (!recordBound)
                        BindRecord(WorkflowNodeCatalog.Target, target, path, from);

                    if (target.Get("to") is YamlScalar { IsAbsent: false } to)
                    {
                        // back is true only for a plain true. A quoted "true", a missing key or
                        // any other value leaves a forward edge.
                        bool back = target.Get("back") is YamlScalar backScalar && IsPlainBoolean(backScalar) && backScalar.Value == "true";
                        _edges.Add(new(from, to.Value, exitKey, exit.Key, index, path, path.Append("to"), to.Span, Text(target, "label"), back, exit.IsFailure, caseValue));
                    }
                    else if (target.Get("to") is null or YamlScalar)
                    {
                        // Without a present scalar 'to' no edge is added. A missing or placeholder
                        // 'to' also reports this error.
                        Report(WorkflowDiagnosticSeverity.Error, "workflow.bad-target", $"The target of '{exitKey}' has no 'to': name the node it goes to.", from, path, target.Span);
                    }
                    break;

                default:
                    // A list as a target is a shape error. The doubled braces make the message
                    // show '{to, label, back}'.
                    Shape(null, value, path, from, $"'{exitKey}' must be a node id or {{to, label, back}}.");
                    break;
            }
        }

        private void BindLoop(YamlEntry entry, YamlPath path)
        {
            string id = entry.Key.Value;
            // Loops share the id set with nodes, so a loop named like a node is a duplicate. Loop
            // diagnostics carry no node id.
            CheckId(id, entry.Key.Span, path, "loop");

            // Starting from an empty body lets a placeholder or wrong-shaped loop still be added,
            // with no members and null fields.
            YamlMapping body = YamlMapping.Empty;
            switch (entry.Value)
            {
                case YamlMapping mapping:
                    body = mapping;
                    BindRecord(WorkflowNodeCatalog.Loop, mapping, path, null);
                    break;

                case YamlScalar { IsAbsent: true }:
                    break;  // A placeholder the skeleton wrote: nothing to bind.

                default:
                    Report(WorkflowDiagnosticSeverity.Error, "workflow.field-shape", $"Loop '{Shorten(id)}' must be a mapping (name, members, maxIterations, onLimit).", null, path, entry.Value.Span);
                    break;
            }

            // No diagnostic is added here. A quoted, non-numeric or out-of-bounds value just
            // leaves maxIterations null; with, say, a minimum of 1, maxIterations: 0 gives null.
            int? maxIterations = body.Get("maxIterations") is YamlScalar { IsPlain: true } bound && WorkflowValueGrammar.TryParseInteger(bound.Value, out int value) && InBounds(WorkflowNodeCatalog.Loop.Find("maxIterations")!, value) ? value : null;
            // Only present scalar members are kept as ids. Nested collections and placeholders in
            // the list are dropped, and a members value that is not a list gives an empty list.
            YamlSequence? members = body.Get("members") as YamlSequence;
            _loops.Add(new(id, Text(body, "name"),
                members is null ? ImmutableArray<string>.Empty
                    : members.Items.Select(i => i.Value).OfType<YamlScalar>().Where(s => !s.IsAbsent).Select(s => s.Value).ToImmutableArray(),
                maxIterations, Text(body, "onLimit"), path, entry.Key.Span));
        }

        private void BindPoint(YamlEntry entry, YamlPath path)
        {
            if (entry.Value is YamlScalar { IsAbsent: true })
                return;

            // Accepts exactly two plain whole numbers: [120, 40] stores (120, 40), while [120] or
            // ['120', 40] falls through to the warning.
            if (entry.Value is YamlSequence { Items.Length: 2 } pair
                && pair.Items[0].Value is YamlScalar { IsPlain: true } x && WorkflowValueGrammar.TryParseInteger(x.Value, out int px)
                && pair.Items[1].Value is YamlScalar { IsPlain: true } y && WorkflowValueGrammar.TryParseInteger(y.Value, out int py))
            {
                _layout[entry.Key.Value] = new WorkflowLayoutPoint(px, py);
                return;
            }

            // A bad position is only a warning and leaves no layout entry. The value's span is
            // used, or the key's span when the value has none.
            Report(WorkflowDiagnosticSeverity.Warning, "workflow.layout-value", $"The position of '{Shorten(entry.Key.Value)}' must be [x, y], two whole numbers; it is ignored.", null, path, entry.Value.Span ?? entry.Key.Span);
        }

        // ---- Shared checks -----------------------------------------------------

        private void CheckId(string id, YamlSpan? span, YamlPath path, string what = "node")
        {
            // Loop ids pass no node id, so their diagnostics are not attached to a node.
            string? nodeId = what == "node" ? id : null;

            // Shape is checked before reserved words, and at most one of the two is reported. The
            // duplicate check below runs regardless.
            if (!WorkflowValueGrammar.IsIdShaped(id))
                Report(WorkflowDiagnosticSeverity.Error, "workflow.bad-id", $"'{Shorten(id)}' is not a valid {what} id: start with a letter, then up to 31 letters, digits or '_'.", nodeId, path, span);
            else if (WorkflowValueGrammar.IsReservedId(id))
                Report(WorkflowDiagnosticSeverity.Error, "workflow.bad-id", $"'{id}' is a reserved word and cannot be a {what} id.", nodeId, path, span);

            // With 'Fetch' registered, a second 'Fetch' reports that the id is used twice, and
            // 'fetch' reports that it repeats 'Fetch'. Only the first spelling is stored, and ids
            // that failed the checks above are still registered.
            if (_ids.TryGetValue(id, out string? earlier))
                Report(WorkflowDiagnosticSeverity.Error, "workflow.duplicate-id", string.Equals(earlier, id, StringComparison.Ordinal) ? $"The id '{Shorten(id)}' is used twice; node and loop ids must be unique." : $"The id '{Shorten(id)}' repeats '{Shorten(earlier)}': node and loop ids must be unique, ignoring case.", nodeId, path, span);
            else
                _ids[id] = id;
        }

        private void CheckEnum(WorkflowFieldSpec field, YamlScalar scalar, YamlPath path, string? nodeId)
        {
            // Values match case-sensitively, so 'Daily' fails where 'daily' is listed. The field
            // decides whether a miss is an error or a warning, and the message lists every known
            // value.
            if (field.Values.Contains(scalar.Value, StringComparer.Ordinal))
                return;

            Report(field.UnknownValueIsError ? WorkflowDiagnosticSeverity.Error : WorkflowDiagnosticSeverity.Warning, "workflow.unknown-value", $"'{Shorten(scalar.Value)}' is not a known value of '{field.Key}': {string.Join(", ", field.Values)}.", nodeId, path, scalar.Span);
        }

        private void CheckInteger(WorkflowFieldSpec field, YamlScalar scalar, YamlPath path, string? nodeId)
        {
            // Three checks run in order, each stopping at the first failure: quoted, not a whole
            // number, out of bounds.
            if (!scalar.IsPlain)
            {
                Report(WorkflowDiagnosticSeverity.Error, "workflow.field-value", $"'{field.Key}' must be a whole number without quotes: a quoted value is text.", nodeId, path, scalar.Span);
                return;
            }

            if (!WorkflowValueGrammar.TryParseInteger(scalar.Value, out int value))
            {
                Report(WorkflowDiagnosticSeverity.Error, "workflow.field-value", $"'{field.Key}' must be a whole number.", nodeId, path, scalar.Span);
                return;
            }

            if (!InBounds(field, value))
            {
                // Builds the bounds phrase from whichever limits are set. A minimum of 1 and a
                // maximum of 10 give 'from 1 to 10'; a minimum of 1 alone gives '1 or more'.
                string bounds = (field.Minimum, field.Maximum) switch
                {
                    (int min, int max) => string.Create(CultureInfo.InvariantCulture, $"from {min} to {max}"),
                    (int min, null) => string.Create(CultureInfo.InvariantCulture, $"{min} or more"),
                    (null, int max) => string.Create(CultureInfo.InvariantCulture, $"{max} or less"),
                    _ => "",
                };
                Report(WorkflowDiagnosticSeverity.Error, "workflow.field-value", $"'{field.Key}' must be {bounds}.", nodeId, path, scalar.Span);
            }
        }

        /// <summary>Whether a number lies within a field's bounds.</summary>
        private static bool InBounds(WorkflowFieldSpec field, int value) =>
            (field.Minimum is not { } min || value >= min) && (field.Maximum is not { } max || value <= max);

        /// <summary>
        /// A '#' with no space before it becomes part of a value, so '2.0#beta' is a version '2.0#beta', but the same
        /// '#' after a space starts a comment and silently cuts a path down to '/srv/app'.
        /// </summary>
        private void CheckCommentTrap(YamlScalar scalar, YamlPath path, string? nodeId, string? trailingComment)
        {
            // Only a plain scalar read from the source with a comment after it gets the warning.
            // Quoted values and scalars of any other origin are skipped, and the value itself is
            // left as parsed.
            if (trailingComment is null || !scalar.IsPlain || scalar.Origin != YamlScalarOrigin.Source)
                return;

            Report(WorkflowDiagnosticSeverity.Warning, "workflow.comment-in-text",
                "Text after ' #' is read as a comment — put the value in quotes if it belongs to the text.", nodeId, path, scalar.Span);
        }

        private void UnknownKey(YamlEntry entry, YamlPath path, string? nodeId, string where)
        {
            // The key stays in the body as written. The warning names where it was found, such as
            // 'the top level' or a record's name.
            Report(WorkflowDiagnosticSeverity.Warning, "workflow.unknown-key", $"'{Shorten(entry.Key.Value)}' is not a key of {where}; it is kept as written.", nodeId, path, entry.Key.Span);
        }

        /// <summary>A shape error: the value has the wrong structure for the place it was written.</summary>
        private void Shape(WorkflowFieldSpec? field, YamlNode value, YamlPath path, string? nodeId, string? message = null)
        {
            // Structural fields report under workflow.structure. Everything else, including calls
            // with no field, reports under workflow.field-shape.
            bool structural = field is not null && field.IsStructural;

            // The default message depends on the field: scalar fields ask for one value, list
            // kinds for a list, and other fields for a mapping. With no field and no message the
            // text is generic, and What(value) names what was written.
            message ??= field switch
            {
                { IsScalar: true } => $"'{field.Key}' must be a single value, not a {What(value)}.",
                { Kind: WorkflowFieldKind.StringList or WorkflowFieldKind.EnumList or WorkflowFieldKind.NodeReferenceList or WorkflowFieldKind.RecordList } => $"'{field.Key}' must be a list, not a {What(value)}.",
                { } => $"'{field.Key}' must be a mapping of keys and values, not a {What(value)}.",
                _ => "This value has the wrong shape.",
            };

            // A text field written as a flow collection such as [draft] gets a hint to quote it,
            // since the brackets made YAML read a list.
            bool flow = field is { IsText: true } && value is YamlMapping { SourceStyle: YamlCollectionStyle.Flow } or YamlSequence { SourceStyle: YamlCollectionStyle.Flow };
            if (flow) message += " Put the value in quotes.";

            Report(WorkflowDiagnosticSeverity.Error, structural ? "workflow.structure" : "workflow.field-shape", message, nodeId, path, value.Span);
        }

        private void AddText(string? nodeId, YamlPath path, WorkflowTextKind kind, YamlScalar scalar)
        {
            // Texts outside a node, such as top-level and loop fields, are not collected, so they
            // add nothing to the data references.
            if (nodeId is not null)
                _texts.Add(new(nodeId, path, kind, scalar.Value, scalar.Span));
        }

        /// <summary>
        /// Every diagnostic goes through here, and nothing is deduplicated, so one value can carry
        /// several diagnostics.
        /// </summary>
        private void Report(WorkflowDiagnosticSeverity severity, string code, string message, string? nodeId, YamlPath path, YamlSpan? span) =>
            _diagnostics.Add(new(severity, code, message, nodeId, path, span));

        /// <summary>A boolean written plain, since every spelling but those two is text.</summary>
        private static bool IsPlainBoolean(YamlScalar scalar) =>
            scalar.IsPlain && scalar.Value is "true" or "false";

        /// <summary>
        /// Gives null for a missing key, a placeholder, a mapping or a list, so callers cannot tell
        /// these cases apart.
        /// </summary>
        private static string? Text(YamlMapping mapping, string key) =>
            mapping.Get(key) is YamlScalar { IsAbsent: false } scalar ? scalar.Value : null;

        /// <summary>
        /// Names the written structure for shape messages; anything that is not a mapping or list
        /// counts as a single value.
        /// </summary>
        private static string What(YamlNode value) => value switch { YamlMapping => "mapping", YamlSequence => "list", _ => "single value" };

        /// <summary>
        /// Gives the field name for messages: the last key of the path, or the whole path when the
        /// last segment has no key, and empty at the root.
        /// </summary>
        private static string Key(YamlPath path) => path.IsRoot ? "" : path.Last.Key ?? path.ToString();

        /// <summary>
        /// Cuts long text to its first 40 characters plus an ellipsis, so a 50-character id shows
        /// as 41 characters in the message.
        /// </summary>
        private static string Shorten(string text) => text.Length <= 40 ? text : text[..40] + "…";
    }
}
