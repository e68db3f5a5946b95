/*
 * Who produced a run step: agent, Zensavex or user.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public enum WorkflowRunStepOrigin
{
    Agent = 0,
    Zensavex = 1,
    User = 2
}
