namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The kind of a workflow transition.
/// </summary>
public enum WorkflowTransitionKind
{
    /// <summary>
    /// Flow is the default kind of transition.
    /// </summary>
    Flow,

    LoopBack,

    FailurePath,
}
