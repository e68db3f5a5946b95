using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// The result of parsing one workflow text value.
/// </summary>
/// <param name="Kind">
/// The inferred workflow text kind.
/// </param>
/// <param name="Value">
/// The original value supplied by the caller.
/// </param>
/// <param name="Expressions">
/// The parsed expressions in source order.
/// </param>
/// <param name="Errors">
/// Diagnostics discovered while parsing.
/// </param>
/// <param name="References">
/// Variable, input, and secret accesses discovered while parsing.
/// </param>
public sealed record WorkflowExpressionParse(
    WorkflowTextKind Kind,
    string Value,
    ImmutableArray<WorkflowExpression> Expressions,
    ImmutableArray<WorkflowExpressionError> Errors,
    ImmutableArray<WorkflowReference> References)
{
    /// <summary>
    /// Gets a value indicating whether the parse completed without errors.
    /// </summary>
    public bool IsValid => Errors.IsEmpty;
}
