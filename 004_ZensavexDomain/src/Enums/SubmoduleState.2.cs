/*
 * Submodule states; UpToDate is zero, so it is the default value.
 */
namespace Zensavex.Domain.Enums;

public enum SubmoduleState
{
    UpToDate = 0,
    Uninitialized = 1,
    OutOfDate = 2,
    Conflict = 3
}
