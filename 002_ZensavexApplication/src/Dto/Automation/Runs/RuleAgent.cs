/*
 * Holds optional Profile and Harness strings plus an EffortBySize map. The map passes through
 * RunCollections.OrEmptyOrdinal whether it is set by the constructor, an initializer or a
 * with-expression.
 */
using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

public sealed record RuleAgent(
    string? Profile = null,
    string? Harness = null,
    ImmutableSortedDictionary<string, string>? EffortBySize = null)
{
    public ImmutableSortedDictionary<string, string> EffortBySize
    {
        get;
        init => field = RunCollections.OrEmptyOrdinal(value);
    } = RunCollections.OrEmptyOrdinal(EffortBySize);
}
