/*
 * An immutable value that groups a run token, a node execution and a workflow node.
 */
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

internal readonly record struct NodeVisit(RunToken Token, NodeExecution Execution, WorkflowNode Node);
