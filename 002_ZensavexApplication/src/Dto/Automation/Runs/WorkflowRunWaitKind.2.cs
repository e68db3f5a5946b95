/*
 * What a run is waiting on, from your answer to an event.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public enum WorkflowRunWaitKind
{
    YourAnswer = 0,
    ExternalReply = 1,
    Review = 2,
    Ci = 3,
    Merge = 4,
    Qa = 5,
    Deploy = 6,
    Event = 7
}
