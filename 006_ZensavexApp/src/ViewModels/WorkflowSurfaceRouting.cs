using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The graph-first surface package routed to the visible canvas surface.
/// <see cref="ErrorNodeIds"/> folds the error diagnostics into one node set,
/// ordinal and materialized once at projection.
/// </summary>
public sealed record WorkflowSurfaceState(
    WorkflowGraph Graph,
    ImmutableHashSet<string> ErrorNodeIds,
    bool CanEdit,
    ImmutableArray<WorkflowDataLink> DataLinks)
{
    /// <summary>Overlay statuses by node id; empty by default, never null.</summary>
    public ImmutableDictionary<string, WorkflowNodeRunStatus> NodeStatuses
    {
        // The setter turns null into the empty dictionary, so readers never need a null check.
        get;
        init => field = value ?? ImmutableDictionary<string, WorkflowNodeRunStatus>.Empty;
    } = ImmutableDictionary<string, WorkflowNodeRunStatus>.Empty;

    /// <summary>
    /// Builds the package straight from a document: error diagnostics folded
    /// into the ids set, data links recomputed once.
    /// </summary>
    public static WorkflowSurfaceState From(WorkflowDocument document, bool canEdit)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Only error diagnostics tied to a node are kept; errors with no node id leave no mark on
        // the canvas.
        ImmutableHashSet<string> errors = document.Diagnostics
            .Where(d => d.IsError && d.NodeId is not null)
            .Select(d => d.NodeId!)
            .ToImmutableHashSet(StringComparer.Ordinal);
        // Data links are computed from the same graph here, so they always match the Graph in the
        // package.
        return new WorkflowSurfaceState(
            document.Graph, errors, canEdit, WorkflowDataLinks.Of(document.Graph));
    }
}
