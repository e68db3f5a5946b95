using System;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// A diagnostic for a malformed or unresolved workflow expression.
/// </summary>
/// <param name="Kind">
/// The diagnostic category.
/// </param>
/// <param name="Message">
/// User-facing diagnostic text.
/// </param>
/// <param name="Span">
/// The source range in <c>Value</c> that produced the diagnostic.
/// </param>
public sealed record WorkflowExpressionError(
    WorkflowExpressionErrorKind Kind,
    string Message,
    WorkflowValueSpan Span);
