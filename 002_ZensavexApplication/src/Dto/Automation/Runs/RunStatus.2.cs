/*
 * Run statuses with explicit integer values, running through cancelled.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public enum RunStatus
{
    Running = 0, Waiting = 1, NeedsAnswer = 2, Paused = 3, Failed = 4, Completed = 5, Skipped = 6, Cancelled = 7
}
