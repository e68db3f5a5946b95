using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Graph;

/// <summary>
/// One row of the commit-graph view model. Pure domain projection — no Avalonia or lane/color
/// algorithm here; UI derives lane layout and colors from <see cref="Segments"/> and
/// <see cref="ColorIndex"/>.
/// </summary>
public sealed record CommitGraphRow(
    ReflogEntry Commit,
    int Lane,
    int ColorIndex,
    IReadOnlyList<LaneSegment> Segments,
    IReadOnlyList<RefChip> Refs,
    int LaneCount);
