/*
 * Run phases from running to cancelled, plus an Unreadable value.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public enum WorkflowRunPhase
{
    Running = 0,
    WaitingForYou = 1,
    WaitingExternal = 2,
    Failed = 3,
    Completed = 4,
    Cancelled = 5,
    Unreadable = 6
}
