namespace Zensavex.Application.Dto.Automation;

/// <summary>The outcome of a designer save.</summary>
/// <param name="Outcome">What happened.</param>
/// <param name="DiskStamp">The file's new identity, when it was written.</param>
/// <param name="TextError">What was wrong with the text, when the save was refused because it could
/// not be written faithfully.</param>
public sealed record WorkflowSaveResult(
    WorkflowSaveOutcome Outcome,
    WorkflowFileStamp? DiskStamp = null,
    WorkflowTextError? TextError = null)
{
    /// <summary>True when the designer's copy is now on disk. A refusal, conflict or no-op means it is not, so the
    /// distinct outcome to read inside a multi-step operation.</summary>
    public bool IsSaved => Outcome == WorkflowSaveOutcome.Saved;
}
