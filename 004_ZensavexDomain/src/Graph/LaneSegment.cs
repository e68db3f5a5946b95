namespace Zensavex.Domain.Graph;

/// <summary>
/// A segment of a lane line within this row: from a lane position at the top of the row to a
/// lane position at the bottom (parent connections). Pure data for UI consumption; the lane
/// algorithm itself lives in the UI layer.
/// </summary>
public sealed record LaneSegment(int FromLane, int ToLane, LaneKind Kind, int ColorIndex);
