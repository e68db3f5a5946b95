namespace Zensavex.Application.Dto.Automation.Runs;

public enum WorkflowRunStepOrigin
{
	/// <summary>
	/// Zensavex marks steps the app itself recorded, distinct from agent and user steps.
	/// </summary>
	Agent = 0,
	Zensavex = 1,
	User = 2
}
