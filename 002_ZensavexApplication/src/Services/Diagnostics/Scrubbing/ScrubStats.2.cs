/*
 * Tallies what scrubbing one item did: lines seen, values replaced, git output lines removed, and
 * lines removed per reason. The scrubber calls the internal Count methods as it walks lines, and
 * Add folds another report's counters and reasons into this one.
 */
using System.Globalization;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>Per-item scrub report. Counters are line-granular.</summary>
public sealed class ScrubStats
{
    /// <summary>Above this removed fraction the item is flagged as
    /// uncertain.</summary>
    public const double UncertainThreshold = 0.02;

    /// <summary>
    /// Ordinal keys, so reasons that differ only in case count separately.
    /// </summary>
    private readonly Dictionary<string, int> _removedByReason = new(StringComparer.Ordinal);

    public int LinesIn { get; private set; }
    public int ValuesReplaced { get; private set; }
    public int GitLinesRemoved { get; private set; }
    public int LinesRemoved { get; private set; }

    public IReadOnlyDictionary<string, int> RemovedByReason => _removedByReason;

    /// <summary>
    /// No input lines yields 0 instead of dividing by zero. For example, 3 removed of 100 lines is
    /// 0.03, which is above 0.02, so the item is uncertain.
    /// </summary>
    public double RemovedFraction => LinesIn == 0 ? 0 : (double)LinesRemoved / LinesIn;

    /// <summary>
    /// Strictly greater: exactly 2 of 100 lines is not flagged.
    /// </summary>
    public bool IsUncertain => RemovedFraction > UncertainThreshold;

    /// <summary>"247 values replaced · 18 lines of git output removed" —
    /// the reference card summary format.</summary>
    public string Summary =>
        $"{Plural(ValuesReplaced, "value replaced", "values replaced")} · "
        + $"{Plural(GitLinesRemoved, "line of git output removed", "lines of git output removed")}";

    public void Add(ScrubStats other)
    {
        LinesIn += other.LinesIn;
        ValuesReplaced += other.ValuesReplaced;
        GitLinesRemoved += other.GitLinesRemoved;
        LinesRemoved += other.LinesRemoved;
        // A reason absent here starts from zero.
        foreach (var (reason, count) in other._removedByReason)
            _removedByReason[reason] = _removedByReason.GetValueOrDefault(reason) + count;
    }

    internal void CountLine() => LinesIn++;
    internal void CountReplaced(int count = 1) => ValuesReplaced += count;
    /// <summary>
    /// Git lines feed only the summary, not LinesRemoved or RemovedFraction.
    /// </summary>
    internal void CountGitLines(int count) => GitLinesRemoved += count;

    internal void CountRemoved(string reason)
    {
        LinesRemoved++;
        _removedByReason[reason] = _removedByReason.GetValueOrDefault(reason) + 1;
    }

    /// <summary>
    /// 1 gives "1 value replaced", 0 gives "0 values replaced", and 1234 gives "1,234 values
    /// replaced" through the invariant N0 format.
    /// </summary>
    private static string Plural(int n, string one, string many) =>
        n == 1 ? $"1 {one}" : $"{Format(n)} {many}";

    private static string Format(int n) => n.ToString("N0", CultureInfo.InvariantCulture);
}
