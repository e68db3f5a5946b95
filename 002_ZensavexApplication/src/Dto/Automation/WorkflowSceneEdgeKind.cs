namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The kind word a canvas edge carries.
/// </summary>
public enum WorkflowSceneEdgeKind
{
    /// <summary>
    /// Flow is the default kind of edge.
    /// </summary>
    Flow,

    Back,

    Failure,
}
