namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// What kind of change an edit makes.
/// </summary>
public enum WorkflowFormWrite
{
    Field,

    Preset,

    ConditionKind,

    Transition,

    /// <summary>
    /// None is last here, not first, so the default value is Field.
    /// </summary>
    None,
}
