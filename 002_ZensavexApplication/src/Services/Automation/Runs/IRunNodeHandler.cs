namespace Zensavex.Application.Services.Automation.Runs;

using Zensavex.Application.Dto.Automation;

/// <summary>
/// Runs one node type. The engine owns delivery, persistence, events and retry;
/// handlers own only the result of their node.
/// </summary>
internal interface IRunNodeHandler
{
    /// <summary>
    /// Called once when a visit first reaches the node; the returned outcome decides what the
    /// engine records.
    /// </summary>
    NodeOutcome Enter(RunStepContext context, NodeVisit visit);

    /// <summary>
    /// Handlers that never suspend need not implement this; any signal then changes nothing.
    /// </summary>
    NodeOutcome Resume(RunStepContext context, NodeVisit visit, NodeSignal signal) => NodeOutcome.Ignore;
}
