namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The result of a save.
/// </summary>
public enum WorkflowSaveOutcome
{
    /// <summary>
    /// Saved is the default value, so a failed save must be set explicitly.
    /// </summary>
    Saved,

    NoChange,

    InvalidText,

    Conflict,

    Missing,

    ReadOnly,

    CannotWrite,

    NameTaken,

    Failed,

    Busy,
}
