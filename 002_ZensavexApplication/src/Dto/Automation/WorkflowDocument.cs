using System.Collections.Immutable;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The loaded workflow document. It carries the source <see cref="YamlDocument"/>, the assembled
/// <see cref="WorkflowGraph"/>, the diagnostics raised while parsing/graphing, and the source text and
/// line map.
/// </summary>
public sealed record WorkflowDocument(
    YamlDocument Tree,
    WorkflowGraph Graph,
    ImmutableArray<WorkflowDiagnostic> Diagnostics,
    string Text,
    YamlLineMap Lines)
{
    /// <summary>Whether the document carries at least one error diagnostic.</summary>
    public bool HasErrors => Diagnostics.Any(d => d.IsError);
}
