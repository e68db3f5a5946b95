namespace Zensavex.Domain.Enums;

/// <summary>
/// What the campaign-side check says about a pending change. Written by a
/// check and consumed by the next apply; converts and reviews do not read it.
/// </summary>
public enum FolderChangeConflict
{
    /// <summary>
    /// NotChecked is zero, so a change that has never been checked defaults to that, not to Safe.
    /// </summary>
    NotChecked = 0,
    Safe = 1,
    AlreadyApplied = 2,
    Conflict = 3,
    Blocked = 4,
    NoLongerChanged = 5,
    NotApplicable = 6
}
