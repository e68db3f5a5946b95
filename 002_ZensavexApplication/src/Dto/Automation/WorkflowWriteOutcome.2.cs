/*
 * Results of writing a workflow; Written is the default zero value.
 */
namespace Zensavex.Application.Dto.Automation;

public enum WorkflowWriteOutcome
{
    Written, Exists, BadId, Conflict, Missing, NewerSchema, Link, Failed
}
