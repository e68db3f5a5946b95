namespace Zensavex.Application.Services.Automation.Layout;
using Zensavex.Application.Dto.Automation;

/// <summary>
/// A side-effect awaiting execution after a pure gesture reduce.
/// </summary>
public abstract record WorkflowGestureEffect
{
    /// <summary>
    /// The private constructor means only the nested records can derive from this type, so the set
    /// of effects is closed and a switch over them sees every case.
    /// </summary>
    private WorkflowGestureEffect()
    {
    }

    /// <summary>No side-effect.</summary>
    public sealed record None : WorkflowGestureEffect
    {
        /// <summary>Shared instance.</summary>
        public static None Instance { get; } = new None();
    }

    /// <summary>Pan the canvas by the given delta.</summary>
    /// <param name="Dx">Horizontal delta.</param>
    /// <param name="Dy">Vertical delta.</param>
    public sealed record Pan(double Dx, double Dy) : WorkflowGestureEffect;

    /// <summary>Apply a click hit.</summary>
    /// <param name="Hit">Element under the pointer.</param>
    /// <param name="Additive">Whether the selection is additive.</param>
    public sealed record Click(WorkflowHit Hit, bool Additive) : WorkflowGestureEffect;

    /// <summary>
    /// Cancel the current gesture.
    /// </summary>
    public sealed record Cancel : WorkflowGestureEffect
    {
        /// <summary>Shared instance.</summary>
        public static Cancel Instance { get; } = new Cancel();
    }

    /// <summary>
    /// Drag nodes.
    /// </summary>
    /// <param name="NodeId">Node under the pointer.</param>
    /// <param name="Dx">Horizontal delta.</param>
    /// <param name="Dy">Vertical delta.</param>
    public sealed record DragNodes(string? NodeId, double Dx, double Dy) : WorkflowGestureEffect;

    /// <summary>
    /// Drop nodes.
    /// </summary>
    /// <param name="NodeId">Node being dropped.</param>
    /// <param name="Dx">Final horizontal delta.</param>
    /// <param name="Dy">Final vertical delta.</param>
    public sealed record DropNodes(string NodeId, double Dx, double Dy) : WorkflowGestureEffect;

    /// <summary>
    /// Preview a connect drag from the named node.
    /// </summary>
    /// <param name="FromNodeId">Node the new edge will originate from.</param>
    /// <param name="Screen">Screen coordinate of the pointer.</param>
    public sealed record ConnectPreview(string FromNodeId, WorkflowPoint Screen) : WorkflowGestureEffect;

    /// <summary>
    /// Complete a connect drag at the drop point.
    /// </summary>
    /// <param name="FromNodeId">Source node id.</param>
    /// <param name="Screen">Screen coordinate of the drop point.</param>
    public sealed record ConnectDrop(string FromNodeId, WorkflowPoint Screen) : WorkflowGestureEffect;
}
