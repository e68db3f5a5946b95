/*
 * Transition kinds: flow, loop back or failure path; Flow is the default.
 */
namespace Zensavex.Application.Dto.Automation;

public enum WorkflowTransitionKind
{
    Flow, LoopBack, FailurePath
}
