using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// A task-local element as a definition line carries it (spec 338 / 340): its conventional
/// envelope (?-meta), or the authored fragment with its own mechanical fields
/// stripped (the Uses path). Engine-internal and transient — the fold carries what the
/// walk needs, so nothing here serializes back to a document.
/// </summary>
public sealed record LocalElement(
    int Schema,
    string Id,
    string? Title,
    ImmutableArray<string> Argv,
    ImmutableArray<string> Inputs,
    int TimeoutSeconds,
    bool ReadOnly)
{
    public const int CurrentSchema = 1;
    public const string UsesPrefix = "local.";

    /// <summary>
    /// Normalized here and in the init setters so both construction and with-expressions yield an
    /// empty array rather than a default one.
    /// </summary>
    private readonly ImmutableArray<string> argv = RunCollections.OrEmpty(Argv);
    private readonly ImmutableArray<string> inputs = RunCollections.OrEmpty(Inputs);

    public ImmutableArray<string> Argv
    {
        get => argv;
        init => argv = RunCollections.OrEmpty(value);
    }

    public ImmutableArray<string> Inputs
    {
        get => inputs;
        init => inputs = RunCollections.OrEmpty(value);
    }

    /// <summary>The element's reference — what a step's Uses names and a log line cites.</summary>
    [JsonIgnore]
    public string Uses => UsesPrefix + Id;
}
