using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

// router.classify: lets a run take a different path because what it found
// differs. The node's input text is classified against its declared routes. A known route with enough
// confidence takes that route's edge; anything else asks the steward to pick one. A failed call fails
// the node, retryably.
//
// `mayStart` is only noted: a router does not start other workflows yet.
internal sealed class RouterHandler : IRunNodeHandler
{
    public static RouterHandler Instance { get; } = new();

    /// <summary>Below this the model is only guessing, so the steward is asked.</summary>
    public const double MinConfidence = 0.6;

    public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
    {
        var node = visit.Node;

        // A node that cannot even build its request fails before any warning is noted or any
        // command is queued.
        var request = Request(context, visit, out var failure);
        if (request is null)
            return failure;

        if (node.GetList("mayStart").Length > 0)
            context.Note("warning",
                $"“{RunStepContext.StageName(node)}” may start other workflows; Zensavex does not start them from a router yet.",
                visit.Execution.Id, node.Id);

        context.Commands.Add(request);
        // The node stays Running until a Classified signal arrives, and a reconciled dispatch
        // while it waits sends the same request again.
        return new NodeOutcome.Suspend(ExecutionStatus.Running);
    }

    // The classification this node must make right now: its text and the routes to choose among, as on
    // its entry and again after a reconciled dispatch.
    private static RunCommand.Classify? Request(RunStepContext context, NodeVisit visit, out NodeOutcome failure)
    {
        var node = visit.Node;
        var name = RunStepContext.StageName(node);
        // Ignore is only a placeholder here; callers read `failure` only when the result is null.
        failure = NodeOutcome.Ignore;

        var routes = RoutesOf(node);
        if (routes.IsEmpty)
        {
            failure = new NodeOutcome.Fail("router.noRoutes",
                $"“{name}” has no routes to choose from.", Retryable: false);
            return null;
        }

        // A missing or blank input is classified as empty text instead of failing the node.
        var text = "";
        var raw = node.GetText("input");
        if (raw is not null && !string.IsNullOrWhiteSpace(raw))
        {
            var rendered = RunTemplateRenderer.Render(raw, WorkflowTextKind.Expression, context.Scope());
            if (!rendered.IsValid)
            {
                failure = new NodeOutcome.Fail("expression.invalid",
                    $"The input of “{name}” does not parse: {rendered.Error}", Retryable: false);
                return null;
            }

            text = RunTemplateRenderer.TextOf(rendered.Value);
        }

        // The execution's key and attempt travel with the command, so the answer can be matched to
        // the visit that asked for it.
        return new RunCommand.Classify(context.KeyOf(visit.Execution), visit.Execution.Attempt, text, routes,
            node.GetText("harness"), node.GetText("effort"));
    }

