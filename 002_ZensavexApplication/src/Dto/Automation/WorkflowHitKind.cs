namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// What a canvas hit resolved to.
/// </summary>
public enum WorkflowHitKind
{
    /// <summary>
    /// None is first, so a default hit resolves to nothing.
    /// </summary>
    None,

    Node,

    Edge,

    Loop,

    Port,
}
