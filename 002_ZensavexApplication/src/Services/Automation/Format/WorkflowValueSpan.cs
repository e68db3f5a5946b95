namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// A zero based half-open source span over the original Value text.
/// </summary>
/// <param name="Offset">
/// The zero based character offset where the span begins.
/// </param>
/// <param name="Length">
/// The number of characters covered by the span.
/// </param>
/// <remarks>
/// All source spans must be measured over Value, not over Text. The parser
/// can analyze Text for convenience, but every emitted span is translated
/// back through the text mapping before it is returned. This prevents later
/// behavior such as JSON escape processing from changing the meaning of an
/// expression offset.
/// </remarks>
public readonly record struct WorkflowValueSpan(int Offset, int Length)
{
    /// <summary>
    /// Gets the zero based exclusive end offset.
    /// </summary>
    public int End => Offset + Length;
}
