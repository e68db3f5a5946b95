namespace Zensavex.Application.Dto.Automation;

// What a write turned into.
public sealed record WorkflowWriteResult(
	WorkflowWriteOutcome Outcome,
	WorkflowFileStamp? Stamp = null)
{
	/// <summary>
	/// True only for Written; any other outcome counts as not written, even when a Stamp is
	/// present.
	/// </summary>
	public bool IsWritten => Outcome == WorkflowWriteOutcome.Written;
}
