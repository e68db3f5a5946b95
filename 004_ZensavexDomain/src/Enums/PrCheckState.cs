/*
 * Pull request check states, numbered 1 to 7, so zero names no member.
 */
namespace Zensavex.Domain.Enums;

public enum PrCheckState
{
    Pending = 1,
    Success = 2,
    Failure = 3,
    Error = 4,
    Neutral = 5,
    Canceled = 6,
    Skipped = 7
}
