namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// One listed workflow file's state on disk; <c>Ok</c> is a real entry, the rest are visible
/// non-entries.
/// </summary>
public enum WorkflowListState
{
    /// <summary>
    /// Only Ok is a real entry; every later member is a visible non-entry.
    /// </summary>
    Ok,

    Invalid,

    NewerSchema,

    BadName,

    Link,
}
