using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation;

/// <summary>The places a workflow file names a node.</summary>
/// <remarks>
/// Edges name the node they lead to; cards and loops name nodes in the
/// fields their specs mark as node references, node-reference lists, and
/// records that hold either. This reads the specs' field layouts in place
/// of a private copy of them.
/// </remarks>
internal static class WorkflowNodeReferences
{
    /// <summary>Every place a scalar names a node, with the path of the whole field.</summary>
    public static IEnumerable<(YamlPath Path, string Node)> Scalars(WorkflowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The edge wires.
        foreach (WorkflowEdge edge in document.Graph.Edges)
        {
            // The path is the edge's To field, so a rename can rewrite the wire where it sits.
            yield return (edge.ToPath, edge.To);
        }

        // Cards' nodes: every field and policy field the card's spec
        // declares. A card without a spec names nothing.
        foreach (WorkflowNode node in document.Graph.Nodes)
        {
            WorkflowNodeTypeSpec? spec = node.Spec;
            if (spec is null)
            {
                // A node of an unknown type has no field layout, so its fields cannot be read as
                // references.
                continue;
            }

            foreach ((YamlPath path, string name) in InFields(
                         spec.Fields.Concat(spec.PolicyFields),
                         node.Mapping,
                         node.Path))
            {
                yield return (path, name);
            }
        }

        // Loops: every field the loop spec declares, under loops.<key>.
        YamlMapping? loops = document.Tree.Root.Get("loops") as YamlMapping;
        if (loops is not null)
        {
            foreach (YamlEntry entry in loops.Entries)
            {
                // A loop entry that is not a mapping has no fields and is skipped.
                if (entry.Value is YamlMapping loop)
                {
                    foreach ((YamlPath path, string name) in InFields(
                                 WorkflowNodeCatalog.Loop.AllFields,
                                 loop,
                                 YamlPath.Of("loops", entry.Key.Value)))
                    {
                        yield return (path, name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every key a document gives a node: the keys of the nodes mapping and
    /// of layout.nodes.
    /// </summary>
    public static IEnumerable<string> Keys(WorkflowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        YamlMapping? nodes = document.Tree.Root.Get("nodes") as YamlMapping;
        if (nodes is not null)
        {
            // A key that is under both nodes and layout.nodes is yielded twice, so callers that
            // need distinct keys must remove repeats.
            foreach (YamlEntry entry in nodes.Entries)
            {
                yield return entry.Key.Value;
            }
        }

        // A laid-out node's box names its key as much as the node does.
        YamlMapping? positions = LayoutNodes(document.Tree.Root);
        if (positions is not null)
        {
            foreach (YamlEntry entry in positions.Entries)
            {
                yield return entry.Key.Value;
            }
        }
    }

    /// <summary>layout.nodes, when the document has it as a mapping.</summary>
    public static YamlMapping? LayoutNodes(YamlMapping root)
    {
        YamlMapping? layout = root.Get("layout") as YamlMapping;
        // A layout or nodes value that is not a mapping gives null, as if it were missing.
        YamlMapping? nodes = layout?.Get("nodes") as YamlMapping;
        return nodes;
    }

    /// <summary>
    /// Reads the node-naming scalars of a mapping from a field layout:
    /// node references, node-reference lists, and the sub-fields of records
    /// and record lists — at every depth, each sub-field's own path appended
    /// along the way. Malformed forms address nothing.
    /// </summary>
    private static IEnumerable<(YamlPath Path, string Node)> InFields(
        IEnumerable<WorkflowFieldSpec> fields, YamlMapping mapping, YamlPath path)
    {
        foreach (WorkflowFieldSpec field in fields)
        {
            YamlNode? value = mapping.Get(field.Key);
            if (value is null)
            {
                continue;
            }

            // Paths name the whole field. A list item's path adds its index, for example
            // nodes.a.targets.2.
            YamlPath fieldPath = path.Append(field.Key);
            switch (value)
            {
                // Absent scalars, such as an empty value, name no node and are skipped.
                case YamlScalar scalar when !scalar.IsAbsent:
                    // A scalar is a reference only in a node-reference field.
                    if (field.Kind == WorkflowFieldKind.NodeReference)
                    {
                        yield return (fieldPath, scalar.Value);
                    }

                    break;
                // A node-reference list names a node with each present scalar.
                case YamlSequence ids when field.Kind == WorkflowFieldKind.NodeReferenceList:
                    for (int i = 0; i < ids.Items.Length; i++)
                    {
                        // Items that are not scalars, or are absent, are skipped, but the indexes
                        // of the rest stay those of their place in the list.
                        if (ids.Items[i].Value is YamlScalar item && !item.IsAbsent)
                        {
                            yield return (fieldPath.Append(i), item.Value);
                        }
                    }

                    break;
                // A record's sub-fields are addressed where they sit.
                case YamlMapping sub when field != null
                                          && field.Kind == WorkflowFieldKind.Record:
                    WorkflowRecordSpec? placed = field.Record;
                    if (placed == null)
                    {
                        break;
                    }

                    // The recursion has no depth limit of its own; it goes as deep as the record
                    // specs nest.
                    foreach ((YamlPath subPath, string name) in InFields(
                                 placed.AllFields, sub, fieldPath))
                    {
                        yield return (subPath, name);
                    }

                    break;
                // Any sequence reaches this case, except a node-reference list. Items that are not
                // mappings are skipped, and a field with neither record spec nor list form gives
                // nothing.
                case YamlSequence records:
                    // Any other list is read as records: a record list's own
                    // record spec, or the field's list form.
                    WorkflowRecordSpec? spec = field.Kind == WorkflowFieldKind.RecordList
                        ? field.Record
                        : field.ListForm;
                    if (spec != null)
                    {
                        for (int i = 0; i < records.Items.Length; i++)
                        {
                            if (records.Items[i].Value is YamlMapping item)
                            {
                                foreach ((YamlPath itemPath, string name) in InFields(
                                             spec.AllFields, item, fieldPath.Append(i)))
                                {
                                    yield return (itemPath, name);
                                }
                            }
                        }
                    }

                    break;
            }
        }
    }
}
