/*
 * Pairs a required Kind and an optional Event with Statuses. Statuses passes through
 * RunCollections.OrEmpty on both the constructor and init paths.
 */
using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

public sealed record RuleCompletion(
    string Kind,
    ImmutableArray<string> Statuses = default,
    string? Event = null)
{
    public ImmutableArray<string> Statuses
    {
        get;
        init => field = RunCollections.OrEmpty(value);
    } = RunCollections.OrEmpty(Statuses);
}
