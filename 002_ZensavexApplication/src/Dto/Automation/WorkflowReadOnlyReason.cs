namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Why a listed row opens read-only rather than as an entry.
/// </summary>
public enum WorkflowReadOnlyReason
{
    /// <summary>
    /// None means the row is not read-only; it is also the default.
    /// </summary>
    None,

    NewerSchema,

    Link,

    TooLarge,

    NotUtf8,
}
