/*
 * Submodule states; UpToDate is zero and so the default.
 */
namespace Zensavex.Domain.Enums;

public enum SubmoduleState
{
    UpToDate = 0,
    Uninitialized = 1,
    OutOfDate = 2,
    Conflict = 3
}
