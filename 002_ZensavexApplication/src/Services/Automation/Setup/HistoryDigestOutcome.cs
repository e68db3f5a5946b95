using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// The full result of one history sweep: the digest itself plus enough about the scan that
/// produced it to drive progress reporting, honest user messaging, and the analytics facts.
/// </summary>
/// <param name="Digest">The extracted digest (see <see cref="HistoryDigest"/>).</param>
/// <param name="SourcesRead">The sources that were read.</param>
/// <param name="SourcesMissing">The sources that were absent or unreadable.</param>
/// <param name="Truncated">Whether the scan stopped at a ceiling rather than exhausting every source.</param>
/// <param name="PromptsRead">How many prompt entries the scan processed.</param>
/// <param name="PromptsUsed">How many of <paramref name="PromptsRead"/> reached <paramref name="Digest"/>.</param>
/// <param name="WindowWidened">Whether the window was widened at least once.</param>
/// <param name="ClaudeProfiles">The distinct Claude profile directories discovered this sweep.</param>
public sealed record HistoryDigestOutcome(
    HistoryDigest Digest,
    ImmutableArray<string> SourcesRead,
    ImmutableArray<string> SourcesMissing,
    bool Truncated,
    int PromptsRead,
    int PromptsUsed,
    bool WindowWidened,
    ImmutableArray<string> ClaudeProfiles = default)
{
    /// <summary>Whether the sweep stopped before reading the whole window.</summary>
    public bool Cancelled { get; init; }

    /// <summary>The dates the sweep covered.</summary>
    public (DateTimeOffset Start, DateTimeOffset End) Coverage { get; init; }

    /// <summary>
    /// A positional record parameter with a matching explicit property is not auto-assigned, so
    /// this initializer is the only path from the constructor argument to the backing field;
    /// omitting it would leave profiles empty.
    /// </summary>
    private readonly ImmutableArray<string> _claudeProfiles =
        ClaudeProfiles.IsDefault ? ImmutableArray<string>.Empty : ClaudeProfiles;

    /// <summary>Coerces a default (never-assigned) <see cref="ImmutableArray{T}"/> to empty, so callers never have to.</summary>
    public ImmutableArray<string> ClaudeProfiles
    {
        // Never returns a default array, so Length and enumeration are always valid here.
        get => _claudeProfiles;
        // Also coerces on "with" expressions and object initializers, so a default array assigned
        // after construction still reads as empty.
        init => _claudeProfiles = value.IsDefault ? ImmutableArray<string>.Empty : value;
    }

    /// <summary>
    /// The counts-only projection of this sweep — what analytics may record, derived from
    /// <see cref="Digest"/> and <see cref="ClaudeProfiles"/>.
    /// </summary>
    public HistoryDigestFacts Facts => HistoryDigestFacts.Of(Digest, ClaudeProfiles);
}
