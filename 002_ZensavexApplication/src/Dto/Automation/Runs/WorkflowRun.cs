namespace Zensavex.Application.Dto.Automation.Runs;

public enum WorkflowNodeRunStatus
{
	/// <summary>
	/// Pending is the zero value, so an unset node status reads as not yet started.
	/// </summary>
	Pending = 0,
	Active = 1,
	Waiting = 2,
	Done = 3,
	Failed = 4,
	Skipped = 5
}

public enum WorkflowRunLinkKind
{
	/// <summary>
	/// Numeric values are pinned so stored link kinds keep their meaning if members are added.
	/// </summary>
	Ticket = 0,
	PullRequest = 1,
	TelegramTopic = 2
}
