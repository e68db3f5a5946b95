namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The result of opening a saved copy for editing.
/// </summary>
public enum WorkflowOpenOutcome
{
    /// <summary>
    /// Opened is the default value, so a failure must be set explicitly.
    /// </summary>
    Opened,

    NotFound,

    Unreadable,
}
