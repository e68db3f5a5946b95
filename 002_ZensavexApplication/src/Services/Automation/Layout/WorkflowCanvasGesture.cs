using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Layout;

/// <summary>Turns canvas pointer input into effects — a drag pans, a toggle selects, an outgoing port connects, a node dragged in edit mode moves.</summary>
/// <remarks>
/// <para>The stage - dragging a node, panning the canvas, toggling a selection - lives in here, where it can be tested without a pointer.</para>
/// </remarks>
public sealed class WorkflowCanvasGesture
{
    /// <summary>How far a press goes before it is a drag rather than a click.</summary>
    public const double DragThreshold = 3;

    private WorkflowPoint _pressedAt;
    private WorkflowPoint _last;
    private bool _additive;
    private bool _editable;
    private WorkflowHit _hit = WorkflowHit.None;

    /// <summary>The state the gesture is in.</summary>
    public WorkflowGestureState State { get; private set; } = WorkflowGestureState.Idle;

    /// <summary>What the press landed on while a gesture is under way; <see cref="WorkflowHit.None"/> otherwise.</summary>
    public WorkflowHit PressedHit => IsUnderWay ? _hit : WorkflowHit.None;

    private bool IsUnderWay => State is WorkflowGestureState.Pressed or WorkflowGestureState.Panning or WorkflowGestureState.DraggingNodes or WorkflowGestureState.Connecting;

    private bool IsEditing => State is WorkflowGestureState.DraggingNodes or WorkflowGestureState.Connecting;

    /// <summary>A press, on whatever was under the pointer.</summary>
    /// <param name="screen">Where the pointer went down, in canvas points.</param>
    /// <param name="hit">The node and slot under it.</param>
    /// <param name="additive">The pointer held the modifier that widens the selection.</param>
    /// <param name="primaryButton">The press began with the left button; a press that began with another is ignored outright, so right-clicking a node never selects it.</param>
    /// <param name="editable">Edit mode is on, so a node under the pointer drags to move instead of leaving the canvas panning.</param>
    public WorkflowGestureEffect Press(WorkflowPoint screen, WorkflowHit hit, bool additive, bool primaryButton, bool editable = false)
    {
        ArgumentNullException.ThrowIfNull(hit);
        if (!primaryButton)
        {
            // No cancel either: the gesture already in progress is left as it is.
            return WorkflowGestureEffect.None.Instance;
        }

        // A press that strands an unfinished drag settles it as abandoned rather than leaving it to answer a later release — but a press that finds no gesture under way has nothing to settle.
        var effect = IsEditing ? (WorkflowGestureEffect)WorkflowGestureEffect.Cancel.Instance : WorkflowGestureEffect.None.Instance;
        _pressedAt = _last = screen;
        // Out of edit mode a port press is recorded as a press on its node, so the press can only
        // pan or click, never start a connection.
        _hit = !editable && hit is { Kind: WorkflowHitKind.Port, NodeId: { } node } ? WorkflowHit.ForNode(node) : hit;
        _additive = additive;
        _editable = editable;
        State = WorkflowGestureState.Pressed;
        return effect;
    }

