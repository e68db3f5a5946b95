namespace Zensavex.Application.Dto.Automation.Runs;

public enum WorkflowRunStepKind
{
	/// <summary>
	/// Numeric values are explicit so stored step kinds are stable across reordering.
	/// </summary>
	Work = 0,
	Check = 1,
	PullRequest = 2,
	Review = 3,
	Decision = 4,
	Question = 5,
	Wait = 6,
	QaReturn = 7,
	Note = 8
}
