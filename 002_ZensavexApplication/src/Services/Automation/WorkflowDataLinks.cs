using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation
{
    /// <summary>
    /// The data references behind the canvas's edges, derived from the graph rather than declared as links a second
    /// time.
    /// </summary>
    /// <remarks>
    /// Each data reference between two known nodes becomes one link from the node it reads to the node that consumes
    /// it, labelled by the referenced path. Identical links collapse into one.
    /// </remarks>
    public static class WorkflowDataLinks
    {
        /// <summary>The reference that delivers a whole node's output rather than a field of it.</summary>
        public const string WholeOutput = "output";

        /// <summary>The links of an already-bound graph, in a stable order so successive refreshes can be compared or the
        /// visible subset kept.</summary>
        public static ImmutableArray<WorkflowDataLink> Of(WorkflowGraph graph)
        {
            ArgumentNullException.ThrowIfNull(graph);

            // With no references, no node set is built.
            if (graph.DataReferences.IsEmpty)
            {
                return ImmutableArray<WorkflowDataLink>.Empty;
            }

            // Endpoints must name a node of this graph, compared ordinally.
            var ids = new HashSet<string>(graph.Nodes.Select(n => n.Id), StringComparer.Ordinal);
            // The set collapses identical links through the link type's equality. Two references
            // from the same consumer to the same node and path give one edge.
            var links = new HashSet<WorkflowDataLink>();
            foreach (var reference in graph.DataReferences)
            {
                var from = reference.NodeId;
                var to = reference.ConsumerId;

                // A node reading its own output draws no edge.
                if (string.Equals(from, to, StringComparison.Ordinal) || !ids.Contains(from) || !ids.Contains(to))
                {
                    continue; // An unresolved reference has no endpoint to draw.
                }

                // Paths that label alike collapse too: "status" and "output.status" both become
                // "status" and so draw one link.
                links.Add(new WorkflowDataLink(from, to, LabelOf(reference.Reference.Path)));
            }

            // Set order is not stable, so the result is sorted ordinally by From, then To, then
            // Label.
            return links.OrderBy(l => l.From, StringComparer.Ordinal).ThenBy(l => l.To, StringComparer.Ordinal).ThenBy(l => l.Label, StringComparer.Ordinal).ToImmutableArray();
        }

        /// <summary>The short label a reference's path gets on a link.</summary>
        /// <remarks>
        /// Empty and <c>output</c> both mean the whole document, so they share a label; any other path is shown as
        /// written, less a leading <c>output.</c>.
        /// </remarks>
        public static string LabelOf(string path)
        {
            ArgumentNullException.ThrowIfNull(path);

            // Both "" and "output" map to "output".
            if (path.Length == 0 || string.Equals(path, WholeOutput, StringComparison.Ordinal))
            {
                return WholeOutput;
            }

            // A field of the output is labelled by the field alone; "output.output" and a bare "output." stay as written.
            return path.StartsWith("output.", StringComparison.Ordinal) && path.Length > "output.".Length && !string.Equals(path, "output.output", StringComparison.Ordinal)
                ? path[("output.".Length)..]
                : path;
        }
    }
}
