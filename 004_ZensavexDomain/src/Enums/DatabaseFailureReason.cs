/*
 * Why a database operation failed; Unknown is zero and so the default.
 */
namespace Zensavex.Domain.Enums;

public enum DatabaseFailureReason
{
    Unknown = 0,
    Locked = 1,
    Unreadable = 2,
    Corrupt = 3,
    TimedOut = 4
}
