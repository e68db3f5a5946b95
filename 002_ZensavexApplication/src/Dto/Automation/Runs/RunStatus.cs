namespace Zensavex.Application.Dto.Automation.Runs;

public enum RunStatus
{
	/// <summary>
	/// Numeric values are explicit so persisted statuses survive reordering; Running is the default
	/// for an unset field.
	/// </summary>
	Running = 0,
	Waiting = 1,
	NeedsAnswer = 2,
	Paused = 3,
	Failed = 4,
	Completed = 5,
	Skipped = 6,
	Cancelled = 7
}
