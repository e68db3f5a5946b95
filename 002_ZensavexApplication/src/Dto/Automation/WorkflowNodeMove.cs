namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// One node's new position in a drag-end batch (Section 8): only nodes whose
/// layout actually changed are included.
/// </summary>
/// <param name="X">New X.</param>
/// <param name="Y">New Y.</param>
public sealed record WorkflowNodeMove(string Id, double X, double Y);
