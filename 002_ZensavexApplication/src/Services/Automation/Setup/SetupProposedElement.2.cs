/*
 * Holds a proposed element's id, title, argument list, inputs, timeout and flags, and converts it
 * into a LocalElement.
 */
namespace Zensavex.Application.Services.Automation.Setup;

using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;

/// <summary>An AI-proposed element (not yet in local.yaml, maybe not confirmed). Batch-checked, dryRun-compiled, then persisted.</summary>
public sealed record SetupProposedElement(
    string Id,
    string Title,
    ImmutableArray<string> Argv,
    ImmutableArray<string> Inputs,
    int TimeoutSeconds,
    bool ReadOnly,
    bool Confirmed)
{
    /// <summary>
    /// Argv holds what RunCollections.OrEmpty returns for the positional value, not the raw
    /// argument.
    /// </summary>
    public ImmutableArray<string> Argv { get; init; } = RunCollections.OrEmpty(Argv);

    /// <summary>
    /// Inputs is treated the same way as Argv.
    /// </summary>
    public ImmutableArray<string> Inputs { get; init; } = RunCollections.OrEmpty(Inputs);

    /// <summary>
    /// Passes the constant 1 first; Confirmed is not carried into the LocalElement.
    /// </summary>
    public LocalElement ToElement()
        => new(1, Id, Title, Argv, Inputs, TimeoutSeconds, ReadOnly);
}
