using System;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// A member or index segment in a variable, input, or secret access.
/// </summary>
/// <param name="Member">
/// The member name for a member or bracket literal segment; otherwise
/// <see langword="null"/>.
/// </param>
/// <param name="Index">
/// The expression for an index segment; otherwise <see langword="null"/>.
/// </param>
/// <param name="Span">
/// The source-backed span of the full segment.
/// </param>
public sealed record WorkflowPathSegment(
    string? Member,
    WorkflowExpression? Index,
    WorkflowValueSpan Span);
