using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// A literal value in workflow text.
/// </summary>
/// <param name="Kind">
/// The literal value kind.
/// </param>
/// <param name="Value">
/// The semantic string value for the literal. String literals are unquoted and
/// have escape sequences decoded. Numbers, booleans, and null are represented
/// by their source token text.
/// </param>
/// <param name="Span">
/// The source-backed span in the original <c>Value</c> text.
/// </param>
public sealed record WorkflowLiteralExpression(
    WorkflowLiteralKind Kind,
    string Value,
    WorkflowValueSpan Span)
    : WorkflowExpression(Span);
