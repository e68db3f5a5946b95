namespace Zensavex.Domain.Enums;

/// <summary>
/// Each conflict gets exactly one kind. Binary covers any side that is binary, which leaves
/// ContentMerge for conflicts with at least one text side where both sides still exist.
/// </summary>
public enum ConflictKind
{
    /// <summary>Both sides changed the same file; both sides still exist; at least one side is text.</summary>
    ContentMerge = 1,

    /// <summary>Both sides introduced the file independently (no common ancestor).</summary>
    AddAdd = 2,

    /// <summary>We deleted the file; they modified it.</summary>
    DeletedByUs = 3,

    /// <summary>They deleted the file; we modified it.</summary>
    DeletedByThem = 4,

    /// <summary>At least one side is binary; content cannot be merged textually.</summary>
    Binary = 5,
}
