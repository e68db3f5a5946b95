/*
 * Immutable hit-test result whose factories set only the field that matches the kind and leave the
 * others null.
 */
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Dto.Automation;

// A hit test result over the graph model.
public sealed record WorkflowHit(
	WorkflowHitKind Kind,
	string? NodeId,
	WorkflowEdge? Edge,
	string? LoopId)
{
	public static WorkflowHit None { get; } = new(WorkflowHitKind.None, null, null, null);

	public static WorkflowHit ForNode(string id) => new(WorkflowHitKind.Node, id, null, null);

	public static WorkflowHit ForEdge(WorkflowEdge edge) =>
		new(WorkflowHitKind.Edge, null, edge, null);

	public static WorkflowHit ForLoop(string id) => new(WorkflowHitKind.Loop, null, null, id);

	/// <summary>
	/// A port hit reuses NodeId to hold the port id, so check Kind before reading NodeId.
	/// </summary>
	public static WorkflowHit ForPort(string id) => new(WorkflowHitKind.Port, id, null, null);
}
