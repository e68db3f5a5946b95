using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// One problem found in a workflow document: a schema violation, an identification
/// failure, or a rule inside the methodology mode's contract.
/// </summary>
/// <remarks>
/// <para>
/// Every diagnostic carries the node it belongs to and, when one applies, the scalar
/// path within that node, so a view can say precisely <i>where</i> the problem is
/// rather than only that the document has one.
/// </para>
/// </remarks>
public sealed record WorkflowDiagnostic(
    WorkflowDiagnosticSeverity Severity,
    string Code,
    string Message,
    string? NodeId,
    YamlPath Path,
    YamlSpan? Span,
    string? Hint = null)
{
    /// <summary>
    /// Gets whether this diagnostic is an error.
    /// </summary>
    public bool IsError => Severity is WorkflowDiagnosticSeverity.Error;

    /// <summary>
    /// Resolves this diagnostic's offset to a line and column.
    /// </summary>
    public YamlPosition? PositionIn(YamlLineMap lines)
    {
        // The line map is required even when Span is null, so a null map always throws.
        ArgumentNullException.ThrowIfNull(lines);
        // A diagnostic without a span has no text location, so it yields null rather than a
        // position; only the span's start offset is mapped, so a multi-line span resolves to where
        // it begins.
        return Span is { } span ? lines.GetPosition(span.Offset) : null;
    }
}
