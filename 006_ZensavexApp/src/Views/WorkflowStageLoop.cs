using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// A retry loop in a workflow's stage flow: the row and the backward outcome it leaves from,
/// the stages it runs from and back to, and the lane its bracket is drawn in.
/// </summary>
internal sealed record WorkflowStageLoop(
	WorkflowStageRowViewModel Row,
	WorkflowStageOutcomeViewModel Outcome,
	int From,
	int To,
	int Lane);
