namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// What a form edit writes; the default value is Field, not None.
/// </summary>
public enum WorkflowFormWrite
{
    Field, Preset, ConditionKind, Transition, None
}
