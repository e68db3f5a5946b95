namespace Zensavex.Application.Services.Automation.Runs;

using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// What happened when a handler was invited to act on a step.
/// The step handler maps this to a node-step row in the engine's language; the handler
/// says nothing about persistence, events, or suspension bookkeeping.
/// </summary>
internal abstract record NodeOutcome
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested records can derive, so a
    /// switch over these cases covers every outcome.
    /// </summary>
    private NodeOutcome()
    {
    }

    /// <summary>Nothing to do at this step (a Trigger enters nothing, a wake from an unrelated signal is ignored).</summary>
    public static NodeOutcome Ignore { get; } = new Ignored();

    /// <summary>
    /// A handler that opened its own child work (sub-run, shell window, agent task) and finishes
    /// when that work does: it succeeds or fails the step itself, and the step handler has nothing
    /// to record.
    /// </summary>
    public static NodeOutcome Handled { get; } = new HandledByNode();

    /// <summary>The step produced a value; follow the matching edges.</summary>
    public sealed record Continue(string Exit, RunValue Output) : NodeOutcome;

    /// <summary>The step is waiting; store the continuation and wait for a signal.</summary>
    public sealed record Suspend(ExecutionStatus Status) : NodeOutcome;

    /// <summary>The step failed; follow an error edge or fail the run.</summary>
    public sealed record Fail(string Code, string Message, bool Retryable = false) : NodeOutcome;

    /// <summary>The run is finishing with the given status and output.</summary>
    public sealed record Finish(RunStatus Status, RunValue Output) : NodeOutcome;

    /// <summary>One edge per requested branch plus a parent that arrives after all of them.</summary>
    public sealed record Fork(ImmutableArray<WorkflowEdge> Branches, RunValue Output) : NodeOutcome;

    /// <summary>
    /// Private so callers cannot build their own; Ignore is the only instance, which lets the
    /// engine test it by reference or by type.
    /// </summary>
    private sealed record Ignored : NodeOutcome;

    /// <summary>
    /// Private for the same reason; Handled is the only instance, and the step handler records
    /// nothing for it.
    /// </summary>
    private sealed record HandledByNode : NodeOutcome;
}
