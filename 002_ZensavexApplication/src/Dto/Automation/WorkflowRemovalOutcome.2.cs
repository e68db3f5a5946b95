namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Results of removing a workflow; Trashed is the default zero value.
/// </summary>
public enum WorkflowRemovalOutcome
{
    Trashed, Missing, NoTrashOnVolume, Link, Failed
}
