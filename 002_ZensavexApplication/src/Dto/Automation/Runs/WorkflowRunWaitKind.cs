namespace Zensavex.Application.Dto.Automation.Runs;

public enum WorkflowRunWaitKind
{
	/// <summary>
	/// Pinned numbers keep persisted wait kinds stable; YourAnswer is the zero default.
	/// </summary>
	YourAnswer = 0,
	ExternalReply = 1,
	Review = 2,
	Ci = 3,
	Merge = 4,
	Qa = 5,
	Deploy = 6,
	Event = 7
}
