/*
 * Results of checking a workflow file on disk; Skipped is the default.
 */
namespace Zensavex.Application.Dto.Automation;

public enum WorkflowDiskCheckOutcome
{
    Skipped, Unchanged, Unstable, Reloaded, ChangedOnDisk, ChangedOnDiskInvalid, Missing, Unreadable
}