    public NodeOutcome Resume(RunStepContext context, NodeVisit visit, NodeSignal signal)
    {
        var node = visit.Node;
        var execution = visit.Execution;

        switch (signal.Input)
        {
            // The classification settles the step: a key this node knows and confidence high enough to
            // act on goes down that route; anything else — no route, a key that is not one of them, too
            // little confidence — is a question for the steward rather than a guess.
            case RunInput.Classified classified:
                if (classified.Error is { } error)
                    return new NodeOutcome.Fail("router.failed", error, Retryable: true);

                var keys = RoutesOf(node).Select(r => r.Key).ToImmutableArray();
                // The model's route is trimmed and compared case-insensitively, but the declared
                // key's own spelling is the one carried forward. For example, " Billing " matches
                // the route "billing".
                var chosen = classified.Route is null
                    ? null
                    : keys.FirstOrDefault(k => string.Equals(k, classified.Route.Trim(), StringComparison.OrdinalIgnoreCase));

                // A route that passes the confidence check but has no outgoing edge still goes to
                // the steward, because there is no slot to continue on.
                if (chosen is not null && classified.Confidence >= MinConfidence &&
                    Slot(context, node, chosen) is { } chosenSlot)
                    return new NodeOutcome.Continue(chosenSlot, Output(chosen, classified.Confidence, classified.Reason));

                // The timeout timer is cancelled before waiting on the steward, so waiting for an
                // answer cannot time the node out.
                context.CancelTimers(execution.Id, "timeout");
                RunQuestionFactory.Ambiguity(context, execution, node, InputOf(context, node), keys, chosen);
                return new NodeOutcome.Suspend(ExecutionStatus.NeedsAnswer);

            // The steward's pick answers the ambiguity question; a pick that is no route is ignored.
            case RunInput.Answer { Reply: { } reply } when signal.Question is { Kind: "ambiguity" } dispute:
                var picked = RunQuestionFactory.Interpret(dispute, reply).Option;
                // An unmatched pick leaves the question open and does not record it as answered,
                // so the steward can still pick again.
                if (picked is null || Slot(context, node, picked) is not { } slot)
                {
                    context.Note("ignored",
                        $"“{RunQuestionFactory.Render(reply.Option, reply.Text)}” is no route of “{RunStepContext.StageName(node)}”.",
                        execution.Id, node.Id);
                    return NodeOutcome.Ignore;
                }

                context.Answer(dispute, reply);
                context.Decide(execution, reply.By, RunValue.Map([("route", RunValue.Of(picked))]), reply.Text, questionId: dispute.Id);
                // A human pick is reported with confidence 1, above MinConfidence.
                return new NodeOutcome.Continue(slot, Output(picked, 1d, "chosen by the user"));

            // A reconciled dispatch while the node still runs: the classification is asked for again.
            case RunInput.Reconcile when execution.Status == ExecutionStatus.Running:
                if (Request(context, visit, out var failure) is not { } request)
                    return failure;

                context.Commands.Add(request);
                return NodeOutcome.Ignore;
        }

        return NodeOutcome.Ignore;
    }

    // The declared routes that have a non-empty key, trimmed, with their descriptions.
    private static ImmutableArray<RunRoute> RoutesOf(WorkflowNode node)
    {
        if (node.Get("routes") is not YamlSequence items)
            return ImmutableArray<RunRoute>.Empty;

        // Routes that are not mappings, or whose key is missing or blank, are dropped without a
        // warning. A node declaring only those routes fails with router.noRoutes.
        return ImmutableCollectionsMarshal.AsImmutableArray(items.Items.Select(item => item.Value)
            .OfType<YamlMapping>()
            .Where(route => route.Get("key") is YamlScalar { IsAbsent: false } key && key.Value.Trim().Length > 0)
            .Select(route => new RunRoute(((YamlScalar)route.Get("key")!).Value.Trim(),
                (route.Get("description") as YamlScalar)?.Value))
            .ToArray());
    }

    /// <summary>
    /// Returns null when no "routes" edge carries this key, compared case-insensitively. Callers
    /// treat that the same as an unknown route.
    /// </summary>
    private static string? Slot(RunStepContext context, WorkflowNode node, string key) =>
        context.Graph.EdgesFrom(node.Id)
            .FirstOrDefault(e => e.ExitKey == "routes" &&
                e.CaseValue is { } value && string.Equals(value.Value, key, StringComparison.OrdinalIgnoreCase))
            ?.Slot;

    // The text to classify for a re-ask: what the node reads when it runs, or empty when it does not render.
    private static string InputOf(RunStepContext context, WorkflowNode node)
    {
        var raw = node.GetText("input");
        return raw is not null && RunTemplateRenderer.Render(raw, WorkflowTextKind.Expression, context.Scope()) is { IsValid: true } rendered
            ? RunTemplateRenderer.TextOf(rendered.Value)
            : "";
    }

    private static RunValue Output(string route, double confidence, string reason) =>
        RunValue.Map([("route", RunValue.Of(route)), ("confidence", RunValue.Of(confidence)), ("reason", RunValue.Of(reason))]);
}
