/*
 * Execution statuses, pending through cancelled, with fixed explicit integer values.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public enum ExecutionStatus
{
    Pending = 0, Running = 1, Waiting = 2, NeedsAnswer = 3, HandedOff = 4, Succeeded = 5, Failed = 6, Skipped = 7, Cancelled = 8
}
