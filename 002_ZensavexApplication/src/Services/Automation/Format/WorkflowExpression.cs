using System;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// A lexical expression in workflow text.
/// </summary>
/// <param name="Span">
/// The source-backed span in the original <c>Value</c> text.
/// </param>
public abstract record WorkflowExpression(
    WorkflowValueSpan Span);
