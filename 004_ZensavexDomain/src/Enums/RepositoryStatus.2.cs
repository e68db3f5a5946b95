namespace Zensavex.Domain.Enums;

/// <summary>
/// Active is zero, so a newly created row counts as healthy until the relink flow or the user
/// changes it.
/// </summary>
public enum RepositoryStatus
{
    /// <summary>Reachable and healthy.</summary>
    Active = 0,

    /// <summary>Previously imported but the original path is gone.</summary>
    Missing = 1,

    /// <summary>Relocated to a known new root (set by the relink flow).</summary>
    Moved = 2,

    /// <summary>Disabled by the user (kept for history, hidden from default lists).</summary>
    Disabled = 3,
}
