/*
 * Suspends a node as Waiting for a parsed duration, arming a "delay" timer at Now plus the span
 * and writing that deadline as a round-trip ("O") invariant string under `until` in the
 * execution's output. Resume continues on "next" only for a delay timer that arrives while the
 * node is still Waiting, passing that output on.
 */
using System.Globalization;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>delay — wait for a duration. The deadline is stored both as a timer (arm) and in the output, so the view
/// shows when the run is expected to continue.</summary>
internal sealed class DelayHandler : IRunNodeHandler
{
    public static DelayHandler Instance { get; } = new();

    public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
    {
        var node = visit.Node;
        var duration = node.GetText("duration");
        // With no duration there is no wait: the node continues immediately with a null output.
        if (duration is null)
        {
            return new NodeOutcome.Continue("next", RunValue.Null);
        }
        if (!RunDurations.TryParse(duration, out var window))
        {
            return new NodeOutcome.Fail("delay.invalid", $"\u201C{duration}\u201D is not a duration (30s, 45m, 4h, 7d or never).", Retryable: false);
        }
        // A parse can succeed without a span; then no timer is armed and no deadline is written,
        // yet the node still suspends as Waiting.
        if (window is { } span)
        {
            var deadline = context.Now + span;
            var execution = visit.Execution;
            context.ArmTimer("delay", deadline, execution.Id, node.Id);
            context.Put(execution with
            {
                Output = RunValue.Map(("until", RunValue.Of(deadline.ToString("O", CultureInfo.InvariantCulture)))),
            });
        }

        return new NodeOutcome.Suspend(ExecutionStatus.Waiting);
    }

    public NodeOutcome Resume(RunStepContext context, NodeVisit visit, NodeSignal signal)
    {
        // Other timers, or a delay timer arriving after the node has left Waiting, are ignored.
        if (signal.Timer is not { Kind: "delay" }
            || visit.Execution.Status != ExecutionStatus.Waiting)
        {
            return NodeOutcome.Ignore;
        }
        return new NodeOutcome.Continue("next", visit.Execution.Output);
    }
}
