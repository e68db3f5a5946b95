/*
 * Pull request states numbered from one, with Draft as a state of its own.
 */
namespace Zensavex.Domain.Enums;

public enum PullRequestState
{
    Open = 1,
    Merged = 2,
    Closed = 3,
    Draft = 4
}
