using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation;

namespace Zensavex.App.ViewModels;

public sealed record WorkflowSurfaceState(
    WorkflowGraph Graph,
    ImmutableHashSet<string> ErrorNodeIds,
    bool CanEdit,
    ImmutableArray<WorkflowDataLink> DataLinks)
{
    /// <summary>
    /// Starts empty so a state built only from graph, errors and links paints no run state without
    /// callers setting it.
    /// </summary>
    private readonly ImmutableDictionary<string, WorkflowNodeRunStatus> _nodeStatuses
        = ImmutableDictionary<string, WorkflowNodeRunStatus>.Empty;

    /// <summary>
    /// The per-node run rollup of an execution being painted on the canvas, keyed by node id. Layout and
    /// edit flows leave it empty — the at-rest surface paints no run state.
    /// </summary>
    public ImmutableDictionary<string, WorkflowNodeRunStatus> NodeStatuses
    {
        get => _nodeStatuses;
        // A null assigned through an initializer or with-expression becomes the empty map, so
        // readers never null-check NodeStatuses.
        init => _nodeStatuses = value ?? ImmutableDictionary<string, WorkflowNodeRunStatus>.Empty;
    }

    public static WorkflowSurfaceState From(WorkflowDocument document, bool canEdit)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Only error diagnostics tied to a node mark that node; warnings and document-level errors
        // leave every node unmarked, and duplicate ids collapse in the set.
        var errors = document.Diagnostics
            .Where(d => d.IsError && d.NodeId is not null)
            .Select(d => d.NodeId!)
            .ToImmutableHashSet(StringComparer.Ordinal);
        return new WorkflowSurfaceState(document.Graph, errors, canEdit, WorkflowDataLinks.Of(document.Graph));
    }
}