    /// <summary>A move past the pressed point.</summary>
    /// <param name="screen">Where the pointer is.</param>
    public WorkflowGestureEffect Move(WorkflowPoint screen)
    {
        switch (State)
        {
            case WorkflowGestureState.Pressed:
                // A move that stays within DragThreshold of the press, for example 2 points away,
                // keeps the press a click.
                if (screen.DistanceTo(_pressedAt) <= DragThreshold)
                {
                    return WorkflowGestureEffect.None.Instance;
                }

                // Only edit mode turns a press on a node into a move; outside it the same press
                // falls through to panning.
                if (_editable && _hit is { Kind: WorkflowHitKind.Node, NodeId: { } draggedNode })
                {
                    State = WorkflowGestureState.DraggingNodes;
                    // Drag offsets are measured from the press, not the last move, so each effect
                    // carries the whole offset so far rather than a step.
                    return new WorkflowGestureEffect.DragNodes(draggedNode, screen.X - _pressedAt.X, screen.Y - _pressedAt.Y);
                }

                if (_editable && _hit is { Kind: WorkflowHitKind.Port, NodeId: { } outputNode })
                {
                    State = WorkflowGestureState.Connecting;
                    return new WorkflowGestureEffect.ConnectPreview(outputNode, screen);
                }

                // Only panning keeps _last current, because a pan reports the step since the last
                // move while a node drag reports the total since the press.
                State = WorkflowGestureState.Panning;
                _last = screen;
                // The first pan step is the whole distance from the press, so the canvas catches
                // up with the few points travelled inside the threshold.
                return new WorkflowGestureEffect.Pan(screen.X - _pressedAt.X, screen.Y - _pressedAt.Y);
            case WorkflowGestureState.Panning:
                var step = screen - _last;
                _last = screen;
                return new WorkflowGestureEffect.Pan(step.X, step.Y);
            case WorkflowGestureState.DraggingNodes:
                // _hit keeps a node id here, because this state is only reached from a node or
                // port hit that had one.
                return new WorkflowGestureEffect.DragNodes(_hit.NodeId!, screen.X - _pressedAt.X, screen.Y - _pressedAt.Y);
            case WorkflowGestureState.Connecting:
                return new WorkflowGestureEffect.ConnectPreview(_hit.NodeId!, screen);
            default:
                return WorkflowGestureEffect.None.Instance;
        }
    }

    /// <summary>A release.</summary>
    /// <param name="screen">Where the pointer went up.</param>
    public WorkflowGestureEffect Release(WorkflowPoint screen)
    {
        var effect = State switch
        {
            WorkflowGestureState.Pressed => (WorkflowGestureEffect)new WorkflowGestureEffect.Click(
                _hit is { Kind: WorkflowHitKind.Port, NodeId: { } node } ? WorkflowHit.ForNode(node) : _hit, _additive),
            WorkflowGestureState.DraggingNodes => new WorkflowGestureEffect.DropNodes(_hit.NodeId!, screen.X - _pressedAt.X, screen.Y - _pressedAt.Y),
            WorkflowGestureState.Connecting => new WorkflowGestureEffect.ConnectDrop(_hit.NodeId!, screen),
            // The end of a pan, or the release of a press whose gesture was already settled.
            _ => WorkflowGestureEffect.None.Instance,
        };
        // Every release ends in Idle, clearing the Ignoring left by a lost capture or a cancel so
        // the next press starts fresh.
        Reset(WorkflowGestureState.Idle);
        return effect;
    }

    /// <summary>The pointer was stolen before the drag ended — the input host left mid-drag.</summary>
    /// <remarks>Never a <see cref="WorkflowGestureEffect.Click"/>: an abandoned click would replace the user's selection.</remarks>
    public WorkflowGestureEffect CaptureLost()
    {
        // Idle and Ignoring have nothing to abandon, so a second lost capture raises no second
        // Cancel.
        if (!IsUnderWay)
        {
            return WorkflowGestureEffect.None.Instance;
        }

        // Ignore further motion until the button comes back up (the abandoned release resets the gesture then).
        Reset(WorkflowGestureState.Ignoring);
        return WorkflowGestureEffect.Cancel.Instance;
    }

    /// <summary>The host pressed Escape during the gesture.</summary>
    public WorkflowGestureEffect Cancel()
    {
        // Escape cancels only a node drag or a connection; a pan or a pending click goes on until
        // the release.
        if (!IsEditing)
        {
            return WorkflowGestureEffect.None.Instance;
        }

        // Ignoring makes the coming release return nothing, so the abandoned drag never drops
        // nodes or a connection.
        Reset(WorkflowGestureState.Ignoring);
        return WorkflowGestureEffect.Cancel.Instance;
    }

    private void Reset(WorkflowGestureState state)
    {
        State = state;
        // Clearing the hit makes PressedHit report None once the gesture is over.
        _hit = WorkflowHit.None;
        _additive = false;
        _editable = false;
    }
}
