namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Results of opening a workflow; Opened is the default zero value.
/// </summary>
public enum WorkflowOpenOutcome
{
    Opened, NotFound, Unreadable
}
