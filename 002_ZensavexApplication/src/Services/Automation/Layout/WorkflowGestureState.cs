namespace Zensavex.Application.Services.Automation.Layout;

// The pointer gesture the workflow canvas is in the middle of.
public enum WorkflowGestureState
{
    /// <summary>
    /// The resting state a gesture always ends in.
    /// </summary>
    Idle,
    Pressed,
    /// <summary>
    /// Pressed becomes one of these once the pointer moves.
    /// </summary>
    Panning,
    Ignoring,
    DraggingNodes,
    Connecting,
}
