/*
 * Per-node run statuses, pending through skipped, with fixed integer values.
 */
using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

public enum WorkflowNodeRunStatus
{
    Pending = 0,
    Active = 1,
    Waiting = 2,
    Done = 3,
    Failed = 4,
    Skipped = 5
}
