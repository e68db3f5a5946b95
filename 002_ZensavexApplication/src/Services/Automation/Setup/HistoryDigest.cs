using System.Collections.Immutable;
using System.Globalization;
using Zensavex.Domain;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// What the optimiser shows the model in place of raw prompts: the rendered
/// digest text, its structured counterpart, and a lookup table from line ids
/// to raw prompts for whatever a proposal quotes back.
/// </summary>
public sealed record HistoryDigest(
    string Text,
    HistoryDigestModel Model,
    ImmutableDictionary<string, HistoryExample> Examples,
    ImmutableDictionary<string, string> ProjectNames) {

    /// <summary>
    /// Below this, clustering produces one-member clusters and nothing else.
    /// </summary>
    public const int MinPrompts = 30;

    /// <summary>
    /// Language has no storage of its own and always follows the model.
    /// </summary>
    public string Language => Model.Language;

    /// <summary>
    /// Clustering came back incomplete. Mirrors
    /// <see cref="ClaudeUserMessagesDigest.PartialCoverage"/>.
    /// </summary>
    public bool PartialCoverage { get; init; }

    /// <summary>
    /// Re-render at the shorter prompt budget.
    /// </summary>
    public HistoryDigest Shrink() => HistoryDigestBuilder.Shrink(this);

    /// <summary>Nothing worth grouping — too few prompts or no clusters.</summary>
    public bool IsThin => Model.Totals.Prompts < MinPrompts || Model.Clusters.IsDefaultOrEmpty;

    /// <summary>What the redactor replaced.</summary>
    public HistoryMaskCounts Masks => HistoryRedactor.CountMasks(Text);
}

/// <summary>
/// The answerable-up-front slice of the digest — everything a proposer can be
/// confidently asked about. Every member here is something the digest already
/// commits to or that the caller supplies.
/// </summary>
public sealed record HistoryDigestFacts(
    int Prompts,
    int Claude,
    int Codex,
    DateOnly? From,
    DateOnly? To,
    ImmutableArray<string> ClaudeProfiles,
    HistoryMaskCounts Masks,
    int Characters) {

    /// <summary>
    /// The positional parameter is captured here so a default array passed to the constructor also
    /// reads as empty; the init accessor below covers later with-expressions and initialisers.
    /// </summary>
    private readonly ImmutableArray<string> claudeProfiles = ClaudeProfiles.IsDefault ? [] : ClaudeProfiles;

    /// <summary>
    /// Which Claude Code profiles the prompts came from. Never default — an
    /// unset value reads as empty.
    /// </summary>
    public ImmutableArray<string> ClaudeProfiles {
        get => claudeProfiles;
        init => claudeProfiles = value.IsDefault ? [] : value;
    }

    /// <summary>
    /// These sit outside the positional list, so a directly constructed instance leaves them at
    /// zero or false unless set; Of always fills them from the digest totals.
    /// </summary>
    public int Sessions { get; init; }
    public int Days { get; init; }
    public bool PartialCoverage { get; init; }

    /// <summary>Prompts the first-pass call actually saw. The rest are counted, not read.</summary>
    public int ReadingPass { get; init; }

    /// <summary>
    /// What the optimiser owes the proposer. Derived, not stored —
    /// <see cref="HistoryDigest"/> already carries the counts.
    /// </summary>
    public static HistoryDigestFacts Of(HistoryDigest digest, ImmutableArray<string> claudeProfiles = default) {
        // Null is rejected up front because every count below is read through the digest.
        ArgumentNullException.ThrowIfNull(digest);
        var totals = digest.Model.Totals;
        // Characters is the rendered text length, so it reflects whatever budget the digest was
        // last rendered at, and Masks is recounted from that same text on each call.
        return new HistoryDigestFacts(
                totals.Prompts,
                totals.Claude,
                totals.Codex,
                Day(digest.Model.Window.From),
                Day(digest.Model.Window.To),
                claudeProfiles,
                digest.Masks,
                digest.Text.Length) {
            Sessions = totals.Sessions,
            Days = totals.Days,
            PartialCoverage = digest.PartialCoverage
        };
    }

    /// <summary>
    /// Only an exact ISO yyyy-MM-dd date parses, independent of the current culture; anything else,
    /// including null or an empty window bound, yields null rather than throwing.
    /// </summary>
    private static DateOnly? Day(string text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day
            : null;
}

/// <summary>One prompt, by the line id it was numbered under in the digest.</summary>
public sealed record HistoryExample(
    string Id,
    string Text,
    string ProjectId,
    string? ProjectName,
    string Source,
    DateOnly On);
