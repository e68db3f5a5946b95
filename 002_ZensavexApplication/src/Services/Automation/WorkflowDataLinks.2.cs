using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation;

/// <summary>Derives the data links a workflow's canvas draws: one per distinct producer → consumer → label triple taken from the graph's data references. Pure: no IO, no randomness; a graph without data references yields none.</summary>
public static class WorkflowDataLinks
{
    /// <summary>The data-link label that means "the producer sent its whole output".</summary>
    public const string WholeOutput = "output";

    /// <summary>Every data arrow <paramref name="graph"/> implies, each once, in stable (producer, consumer, label) order. The empty set for a graph without data references.</summary>
    /// <remarks>References that dangle (name a step that is not there) or lead nowhere (a step to itself) are left out.</remarks>
    public static ImmutableArray<WorkflowDataLink> Of(WorkflowGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        if (graph.DataReferences.IsEmpty)
            return [];

        // Ordinal matching, so node ids that differ only in case are distinct steps and a
        // reference has to name its producer exactly.
        var known = new HashSet<string>(graph.Nodes.Select(n => n.Id), StringComparer.Ordinal);
        // A set, so several references from one producer to one consumer reading the same path
        // collapse into a single arrow.
        var links = new HashSet<WorkflowDataLink>();
        foreach (var from in graph.DataReferences)
        {
            string producer = from.NodeId;
            string consumer = from.ConsumerId;
            // Self-references and references to ids missing from the graph's nodes are dropped
            // rather than reported.
            if (string.Equals(producer, consumer, StringComparison.Ordinal) || !known.Contains(producer) || !known.Contains(consumer))
                continue;
            links.Add(new WorkflowDataLink(producer, consumer, LabelOf(from.Reference.Path)));
        }
        // Sorting by producer, then consumer, then label, all ordinal, gives the same array for
        // the same graph whatever order the references come in.
        return [.. links.OrderBy(l => l.From, StringComparer.Ordinal).ThenBy(l => l.To, StringComparer.Ordinal).ThenBy(l => l.Label, StringComparer.Ordinal)];
    }

    /// <summary>The arrow caption a reference's <paramref name="path"/> reads as: the producer's whole output (`output`) when the path is empty or `output`;
    /// the path without its leading `output.` when it names a property (`output.messages` → `messages`), except `output.output`, which is kept as written; any other path unchanged.</summary>
    public static string LabelOf(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (path.Length == 0 || string.Equals(path, WholeOutput, StringComparison.Ordinal))
            return WholeOutput;
        const string prefix = WholeOutput + ".";
        // "output." alone keeps its text because nothing follows the prefix; "output.output" is
        // kept whole so it never reads as the bare whole-output label.
        return path.StartsWith(prefix, StringComparison.Ordinal) && path.Length > prefix.Length && !string.Equals(path, prefix + WholeOutput, StringComparison.Ordinal)
            ? path[prefix.Length..]
            : path;
    }
}
