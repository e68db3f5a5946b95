using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using System.Runtime.InteropServices;

namespace Zensavex.Application.Services.Automation.Runs;

// trigger: passes on the payload that started the run. When the run must be confirmed before it
// starts, it asks and suspends, and the answer either lets the run go on or skips the rest of it.
internal sealed class TriggerHandler : IRunNodeHandler
{
    public static TriggerHandler Instance { get; } = new();

    public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
    {
        // Without confirmation, the trigger payload passes on unchanged.
        if (!context.Run.Context.ConfirmStart)
            return new NodeOutcome.Continue("next", context.Run.Trigger);

        var subject = context.Run.Subject is { } s
            ? string.IsNullOrWhiteSpace(s.Title) ? s.Key : $"{s.Key} · {s.Title}"
            : null;

        var workflow = string.IsNullOrWhiteSpace(context.Graph.Name) ? context.Run.WorkflowId : context.Graph.Name;

        context.Ask(visit.Execution, visit.Node, "human",
            context.Texts.ConfirmStartQuestion(workflow, subject),
            "Start", ImmutableCollectionsMarshal.AsImmutableArray<string>(["Start", "Skip"]), false, null, true);
        return new NodeOutcome.Suspend(ExecutionStatus.NeedsAnswer);
    }

    public NodeOutcome Resume(RunStepContext context, NodeVisit visit, NodeSignal signal)
    {
        // Answers that arrive after the node has left NeedsAnswer are ignored, so a second reply
        // cannot decide the run again.
        if (signal.Input is not RunInput.Answer answer || signal.Question is not { } question ||
            visit.Execution.Status != ExecutionStatus.NeedsAnswer)
            return NodeOutcome.Ignore;

        var chosen = RunQuestionFactory.Interpret(question, answer.Reply).Item1;
        if (chosen is null)
        {
            context.Note("ignored", $"“{answer.Reply.Option ?? answer.Reply.Text}” is neither Start nor Skip.",
                visit.Execution.Id, visit.Node.Id);
            return NodeOutcome.Ignore;
        }

        context.Answer(question, answer.Reply);
        context.Decide(visit.Execution, answer.Reply.By, RunValue.Map([("decision", RunValue.Of(chosen))]), null, questionId: question.Id);
        // ConfirmStart is cleared once answered, so visiting the trigger again cannot ask a second
        // time.
        context.Run = context.Run with { Context = context.Run.Context with { ConfirmStart = false } };

        return StringComparer.OrdinalIgnoreCase.Equals(chosen, "Start")
            ? new NodeOutcome.Continue("next", context.Run.Trigger)
            : new NodeOutcome.Finish(RunStatus.Skipped, RunValue.Null);
    }
}

public static class RunTriggers
{
    // The dedupe key of a trigger payload: what `dedupeBy` renders in the payload's own scope.
    // Null when the trigger declares none.
    public static RunRender DedupeValue(WorkflowNode trigger, RunValue payload)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        ArgumentNullException.ThrowIfNull(payload);

        var raw = trigger.GetText("dedupeBy");
        if (raw is null || string.IsNullOrWhiteSpace(raw))
            return RunRender.Of(RunValue.Null);

        // The expression sees only the payload, under both the trigger and the event names.
        // Nothing from a run is in scope.
        var scope = RunScope.Empty with { Trigger = payload, Event = payload };
        return RunTemplateRenderer.Render(raw, WorkflowTextKind.Expression, scope);
    }
}
