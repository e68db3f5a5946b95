/*
 * Holds only Sizes. Any value, including the default array, passes through RunCollections.OrEmpty
 * from the constructor or an init assignment.
 */
using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

public sealed record RulePlanApproval(ImmutableArray<string> Sizes = default)
{
    public ImmutableArray<string> Sizes
    {
        get;
        init => field = RunCollections.OrEmpty(value);
    } = RunCollections.OrEmpty(Sizes);
}
