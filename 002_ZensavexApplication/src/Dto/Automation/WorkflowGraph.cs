using System.Collections.Immutable;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Dto.Automation;

/// <summary>One workflow edge. <paramref name="From" /> is the source node id; <paramref name="To" /> is the target; <paramref name="Slot" /> names where the edge came from; <paramref name="ExitKey" /> is the exit key or <see langword="null" />; <paramref name="Index" /> is the 0-based link index or <see langword="null" />; <paramref name="Path" /> is the path of the authoring site; <paramref name="ToPath" />/<paramref name="ToSpan" /> locate the target; <paramref name="Label" /> is an optional label; <paramref name="IsBack" /> marks a backward edge; <paramref name="IsFailure" /> marks a failure edge; <paramref name="CaseValue" /> is the case value for a switch arm or <see langword="null" />.</summary>
public sealed record WorkflowEdge(
    string From,
    string To,
    string Slot,
    string? ExitKey,
    int? Index,
    YamlPath Path,
    YamlPath ToPath,
    YamlSpan? ToSpan,
    string? Label,
    bool IsBack,
    bool IsFailure,
    WorkflowCaseValue? CaseValue);

/// <summary>
/// The value of one of a <c>switch:</c> node's arms (see <see cref="WorkflowEdge.CaseValue" />): the raw case key, the normalized <c>Value</c>, and the kind it read as (<see cref="WorkflowLiteralKind" />).
/// </summary>
public sealed record WorkflowCaseValue(
    string Key,
    string Value,
    WorkflowLiteralKind Kind);
