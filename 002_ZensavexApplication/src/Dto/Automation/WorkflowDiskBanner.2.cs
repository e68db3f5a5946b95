/*
 * Disk banner states; None is first, so it is the default.
 */
namespace Zensavex.Application.Dto.Automation;

public enum WorkflowDiskBanner
{
    None, ChangedOnDisk, ChangedOnDiskInvalid, Missing
}
