using System.Collections.Immutable;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// One <c>then/loop</c> or <c>eventing/loop</c> shape - a synthetic identifier, optional human name,
/// the member node ids in declared order, an optional iteration cap with its warn-and-continue
/// diagnostic position, and the <c>loop:</c> key's caret span.
/// </summary>
/// <remarks>
/// Member references are the raw identifier strings as authored; resolution to actual
/// <see cref="WorkflowNode"/> entries is the diagnostics layer's job. An absent iteration cap
/// leaves <see cref="MaxIterations"/> at <see langword="null"/>. Loops are not nodes - they own
/// no namespace per the spec's Identifiers section - so they have no <see cref="WorkflowNode"/>
/// analogue with an inspectable mapping. The immutable record pairs with the exhaustive-switch
/// discipline (:ec MSG-26) on the workflow shape its members reference.
/// </remarks>
public sealed record WorkflowLoop(
    string Id,
    string? Name,
    ImmutableArray<string> Members,
    int? MaxIterations,
    string? OnLimit,
    YamlPath Path,
    YamlSpan? KeySpan);
