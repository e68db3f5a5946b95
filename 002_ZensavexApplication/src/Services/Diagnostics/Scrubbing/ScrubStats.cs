using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// What the scrubber hid. Dropped lines carry no trace, by design, so this is how a user who
/// unticked a category learns that a completely different category took some away, instead
/// of assuming the tool replaced those values. Counts only; never any content.
/// </summary>
public sealed class ScrubStats
{
    /// <summary>
    /// The share of meaningful lines the removal rule (the catch-all) dropping that makes a
    /// sample read as more redacted than legible. Set by comparing the same removal share
    /// with the scrubber on and off across real large captures:
    /// no capture reached 2%, and the two most redacted reached 5.2% and 11.4%.
    /// </summary>
    public const double UncertainThreshold = 0.02;

    /// <summary>
    /// Reason keys compare ordinally, so reasons differing only in case count separately.
    /// </summary>
    private readonly Dictionary<string, int> _removedByReason = new(StringComparer.Ordinal);

    /// <summary>
    /// Meaningful lines in the input (blank ones excluded): the denominator of
    /// <see cref="RemovedFraction"/>.
    /// </summary>
    public int LinesIn { get; private set; }

    /// <summary>Values replaced in place by a placeholder, on lines kept or placeholder-only.</summary>
    public int ValuesReplaced { get; private set; }

    /// <summary>Git output lines dropped by the story category, whatever the rule said of them.</summary>
    public int GitLinesRemoved { get; private set; }

    /// <summary>Lines dropped whole, all reasons combined.</summary>
    public int LinesRemoved { get; private set; }

    /// <summary>
    /// Lines dropped whole, by the line whose shape decided each one. The full scrub never
    /// removes anything on its own, so a state with removals missing from this breakdown is
    /// a removal rule gone wrong: one the tests can assert is not there.
    /// </summary>
    public IReadOnlyDictionary<string, int> RemovedByReason => _removedByReason;

    /// <summary>
    /// The share of meaningful lines that the removal rule alone dropped. Deliberately
    /// excludes what the explicit story categories drop: those read as deliberate, a user
    /// asked for them, while the rule reads as something lost, and only the rule is the
    /// signal that pointing at a file would likely be better.
    /// </summary>
    public double RemovedFraction => LinesIn == 0 ? 0 : (double)LinesRemoved / LinesIn;

    /// <summary>True when the removal rule dropped more than <see cref="UncertainThreshold"/> of the input.</summary>
    public bool IsUncertain => RemovedFraction > UncertainThreshold;

    /// <summary>The footer the scrubbed output ends with.</summary>
    public string Summary
    {
        get
        {
            // Counts format with invariant group separators, so 1234 reads "1,234" regardless of
            // the user's culture.
            var values = ValuesReplaced == 1 ? "1 value replaced" : Format(ValuesReplaced) + " values replaced";
            var gitLines = GitLinesRemoved == 1
                ? "1 line of git output removed"
                : Format(GitLinesRemoved) + " lines of git output removed";
            // Removed-by-rule counts are not in the footer; only replacements and git-output
            // removals are shown.
            return $"{values} · {gitLines}";
        }
    }

    /// <summary>Folds another document's stats into these, for a result covering several files.</summary>
    public void Add(ScrubStats other)
    {
        // Summing counts and fractions stays consistent: the combined RemovedFraction is total
        // removed over total lines, not an average of fractions.
        LinesIn += other.LinesIn;
        ValuesReplaced += other.ValuesReplaced;
        GitLinesRemoved += other.GitLinesRemoved;
        LinesRemoved += other.LinesRemoved;
        foreach (var (reason, count) in other._removedByReason)
        {
            // A reason missing here starts at zero, so merging never drops a reason the other side
            // had.
            _removedByReason[reason] = _removedByReason.GetValueOrDefault(reason) + count;
        }
    }

    internal void CountLine() => LinesIn++;
    internal void CountReplaced(int count = 1) => ValuesReplaced += count;
    internal void CountGitLines(int count) => GitLinesRemoved += count;

    internal void CountRemoved(string reason)
    {
        // Every removal bumps both the total and its reason, so the breakdown always sums to
        // LinesRemoved.
        LinesRemoved++;
        _removedByReason[reason] = _removedByReason.GetValueOrDefault(reason) + 1;
    }

    private static string Format(int n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
}
