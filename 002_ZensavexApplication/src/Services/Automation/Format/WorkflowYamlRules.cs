using System;
using System.Collections.Immutable;
using System.Linq;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// The workflow rule set: entries keep their order, every scalar is verbatim,
/// sequences of scalars, a run's origin and node mappings with a <c>to</c> are
/// written inline, and top-level sections and nodes are set off by an empty line.
/// </summary>
public class WorkflowYamlRules : YamlWriteRules
{
    public static WorkflowYamlRules Instance { get; } = new WorkflowYamlRules();

    /// <summary>
    /// Keys under these maps belong to the user, so a "to" entry there is data and does not force
    /// inline layout.
    /// </summary>
    private static readonly string[] UserKeyedMaps = ["with", "output", "fields", "choices", "values"];

    /// <summary>Entries are written in the order the mapping holds them.</summary>
    public override ImmutableArray<YamlEntry> OrderEntries(YamlPath path, YamlMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);

        return mapping.Entries;
    }

    public override YamlFieldKind KindOf(YamlPath path, YamlScalar scalar) => YamlFieldKind.Verbatim;

    public override bool WantsFlow(YamlPath path, YamlNode node)
    {
        ArgumentNullException.ThrowIfNull(path);

        return node switch
        {
            YamlSequence sequence => sequence.Items.All(i => i.Value is YamlScalar),
            // A run's origin, and a mapping with a "to" entry unless it sits inside a user-keyed map.
            YamlMapping mapping => path.Is("origin") || (mapping.ContainsKey("to") && !InUserKeyedMap(path)),
            _ => false,
        };
    }

    // Whether the path runs through one of a node's user-keyed maps, below "nodes".
    private static bool InUserKeyedMap(YamlPath path) =>
        path.Depth >= 3 && path[0].Key == "nodes"
            && (from i in Enumerable.Range(2, path.Depth - 2) let key = path[i].Key where key is not null select key).Any(key => UserKeyedMaps.Contains(key, StringComparer.Ordinal));

    // The "nodes", "loops" and "layout" sections, and each node keyed under "nodes",
    // are set off by one empty line; nothing deeper is.
    public override bool BlankLineBefore(YamlPath path)
    {
        ArgumentNullException.ThrowIfNull(path);

        return path.Depth switch
        {
            1 => path[0].Key is "nodes" or "loops" or "layout",
            2 => path[0].Key is "nodes" && path[1].IsKey,
            _ => false,
        };
    }

    public override int MaxLineLength => 100;
}
