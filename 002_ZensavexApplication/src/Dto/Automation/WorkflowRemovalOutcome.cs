namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The result of a trash request.
/// </summary>
public enum WorkflowRemovalOutcome
{
    /// <summary>
    /// Trashed is the default value, so a failure must be set explicitly.
    /// </summary>
    Trashed,

    Missing,

    NoTrashOnVolume,

    Link,

    Failed,
}
