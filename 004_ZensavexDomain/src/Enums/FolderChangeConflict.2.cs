namespace Zensavex.Domain.Enums;

/// <summary>
/// NotChecked is zero, so a change that was never evaluated reads as unchecked and never as Safe.
/// </summary>
public enum FolderChangeConflict
{
    NotChecked = 0,
    Safe = 1,
    AlreadyApplied = 2,

    /// <summary>Both names exist and the sidecar records neither as its own — the destination could genuinely be unrelated content.
    /// Naming the shared identity from ADR-0135 is what lets the rename reconcile rule retire this value: a missing or unrecorded identity
    /// no longer earns it, which is what let a killed rename strand as a conflict nobody could clear from the UI.</summary>
    Conflict = 3,

    /// <summary>
    /// Blocked, NoLongerChanged and NotApplicable are outcomes separate from Conflict; only
    /// Conflict marks a destination that may hold unrelated content.
    /// </summary>
    Blocked = 4,
    NoLongerChanged = 5,
    NotApplicable = 6,
}
