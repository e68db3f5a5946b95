namespace Zensavex.Application.Dto.Automation.Runs;

public enum WorkflowRunPhase
{
	/// <summary>
	/// Unreadable pairs with RunLocationState.Unreadable; numbers are pinned for persisted phases.
	/// </summary>
	Running = 0,
	WaitingForYou = 1,
	WaitingExternal = 2,
	Failed = 3,
	Completed = 4,
	Cancelled = 5,
	Unreadable = 6
}
