using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// What is analysed for one setup run.
///
/// <para>
/// Every field downstream code uses is typed here, so the model cannot
/// invent whatever it pleases and have it land where the services expect
/// it. Only <see cref="Model"/> is what gets serialised into the prompt -
/// the two maps are rebuilt on the services' side from their own <c>Id</c>,
/// so the three can never drift apart.
/// </para>
///
/// <para>
/// Citations go to <see cref="Examples"/>, keyed by a per-run id of the
/// model's own choosing.
/// </para>
/// </summary>
public sealed record HistoryDigest(
    string Text,
    HistoryDigestModel Model,
    ImmutableDictionary<string, HistoryExample> Examples,
    ImmutableDictionary<string, string> ProjectNames)
{
    /// Fewer prompts than this and nothing here is clustered or quoted - the
    /// sample is too small to be more than a handful of anecdotes.
    public const int MinPrompts = 30;

    /// <summary>
    /// Read straight through to the model, so it is never stored twice and cannot disagree with
    /// what was serialised.
    /// </summary>
    public string Language => Model.Language;

    /// <summary>
    /// True when either guard fails: fewer than MinPrompts prompts, or no clusters at all. A
    /// default (uninitialised) Clusters array counts as empty rather than throwing, so a model that
    /// omitted clusters still reads as thin.
    /// </summary>
    public bool IsThin => Model.Totals.Prompts < MinPrompts || Model.Clusters.IsDefaultOrEmpty;
}

/// <summary>One prompt the examples may quote.</summary>
public sealed record HistoryExample(
    string Id,
    string Text,
    string ProjectId,
    string ProjectName,
    string Source,
    DateOnly On);

/// <summary>
/// What the model sees, per the appendix's Stage 1 schema.
///
/// <para>
/// <c>Openers</c>, <c>Decisions</c> and <c>Sequences</c> carry no ids - a
/// model that quotes should not be asked to number. The builder labels them
/// by position instead: <c>opener:0</c>, <c>decision:1</c>, <c>sequence:2</c>.
/// </para>
/// </summary>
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
    ImmutableArray<HistoryDigestSequence> Sequences);

/// <summary>
/// From and To stay strings as the model's schema gives them; nothing here parses or orders them.
/// </summary>
public sealed record HistoryDigestWindow(string From, string To);

/// <summary>
/// Claude and Codex are per-source prompt counts, kept beside Prompts and not checked against it.
/// </summary>
public sealed record HistoryDigestTotals(int Prompts, int Sessions, int Projects, int Days, int Claude, int Codex);
