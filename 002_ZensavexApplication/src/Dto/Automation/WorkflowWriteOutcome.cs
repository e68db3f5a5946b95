namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The result of an in-place save.
/// </summary>
public enum WorkflowWriteOutcome
{
    /// <summary>
    /// Written is the default value, so a failed write must be set explicitly.
    /// </summary>
    Written,

    Exists,

    BadId,

    Conflict,

    Missing,

    NewerSchema,

    Link,

    Failed,
}
