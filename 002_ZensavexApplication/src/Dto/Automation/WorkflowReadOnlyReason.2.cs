namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Why a workflow is read-only; None is the default zero value.
/// </summary>
public enum WorkflowReadOnlyReason
{
    None, NewerSchema, Link, TooLarge, NotUtf8
}
