namespace Zensavex.Domain.Graph;

/// <summary>
/// Kind of transition for a lane at a given row's edge. Drives SVG rendering only
/// — never surfaced in IPC as "dead". A lane that ends at row R is encoded as
/// <see cref="End"/> at R with the color column reserved until some later row uses it.
/// </summary>
public enum LaneKind
{
    /// <summary>Continues vertically through the row with no side activity.</summary>
    Through = 0,

    /// <summary>Commit on a different column spawned a branch off this lane.</summary>
    Branch = 1,

    /// <summary>This row merges an additional parent into this lane (parent-2+).</summary>
    Merge = 2,

    /// <summary>Lane starts at this row — commit appended a new column.</summary>
    Start = 3,

    /// <summary>
    /// Lane ends at this row — commit consumed this lane with no parents (root commit) or branch terminates.
    /// Color column reserved until the next commit reuses it.
    /// </summary>
    End = 4,
}
