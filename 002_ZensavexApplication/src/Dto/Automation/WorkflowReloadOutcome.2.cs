namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Results of reloading a workflow; Reloaded is the default zero value.
/// </summary>
public enum WorkflowReloadOutcome
{
    Reloaded, Missing, Unreadable, Busy
}
