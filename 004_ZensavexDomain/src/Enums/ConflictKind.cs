namespace Zensavex.Domain.Enums;

/// <summary>
/// Binary has no summary. It is a fifth conflict kind alongside the four content and presence
/// shapes.
/// </summary>
public enum ConflictKind
{
    /// <summary>A normal content conflict — both sides edited the same file.</summary>
    ContentMerge = 1,

    /// <summary>Both sides added the file (different content).</summary>
    AddAdd = 2,

    /// <summary>Deleted here, modified there.</summary>
    DeletedByUs = 3,

    /// <summary>Modified here, deleted there.</summary>
    DeletedByThem = 4,

    /// <summary>
    /// Binary is the last value in the set.
    /// </summary>
    Binary = 5
}
