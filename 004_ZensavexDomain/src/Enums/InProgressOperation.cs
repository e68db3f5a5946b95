namespace Zensavex.Domain.Enums;

public enum InProgressOperation
{
    /// <summary>None — the plain in-progress banner carries the conflicted-files UI.</summary>
    None = 0,

    /// <summary>
    /// None is zero. Every real operation starts at 1.
    /// </summary>
    Merge = 1,
    Rebase = 2,
    InteractiveRebase = 3,
    CherryPick = 4,
    Revert = 5
}
