using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>condition — evaluate `if:`, take an edge labeled `then` or `else`. The result is recorded as the node's
/// output, so an edge out of it can refer to <c>$.node.&lt;id&gt;.result</c>.</summary>
internal sealed class ConditionHandler : IRunNodeHandler
{
    public static ConditionHandler Instance { get; } = new();

    public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
    {
        var node = visit.Node;
        var expression = node.GetText("if");
        // A blank expression fails the node permanently rather than defaulting to either branch.
        if (expression is null || string.IsNullOrWhiteSpace(expression))
        {
            return new NodeOutcome.Fail("condition.missing", $"“{RunStepContext.StageName(node)}” has no condition (if).",
                Retryable: false);
        }

        var evaluated = RunTemplateRenderer.Render(expression, WorkflowTextKind.Expression, context.Scope());
        if (!evaluated.IsValid)
        {
            // Parse errors are not retryable, because the same text would fail again on every
            // attempt.
            return new NodeOutcome.Fail("expression.invalid",
                $"The condition of “{RunStepContext.StageName(node)}” does not parse: {evaluated.Error}", Retryable: false);
        }

        var truthy = RunExpressionEvaluator.IsTruthy(evaluated.Value);
        // The edge label and the recorded output come from the same truthiness test, so
        // `$.node.<id>.result` always agrees with the branch taken.
        return new NodeOutcome.Continue(truthy ? "then" : "else", RunValue.Of(truthy));
    }
}
