/*
 * Operation currently in progress, or None, which is zero and the default.
 */
namespace Zensavex.Domain.Enums;

public enum InProgressOperation
{
    None = 0,
    Merge = 1,
    Rebase = 2,
    InteractiveRebase = 3,
    CherryPick = 4,
    Revert = 5,
}
