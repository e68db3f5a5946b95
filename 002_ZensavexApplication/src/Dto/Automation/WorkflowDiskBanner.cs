namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// What the authoring surface's banner says about what is on disk right now.
/// </summary>
public enum WorkflowDiskBanner
{
    /// <summary>
    /// None is first, so a default value shows no banner.
    /// </summary>
    None,

    ChangedOnDisk,

    ChangedOnDiskInvalid,

    Missing,
}
