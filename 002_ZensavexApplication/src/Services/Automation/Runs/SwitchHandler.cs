using System.Globalization;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// condition.switch (deterministic-nodes.md): the value is run-scoped template text rendered like any
// other, and the cases are declared literals. The first case that matches takes its exit as written;
// otherwise the default exit; otherwise the run fails rather than hangs.
internal sealed class SwitchHandler : IRunNodeHandler
{
    public static SwitchHandler Instance { get; } = new();

    public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
    {
        var node = visit.Node;
        var name = RunStepContext.StageName(node);

        var raw = node.GetText("value");
        // A blank value fails the node at once instead of switching on empty text.
        if (raw is null || string.IsNullOrWhiteSpace(raw))
            return new NodeOutcome.Fail("condition.missing",
                $"“{name}” has no value to switch on.", Retryable: false);

        var rendered = RunTemplateRenderer.Render(raw, WorkflowTextKind.Expression, context.Scope());
        if (!rendered.IsValid)
            return new NodeOutcome.Fail("expression.invalid",
                $"The value of “{name}” does not parse: {rendered.Error}", Retryable: false);

        var value = rendered.Value;

        // Edges are checked in the order the graph returns them, and the first equal case wins, so
        // duplicate literals after it are never reached.
        foreach (var edge in context.Graph.EdgesFrom(node.Id))
        {
            if (!string.Equals(edge.ExitKey, "cases", StringComparison.Ordinal) ||
                edge.CaseValue is not { } literal)
                continue;

            // Comparison is on typed values, so a number case matches a numeric value and a "true"
            // boolean case matches a boolean, not only the same text.
            if (RunExpressionEvaluator.AreEqual(value, LiteralOf(literal)))
                return new NodeOutcome.Continue(edge.Slot, value);
        }

        // The default exit is taken by its slot name "default", and it also passes the rendered
        // value on.
        if (context.Edge(node.Id, "default") is not null)
            return new NodeOutcome.Continue("default", value);

        var text = RunTemplateRenderer.TextOf(value);
        return new NodeOutcome.Fail("switch.noCase",
            $"No case of “{name}” matches {(text == "" ? "an empty value" : $"“{text}”")}, and it has no default.",
            Retryable: false);
    }

    // A declared literal as the value it means: booleans, null, finite numbers, and the text otherwise.
    internal static RunValue LiteralOf(WorkflowCaseValue literal) => literal.Kind switch
    {
        WorkflowLiteralKind.Boolean => RunValue.Of(string.Equals(literal.Value, "true", StringComparison.Ordinal)),
        WorkflowLiteralKind.Null => RunValue.Null,
        WorkflowLiteralKind.Number when double.TryParse(literal.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) =>
            RunValue.Of(number),
        _ => RunValue.Of(literal.Value),
    };
}
