namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The result of an explicit reload.
/// </summary>
public enum WorkflowReloadOutcome
{
    /// <summary>
    /// Reloaded is the default value, so a failed reload must be set explicitly.
    /// </summary>
    Reloaded,

    Missing,

    Unreadable,

    Busy,
}
