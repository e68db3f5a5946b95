namespace Zensavex.Application.Services.Automation.Setup;

using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;

/// <summary>One AI-generated conformance question (a combo of observations as options).</summary>
public sealed record SetupQuestion(
    string Id,
    string Text,
    ImmutableArray<SetupOption> Options,
    bool Multi,
    bool AllowFreeText,
    string Source)
{
    /// <summary>
    /// Redeclaring the positional property lets the initializer normalize it, so a default array
    /// from the constructor is replaced by RunCollections.OrEmpty and later enumeration never meets
    /// an uninitialized array.
    /// </summary>
    public ImmutableArray<SetupOption> Options { get; init; } = RunCollections.OrEmpty(Options);
}
