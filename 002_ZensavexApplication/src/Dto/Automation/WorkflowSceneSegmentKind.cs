namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The kind of a path segment.
/// </summary>
public enum WorkflowSceneSegmentKind
{
    /// <summary>
    /// A straight line segment.
    /// </summary>
    Line,

    /// <summary>
    /// A quadratic segment (two points).
    /// </summary>
    Quadratic,

    /// <summary>
    /// A cubic segment (three points).
    /// </summary>
    Cubic,
}
