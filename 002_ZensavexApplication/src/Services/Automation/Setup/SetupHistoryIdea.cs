using System.Collections.Immutable;
using Zensavex.Application.Services.Automation;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// A setup idea grounded in developer evidence.
/// </summary>
public sealed record SetupHistoryIdea(
    string Kind,
    string Title,
    string Project,
    string Trigger,
    string Work,
    string Outcome,
    ImmutableArray<string> FactIds,
    ImmutableArray<string> Capabilities)
{
    /// <summary>Coverage scope label.</summary>
    public string? ScopeLabel { get; init; }

    /// <summary>What the idea does, in one line: the work and what comes of it.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Text => Work + " → " + Outcome;
    /// <summary>
    /// Empty rather than null when unset, so callers can compare without null checks.
    /// </summary>
    public string Fingerprint { get; init; } = "";
    public string Proof { get; init; } = "";
}
