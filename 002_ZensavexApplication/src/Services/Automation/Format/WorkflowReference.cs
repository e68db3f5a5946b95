using System;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// A variable, input, or secret access discovered while parsing workflow text.
/// </summary>
/// <remarks>
/// Reference role is intentionally not stored here: readers, writers, and
/// secret/input resolution are filesystem semantics. This type only records the
/// source-backed fact that an expression path read from a workflow root.
/// </remarks>
/// <param name="Root">
/// The workflow root that the path starts from.
/// </param>
/// <param name="NodeId">
/// The node id for an action-output reference.
/// </param>
/// <param name="Path">
/// The canonical normalized path beneath <paramref name="Root"/>.
/// </param>
/// <param name="Text">
/// The source text as written by the workflow author.
/// </param>
/// <param name="Span">
/// The source-backed span in the original <c>Value</c> text for the complete
/// reference.
/// </param>
/// <param name="NodeIdSpan">
/// The source-backed span for the action-output node id, when available.
/// </param>
public sealed record WorkflowReference(
    WorkflowReferenceRoot Root,
    string? NodeId,
    string Path,
    string Text,
    WorkflowValueSpan Span,
    WorkflowValueSpan? NodeIdSpan);
