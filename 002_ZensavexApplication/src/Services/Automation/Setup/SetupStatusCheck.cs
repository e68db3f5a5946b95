namespace Zensavex.Application.Services.Automation.Setup;

using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;

/// <summary>One configured project's status-axes probe: declared statuses, a sample item's status value, permitted transitions, and known release names (via a cheap read).</summary>
public sealed record SetupStatusCheck(
    string ProjectKey,
    bool Ok,
    string Error,
    ImmutableArray<string> Statuses,
    string SampleKey,
    string SampleStatus,
    ImmutableArray<string> Transitions,
    ImmutableArray<string> KnownNames,
    DateTimeOffset At)
{
    /// <summary>
    /// All three arrays are normalized through RunCollections.OrEmpty, so a failed probe with Ok
    /// false can pass default arrays and consumers still read them as empty.
    /// </summary>
    public ImmutableArray<string> Statuses { get; init; } = RunCollections.OrEmpty(Statuses);

    public ImmutableArray<string> Transitions { get; init; } = RunCollections.OrEmpty(Transitions);

    public ImmutableArray<string> KnownNames { get; init; } = RunCollections.OrEmpty(KnownNames);
}
