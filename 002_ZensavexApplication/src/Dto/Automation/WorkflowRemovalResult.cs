namespace Zensavex.Application.Dto.Automation;

/// <summary>The outcome of removing the 'Current workflow' file from disk.</summary>
/// <param name="Outcome">What happened.</param>
/// <param name="TrashedPath">The relative path within the trash folder the file was moved to. Null unless
/// <see cref="WorkflowRemovalOutcome.Trashed"/>. It is surfaced so "Undo trash" and the success notification
/// can both say where the file now lives.</param>
/// <param name="Reason">The refusal reason for a <see cref="WorkflowRemovalOutcome.Refused"/> outcome. The host
/// shows this. null in every other state.</param>
public sealed record WorkflowRemovalResult(
    WorkflowRemovalOutcome Outcome,
    string? TrashedPath = null,
    string? Reason = null)
{
    /// <summary>True when the file no longer exists where it was: it was trashed, or it had already gone.</summary>
    public bool IsRemoved => Outcome is WorkflowRemovalOutcome.Trashed or WorkflowRemovalOutcome.Missing;
}
