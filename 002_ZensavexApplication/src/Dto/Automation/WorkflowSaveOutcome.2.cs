namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Results of saving a workflow; Saved is the default zero value.
/// </summary>
public enum WorkflowSaveOutcome
{
    Saved, NoChange, InvalidText, Conflict, Missing, ReadOnly, CannotWrite, NameTaken, Failed, Busy
}
