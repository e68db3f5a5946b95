namespace Zensavex.App.ViewModels;

/// <summary>
/// One kind of graph surface a workflow can be shown on: it makes the surface's view model over
/// the host the editor, the run page or the setup diagram hands it.
/// </summary>
public sealed class WorkflowSurfaceKind(string id, Func<WorkflowSurfaceHost, WorkflowSurfaceViewModel> create)
{
    /// <summary>The kind's stable name.</summary>
    public string Id { get; } = id;

    /// <summary>Makes the surface's view model; edits route through <paramref name="host"/>.</summary>
    public WorkflowSurfaceViewModel CreateViewModel(WorkflowSurfaceHost host) => create(host);

    /// <summary>The canvas: nodes and edges laid out as a graph.</summary>
    public static WorkflowSurfaceKind Canvas { get; } = new("canvas", host => new WorkflowCanvasViewModel(host));
}

/// <summary>
/// The surfaces the app offers, and which one a caller gets. Only the canvas is registered, so
/// every caller resolves to it.
/// </summary>
public sealed class WorkflowSurfaces(IReadOnlyList<WorkflowSurfaceKind> kinds)
{
    /// <summary>The app's surfaces: the canvas.</summary>
    public static WorkflowSurfaces Default { get; } = new([WorkflowSurfaceKind.Canvas]);

    /// <summary>The surface registered under <paramref name="language"/>, else the first one.</summary>
    public WorkflowSurfaceKind Resolve(string? language) =>
        kinds.FirstOrDefault(k => string.Equals(k.Id, language, StringComparison.Ordinal)) ?? kinds[0];
}

/// <summary>A copy the Save as dialog wrote: its new workflow id and its name.</summary>
public sealed record WorkflowCopySaved(string Id, string Name);
