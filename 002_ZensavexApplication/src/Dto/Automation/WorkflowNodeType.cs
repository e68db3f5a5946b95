namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The type of a workflow node; a type the contract does not list is carried through as
/// <c>Unknown</c>.
/// </summary>
public enum WorkflowNodeType
{
    /// <summary>
    /// Unknown is first, so the default value and any unlisted type both map here and are carried
    /// through unchanged.
    /// </summary>
    Unknown,

    Trigger,

    Agent,

    Router,

    Action,

    Condition,

    Switch,

    Parallel,

    Join,

    Human,

    Wait,

    ReadEvents,

    Delay,

    Variables,

    Memory,

    Artifacts,

    End,
}
