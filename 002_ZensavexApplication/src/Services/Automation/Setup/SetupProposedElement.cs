using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// An element proposed for the manifest, from a value the operator
/// gave rather than from graph content.
/// </summary>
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
    /// Re-declared so a default array from the constructor becomes empty before ToElement passes it
    /// on; Inputs below follows the same rule.
    /// </summary>
    public ImmutableArray<string> Argv { get; init; } =
        RunCollections.OrEmpty(Argv);

    /// <summary>
    /// A `with` expression that sets Argv or Inputs skips these initializers, so its array reaches
    /// the manifest element unchanged.
    /// </summary>
    public ImmutableArray<string> Inputs { get; init; } =
        RunCollections.OrEmpty(Inputs);

    /// <summary>
    /// The element as it stands in the manifest.
    /// </summary>
    /// <summary>What is wrong with this definition (such as two conflicting ones under one id); null when nothing is.</summary>
    public string? Problem { get; init; }

    public LocalElement ToElement() =>
        new(1, Id, Title, Argv, Inputs,
            TimeoutSeconds, ReadOnly);
}
