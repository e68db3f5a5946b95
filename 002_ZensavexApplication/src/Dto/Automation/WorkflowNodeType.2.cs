namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Workflow node types; Unknown is zero, so an unset value reads as Unknown.
/// </summary>
public enum WorkflowNodeType
{
    Unknown, Trigger, Agent, Router, Action, Condition, Switch, Parallel, Join, Human, Wait,
    ReadEvents, Delay, Variables, Memory, Artifacts, End
}
