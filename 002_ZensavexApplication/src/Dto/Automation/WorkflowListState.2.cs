namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Workflow list entry states; Ok is zero, the default.
/// </summary>
public enum WorkflowListState
{
    Ok, Invalid, NewerSchema, BadName, Link
}
