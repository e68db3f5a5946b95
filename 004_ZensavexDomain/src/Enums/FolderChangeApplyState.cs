namespace Zensavex.Domain.Enums;

/// <summary>
/// Whether an apply has been run against a change. These two fields line it
/// up against the reviewed copy; the result record holds the detail.
/// </summary>
public enum FolderChangeApplyState
{
    /// <summary>
    /// NotApplied is zero, so a new change defaults to not applied.
    /// </summary>
    NotApplied = 0,
    Applied = 1,
    Superseded = 2,
    Failed = 3
}
