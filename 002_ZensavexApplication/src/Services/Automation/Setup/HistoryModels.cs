using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>A compact fact about something the agent actually did over the window; counts only, never a command string.</summary>
public sealed record HistoryEvidenceFact(
    string Id,
    string Kind,
    string Name,
    string Project,
    int Count,                           // occurrences in the window
    int Sessions,
    int Days,                            // distinct days it occurred
    string FirstSeen,                    // ISO date, this window only
    string LastSeen,
    ImmutableArray<string> ExampleIds)   // occurrence ids of anonymized examples
{
    /// <summary>
    /// Only facts of kind "system" map to a system kind; every other kind yields null without
    /// calling HistorySignals.KindOfSystem, so Name is only interpreted as a system name there.
    /// </summary>
    public string? SystemKind => Kind == "system" ? HistorySignals.KindOfSystem(Name) : null;
    /// <summary>
    /// Optional and set only through an initializer, so positional construction leaves it null; it
    /// takes no part in the positional parameters but still counts in record equality.
    /// </summary>
    public string? Confidence { get; init; }
}

/// <summary>The window a digest covers, a null From meaning open on the early end.</summary>
public sealed record HistoryDigestWindow(string? From, string To);

/// <summary>An anonymized projection of the local usage store: the prompt-bound form of usage history. Carries counts, distinct days, and occurrence ids only, never a command string.</summary>
public sealed record HistoryDigestModel(
    HistoryDigestWindow Window,
    string Language,
    HistoryDigestTotals Totals,
    ImmutableArray<HistoryDigestProject> Projects,
    ImmutableArray<HistoryDigestSystem> Systems,
    ImmutableArray<HistoryDigestHost> Hosts,
    ImmutableArray<HistoryDigestCluster> Clusters,
    ImmutableArray<HistoryDigestEntry> Openers,
    ImmutableArray<HistoryDigestDecision> Decisions,
    ImmutableArray<HistoryDigestSequence> Sequences)
{
    /// <summary>The prompt-bound fact set, empty unless set.</summary>
    public ImmutableArray<HistoryEvidenceFact> Facts { get; init; } = [];

    /// <summary>A few anonymized occurrences per fact.</summary>
    public ImmutableArray<HistoryDigestEntry> EvidenceExamples { get; init; } = [];
}

/// <summary>
/// Claude and Codex are per-source prompt counts, kept beside Prompts and not checked against it.
/// </summary>
public sealed record HistoryDigestTotals(int Prompts, int Sessions, int Projects, int Days, int Claude, int Codex);
