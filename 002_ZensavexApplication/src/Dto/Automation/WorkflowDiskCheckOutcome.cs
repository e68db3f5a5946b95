namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The result of a pre-run check of the workflow file on disk.
/// </summary>
public enum WorkflowDiskCheckOutcome
{
    /// <summary>
    /// Skipped is the default value, since it is the first member.
    /// </summary>
    Skipped,

    Unchanged,

    Unstable,

    Reloaded,

    ChangedOnDisk,

    ChangedOnDiskInvalid,

    Missing,

    Unreadable,
}
