/*
 * Finishes the run with the status named in `status`, treating any other value, including a
 * missing one, as Completed. A non-blank `result` is evaluated as an expression against the run's
 * scope and becomes the run's result. If it does not parse, the node fails without retry instead
 * of finishing.
 */
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>end — finish the run with the node's status and optional result expression.</summary>
internal sealed class EndHandler : IRunNodeHandler
{
    public static EndHandler Instance { get; } = new();

    public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
    {
        var node = visit.Node;
        var status = node.GetText("status") switch
        {
            "skipped" => RunStatus.Skipped,
            "cancelled" => RunStatus.Cancelled,
            _ => RunStatus.Completed,
        };

        // The result stays null when `result` is absent or blank.
        RunValue? result = null;
        var expression = node.GetText("result");
        if (expression is not null && !string.IsNullOrWhiteSpace(expression))
        {
            var rendered = RunTemplateRenderer.Render(expression, WorkflowTextKind.Expression, context.Scope());
            if (!rendered.IsValid)
            {
                return new NodeOutcome.Fail("expression.invalid",
                    $"The result of “{RunStepContext.StageName(node)}” does not parse: {rendered.Error}", Retryable: false);
            }
            result = rendered.Value;
        }

        return new NodeOutcome.Finish(status, result);
    }
}
