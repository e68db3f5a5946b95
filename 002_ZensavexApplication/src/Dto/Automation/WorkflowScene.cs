/*
 * Holds a laid-out workflow diagram as data. Nodes carry rectangles and derived anchor points,
 * edges are a start point followed by line, quadratic or cubic path segments, and loops are titled
 * frames. WorkflowScene gathers these with overall bounds and indexes nodes by id. Equality
 * compares arrays element by element, so separately built scenes with the same content compare
 * equal, while hash codes combine only a few fields and lengths.
 */
using System.Collections.Immutable;


namespace Zensavex.Application.Dto.Automation;

public sealed record WorkflowSceneNode(WorkflowNode Node, WorkflowRect Bounds, bool HasOut)
{
    public string Id => Node.Id;

    /// <summary>
    /// In and Out are the midpoints of the left and right sides. For example, bounds at Y=20 with
    /// Height=40 give both a Y of 40, with Out's X taken from Bounds.Right.
    /// </summary>
    public WorkflowPoint In => new(Bounds.X, Bounds.Y + Bounds.Height / 2);

    public WorkflowPoint Out => new(Bounds.Right, Bounds.Y + Bounds.Height / 2);

    public WorkflowPoint Top => new(Bounds.X + Bounds.Width / 2, Bounds.Y);

    public WorkflowPoint Bottom => new(Bounds.X + Bounds.Width / 2, Bounds.Bottom);
}

public readonly record struct WorkflowSceneSegment(
    WorkflowSceneSegmentKind Kind,
    WorkflowPoint Control1,
    WorkflowPoint Control2,
    WorkflowPoint To)
{
    /// <summary>
    /// Unused control points stay at default, and Kind says which are meaningful: none for Line,
    /// only Control1 for Quadratic, both for Cubic.
    /// </summary>
    public static WorkflowSceneSegment Line(WorkflowPoint to) => new(WorkflowSceneSegmentKind.Line, default, default, to);

    public static WorkflowSceneSegment Quadratic(WorkflowPoint control, WorkflowPoint to) => new(WorkflowSceneSegmentKind.Quadratic, control, default, to);

    public static WorkflowSceneSegment Cubic(WorkflowPoint control1, WorkflowPoint control2, WorkflowPoint to)
        => new(WorkflowSceneSegmentKind.Cubic, control1, control2, to);
}

public sealed record WorkflowSceneEdge(
    WorkflowEdge Edge,
    WorkflowSceneEdgeKind Kind,
    WorkflowPoint Start,
    ImmutableArray<WorkflowSceneSegment> Segments,
    WorkflowPoint End,
    WorkflowPoint EndDirection,
    string? Label,
    WorkflowPoint LabelAnchor,
    double? Lane,
    WorkflowRect LaneRun,
    WorkflowRect LabelBox)
{
    /// <summary>
    /// Only Failure edges count as below.
    /// </summary>
    public bool IsBelow => Kind == WorkflowSceneEdgeKind.Failure;

    /// <summary>
    /// Segments are compared with SequenceEqual, so edges built with separate but matching segment
    /// arrays are equal. Labels are compared ordinally.
    /// </summary>
    public bool Equals(WorkflowSceneEdge? other)
        => other is not null
            && Edge.Equals(other.Edge)
            && Kind == other.Kind
            && Start.Equals(other.Start)
            && Segments.SequenceEqual(other.Segments)
            && End.Equals(other.End)
            && EndDirection.Equals(other.EndDirection)
            && string.Equals(Label, other.Label, StringComparison.Ordinal)
            && LabelAnchor.Equals(other.LabelAnchor)
            && Lane.Equals(other.Lane)
            && LaneRun.Equals(other.LaneRun)
            && LabelBox.Equals(other.LabelBox);

    /// <summary>
    /// Uses a subset of what Equals compares, so equal edges hash alike while edges that differ
    /// only elsewhere may collide.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Edge.From, Edge.Slot, Kind, Start, End, Segments.Length);
}

public sealed record WorkflowSceneLoop(
    WorkflowLoop Loop,
    WorkflowRect Bounds,
    string Title,
    string Subtitle,
    WorkflowSceneTitleBand TitleBand)
{
    public string Id => Loop.Id;
}

public sealed class WorkflowScene : IEquatable<WorkflowScene>
{
    /// <summary>
    /// Keys are matched ordinally, so lookups are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, WorkflowSceneNode> _byId = new(StringComparer.Ordinal);

    public WorkflowScene(
        ImmutableArray<WorkflowSceneNode> nodes,
        ImmutableArray<WorkflowSceneEdge> edges,
        ImmutableArray<WorkflowSceneLoop> loops,
        WorkflowRect bounds)
    {
        Nodes = nodes;
        Edges = edges;
        Loops = loops;
        Bounds = bounds;

        // With duplicate ids, TryAdd keeps the first node. Later ones stay in Nodes, but FindNode
        // never returns them.
        foreach (WorkflowSceneNode node in nodes)
            _byId.TryAdd(node.Id, node);
    }

    public ImmutableArray<WorkflowSceneNode> Nodes { get; }

    public ImmutableArray<WorkflowSceneEdge> Edges { get; }

    public ImmutableArray<WorkflowSceneLoop> Loops { get; }

    public WorkflowRect Bounds { get; }

    public WorkflowSceneNode? FindNode(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        // Returns null for an unknown id.
        return _byId.GetValueOrDefault(id);
    }

    /// <summary>
    /// Each element is compared with its own Equals, so edge order and node order both matter.
    /// </summary>
    public bool Equals(WorkflowScene? other)
        => other is not null
            && Bounds.Equals(other.Bounds)
            && Nodes.SequenceEqual(other.Nodes)
            && Edges.SequenceEqual(other.Edges)
            && Loops.SequenceEqual(other.Loops);

    public override bool Equals(object? obj) => Equals(obj as WorkflowScene);

    public override int GetHashCode() => HashCode.Combine(Bounds, Nodes.Length, Edges.Length, Loops.Length);

    public static WorkflowScene Empty { get; } = new(
        ImmutableArray<WorkflowSceneNode>.Empty,
        ImmutableArray<WorkflowSceneEdge>.Empty,
        ImmutableArray<WorkflowSceneLoop>.Empty,
        WorkflowRect.Empty);
}
