/*
 * Lifecycle states of a comment fix job, numbered from one, so zero names no state.
 */
namespace Zensavex.Domain.Enums;

public enum CommentFixJobStatus
{
    Queued = 1,
    Running = 2,
    Completed = 3,
    Failed = 4,
    Cancelled = 5
}
