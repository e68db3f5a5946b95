/*
 * Pull request states numbered from one; a default zero names no state.
 */
namespace Zensavex.Domain.Enums;

public enum PullRequestState
{
    Open = 1,
    Merged = 2,
    Closed = 3,
    Draft = 4,
}
