using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Services;

/// <summary>
/// Parses a git unified diff (<c>git diff -U{n}</c>) into a <see cref="DiffDocument"/>.
///
/// <para>Pure text-in / model-out: no git, no IO, no Avalonia. That keeps it trivially
/// unit-testable and reusable by both the content factory and anything else that already
/// has raw diff text in hand.</para>
///
/// <para>The parser only looks at the <c>@@</c> headers and the <c>+</c>/<c>-</c>/<c> </c>
/// lines in between — everything before the first <c>@@ </c> header (the <c>diff --git</c>,
/// <c>index</c>, <c>---</c>, <c>+++</c> preamble) is ignored, since the tab title already
/// names the file. A binary marker is detected instead of producing garbage lines.</para>
///
/// <para>Word-level diffs are computed in a second pass over those parsed lines — see
/// <see cref="ApplyWordDiff"/> — storing the spans on each <see cref="DiffLine"/> for the
/// view to consume via <see cref="DiffLine.WordDiffs"/>.</para>
/// </summary>
public static class DiffParser
{
    /// <summary>
    /// Parses <paramref name="unifiedDiff"/> for the file at
    /// <paramref name="filePath"/> (recorded on the result for the tab title). An empty
    /// input, or one without any hunk header, yields a non-binary <see cref="DiffDocument"/>
    /// with no hunks.
    /// </summary>
    public static DiffDocument Parse(string filePath, string unifiedDiff)
    {
        // Null and empty input both short-circuit here, so the split below never has to cope with
        // a null string.
        if (string.IsNullOrEmpty(unifiedDiff))
            return EmptyDocument(filePath, isBinary: false);

        // Normalize CRLF so line-iteration logic doesn't have to special-case it everywhere.
        var rawLines = unifiedDiff.Replace("\r\n", "\n").Split('\n');

        // Binary detection runs before hunk parsing so a base85 patch body is never misread as
        // diff lines; the result carries no hunks and no row maps.
        if (IsBinaryDiff(rawLines))
            return EmptyDocument(filePath, isBinary: true);

        // Hunks must be fully parsed before the word-diff pass, because that pass pairs removed
        // and added lines across a whole run.
        var hunks = ParseHunks(rawLines);
        ApplyWordDiff(hunks);

        // Each hunk's line list becomes one layout block, so a removed/added run never spans two
        // hunks.
        return Layout(filePath, hunks, hunks.Select(h => h.Lines));
    }

    private static DiffDocument EmptyDocument(string filePath, bool isBinary) =>
        new(
            filePath,
            isBinary,
            Array.Empty<DiffHunk>(),
            string.Empty, string.Empty, string.Empty,
            Array.Empty<DiffLine>(), Array.Empty<DiffLine>(), Array.Empty<DiffLine>());

    /// <summary>
    /// Returns false as soon as the first hunk header is seen, even if a marker appeared earlier;
    /// only a preamble without any hunk counts as binary.
    /// </summary>
    private static bool IsBinaryDiff(string[] rawLines)
    {
        // git prints either a short marker ("Binary files ... differ") or a full base85
        // patch ("GIT binary patch") for binary content, instead of hunks. Either reliably
        // appears before the first '@@' header — a text diff can't contain it there (a
        // genuine text change line would be '+'/'-'-prefixed, not this bare preamble line).
        var sawBinaryMarker = false;
        foreach (var line in rawLines)
        {
            if (line.StartsWith("@@ ", StringComparison.Ordinal))
                return false;
            if (sawBinaryMarker)
                continue;
            if (line.StartsWith("Binary files ", StringComparison.Ordinal) && line.Contains(" differ"))
                sawBinaryMarker = true;
            else if (line.StartsWith("GIT binary patch", StringComparison.Ordinal))
                sawBinaryMarker = true;
        }
        return sawBinaryMarker;
    }

    private static List<DiffHunk> ParseHunks(string[] rawLines)
    {
        var hunks = new List<DiffHunk>();
        // One shared cursor walks the whole input; the inner body loop advances it, so the outer
        // loop resumes exactly where a hunk stopped.
        var index = 0;

        while (index < rawLines.Length)
        {
            var match = HunkHeaderRegex.Match(rawLines[index]);
            if (!match.Success)
            {
                index++;
                continue;
            }

            int oldStart = int.Parse(match.Groups["oldStart"].Value, CultureInfo.InvariantCulture);
            // A header like "@@ -5 +5 @@" omits the count, which means one line, hence the default
            // of 1.
            int oldCount = match.Groups["oldCount"].Success
                ? int.Parse(match.Groups["oldCount"].Value, CultureInfo.InvariantCulture)
                : 1;
            int newStart = int.Parse(match.Groups["newStart"].Value, CultureInfo.InvariantCulture);
            int newCount = match.Groups["newCount"].Success
                ? int.Parse(match.Groups["newCount"].Value, CultureInfo.InvariantCulture)
                : 1;
            var context = match.Groups["context"].Value;

            // The header itself is kept as the hunk's first line (kind Hunk) with no line numbers,
            // so the views can render it as a separator row.
            var lines = new List<DiffLine> { new(rawLines[index], DiffLineKind.Hunk) };

            // Counters start at the header's start values and advance per line: after "@@ -10,3
            // +12,4 @@", a context line is old 10 / new 12, the next removed line is old 11, and
            // so on.
            var oldLineNumber = oldStart;
            var newLineNumber = newStart;
            index++;

            // Hunk body: ' ' context / '-' removed / '+' added. "\ No newline at end of
            // file" is a terminator for the preceding Removed/Added run, not content, so
            // it's skipped here without consuming a line number. A blank line also ends the
            // hunk (only occurs if a source line was literally empty with no prefix, which
            // --no-color never emits as an empty string on its own, but be tolerant).
            while (index < rawLines.Length)
            {
                var raw = rawLines[index];
                // The index is advanced before breaking, so the blank line is consumed and never
                // seen as the start of the next hunk.
                if (raw.Length == 0)
                {
                    index++;
                    break;
                }

                char prefix = raw[0];
                // A new hunk header ends this body without being consumed; the outer loop re-reads
                // it as the next header.
                if (prefix == '@')
                    break;
                // The next file's preamble also ends the body, so its "---"/"+++" lines are not
                // taken as a removed/added line.
                if (prefix == 'd' && raw.StartsWith("diff --git", StringComparison.Ordinal))
                    break;
                if (prefix == '\\')
                {
                    index++;
                    continue;
                }

                // raw is non-empty here, because the empty case was handled above; the guard never
                // takes its false branch.
                var text = raw.Length > 0 ? raw.Substring(1) : string.Empty;
                DiffLine line;
                switch (prefix)
                {
                    case ' ':
                        line = new DiffLine(text, DiffLineKind.Context)
                        {
                            OldLineNumber = oldLineNumber++,
                            NewLineNumber = newLineNumber++,
                        };
                        break;
                    case '-':
                        // Removed lines advance only the old counter and added lines only the new
                        // one, so the two numberings drift apart exactly by the net change.
                        line = new DiffLine(text, DiffLineKind.Removed) { OldLineNumber = oldLineNumber++ };
                        break;
                    case '+':
                        line = new DiffLine(text, DiffLineKind.Added) { NewLineNumber = newLineNumber++ };
                        break;
                    default:
                        // Unknown prefix (shouldn't happen with well-formed git diff output
                        // and --no-color); skip rather than guess.
                        index++;
                        continue;
                }

                lines.Add(line);
                index++;
            }

            // The counts are stored as read from the header; they are not checked against the
            // number of body lines collected.
            hunks.Add(new DiffHunk(oldStart, oldCount, newStart, newCount, context, lines));
        }

        return hunks;
    }

    /// <summary>
    /// Word diffs pair the k-th removed line with the k-th added line of each adjacent
    /// removed-then-added run. Leftover lines on the longer side get no word diff, e.g. 3 removed
    /// and 1 added give one pair.
    /// </summary>
    private static void ApplyWordDiff(List<DiffHunk> hunks)
    {
        foreach (var hunk in hunks)
        {
            var lines = hunk.Lines;
            var i = 0;
            while (i < lines.Count)
            {
                // An Added run with no Removed run before it is skipped here one line at a time
                // and never paired.
                if (lines[i].Kind != DiffLineKind.Removed)
                {
                    i++;
                    continue;
                }

                var removedStart = i;
                while (i < lines.Count && lines[i].Kind == DiffLineKind.Removed)
                    i++;
                var removedEnd = i;

                var addedStart = i;
                while (i < lines.Count && lines[i].Kind == DiffLineKind.Added)
                    i++;
                var addedEnd = i;

                var pairCount = Math.Min(removedEnd - removedStart, addedEnd - addedStart);
                for (var k = 0; k < pairCount; k++)
                {
                    var removedLine = lines[removedStart + k];
                    var addedLine = lines[addedStart + k];
                    var (removedSpans, addedSpans) = WordDiff.Compute(removedLine.Text, addedLine.Text);
                    removedLine.WordDiffs = removedSpans;
                    addedLine.WordDiffs = addedSpans;
                }
            }
        }
    }

    /// <summary>
    /// Flattens parsed <paramref name="hunks"/> into the unified / split / inline shapes
    /// that <see cref="DiffDocument"/> exposes, preserving the per-line
    /// <c>UnifiedRowIndex</c>/<c>LeftRowIndex</c>/<c>RightRowIndex</c> invariant: every
    /// <see cref="DiffLine"/> appears exactly once in <paramref name="lineBlocks"/>, in the
    /// order given; split view pads the shorter of a removed/added run with ghost rows
    /// (<see langword="null"/> sides) for any leftover size difference; and every context,
    /// hunk header and expander line appears in all three texts + row-to-line lists.
    /// </summary>
    internal static DiffDocument Layout(
        string filePath,
        IReadOnlyList<DiffHunk> documentHunks,
        IEnumerable<IReadOnlyList<DiffLine>> lineBlocks)
    {
        var unifiedRowToLine = new List<DiffLine>();
        var leftRowToLine = new List<DiffLine?>();
        var rightRowToLine = new List<DiffLine?>();

        var unifiedSb = new StringBuilder();
        var leftSb = new StringBuilder();
        var rightSb = new StringBuilder();

        foreach (var hunkLines in lineBlocks)
        {
            var i = 0;
            while (i < hunkLines.Count)
            {
                var line = hunkLines[i];

                // These kinds take one row on every side, so the unified, left and right row
                // counts stay in step.
                if (line.Kind is DiffLineKind.Context or DiffLineKind.Hunk or DiffLineKind.Expander)
                {
                    EmitOnAllSides(line, unifiedRowToLine, leftRowToLine, rightRowToLine, unifiedSb, leftSb, rightSb);
                    i++;
                    continue;
                }

                // The removed scan consumes any added run that follows it, so a replacement lands
                // in one block and its lines face each other in split view.
                if (line.Kind == DiffLineKind.Removed)
                {
                    var removedStart = i;
                    while (i < hunkLines.Count && hunkLines[i].Kind == DiffLineKind.Removed)
                        i++;
                    var removedEnd = i;

                    var addedStart = i;
                    while (i < hunkLines.Count && hunkLines[i].Kind == DiffLineKind.Added)
                        i++;
                    var addedEnd = i;

                    EmitModifiedBlock(
                        hunkLines, removedStart, removedEnd, addedStart, addedEnd,
                        unifiedRowToLine, leftRowToLine, rightRowToLine, unifiedSb, leftSb, rightSb);
                    continue;
                }

                // Standalone Added run with no preceding Removed run: the left side gets
                // ghost rows (null entries, empty text) so the right-side lines stay aligned.
                var oldEmpty = i;
                while (i < hunkLines.Count && hunkLines[i].Kind == DiffLineKind.Added)
                    i++;
                var newRun = i;

                EmitModifiedBlock(
                    hunkLines, removedLeft: 0, removedRight: 0, addedLeft: oldEmpty, addedRight: newRun,
                    unifiedRowToLine, leftRowToLine, rightRowToLine, unifiedSb, leftSb, rightSb);
            }
        }

        return new DiffDocument(
            filePath,
            isBinary: false,
            hunks: documentHunks,
            unifiedText: unifiedSb.ToString(),
            leftText: leftSb.ToString(),
            rightText: rightSb.ToString(),
            unifiedRowToLine: unifiedRowToLine,
            leftRowToLine: leftRowToLine,
            rightRowToLine: rightRowToLine);
    }

    /// <summary>
    /// Emits a single line that occupies the same view-relative row in all three
    /// orientations — a context line, a <see cref="DiffLineKind.Hunk"/> header, or a
    /// <see cref="DiffLineKind.Expander"/> row. The caller has already set
    /// <see cref="DiffLine.OldLineNumber"/>/<see cref="DiffLine.NewLineNumber"/> as needed
    /// (context lines get both; hunk-header and expander lines get neither).
    /// </summary>
    private static void EmitOnAllSides(
        DiffLine line,
        List<DiffLine> unifiedRowToLine,
        List<DiffLine?> leftRowToLine,
        List<DiffLine?> rightRowToLine,
        StringBuilder unifiedSb,
        StringBuilder leftSb,
        StringBuilder rightSb)
    {
        // Indices are taken from the list counts before the add, so each equals the row that this
        // line is about to occupy.
        line.UnifiedRowIndex = unifiedRowToLine.Count;
        line.LeftRowIndex = leftRowToLine.Count;
        line.RightRowIndex = rightRowToLine.Count;

        unifiedRowToLine.Add(line);
        leftRowToLine.Add(line);
        rightRowToLine.Add(line);

        AppendLine(unifiedSb, line.Text);
        AppendLine(leftSb, line.Text);
        AppendLine(rightSb, line.Text);
    }

    /// <summary>
    /// Emits one contiguous removed-then-added block (either side may be empty): every
    /// removed and added line to the unified text, then removed lines to the left and added
    /// lines to the right side row-for-row, writing ghost rows (null entry, empty text) on
    /// whichever side has fewer lines so the two columns line back up.
    /// </summary>
    private static void EmitModifiedBlock(
        IReadOnlyList<DiffLine> hunkLines,
        int removedLeft,
        int removedRight,
        int addedLeft,
        int addedRight,
        List<DiffLine> unifiedRowToLine,
        List<DiffLine?> leftRowToLine,
        List<DiffLine?> rightRowToLine,
        StringBuilder unifiedSb,
        StringBuilder leftSb,
        StringBuilder rightSb)
    {
        // Unified order is all removed lines, then all added lines, matching git's own ordering
        // and giving no ghosts in the unified view.
        for (var k = removedLeft; k < removedRight; k++)
        {
            var line = hunkLines[k];
            line.UnifiedRowIndex = unifiedRowToLine.Count;
            unifiedRowToLine.Add(line);
            AppendLine(unifiedSb, line.Text);
        }

        for (var k = addedLeft; k < addedRight; k++)
        {
            var line = hunkLines[k];
            line.UnifiedRowIndex = unifiedRowToLine.Count;
            unifiedRowToLine.Add(line);
            AppendLine(unifiedSb, line.Text);
        }

        var removedCount = removedRight - removedLeft;
        var addedCount = addedRight - addedLeft;
        // Both columns grow by max(removed, added) rows. For 2 removed and 5 added, the left side
        // gets 3 ghost rows, so the columns realign after the block.
        var pairRunLength = Math.Max(removedCount, addedCount);

        for (var k = 0; k < pairRunLength; k++)
        {
            if (k < removedCount)
            {
                var line = hunkLines[removedLeft + k];
                line.LeftRowIndex = leftRowToLine.Count;
                leftRowToLine.Add(line);
                AppendLine(leftSb, line.Text);
            }
            else
            {
                // A ghost row gets a null entry and an empty text line, keeping the row list and
                // text line count equal for that side.
                leftRowToLine.Add(null);
                AppendLine(leftSb, string.Empty);
            }

            if (k < addedCount)
            {
                var line = hunkLines[addedLeft + k];
                line.RightRowIndex = rightRowToLine.Count;
                rightRowToLine.Add(line);
                AppendLine(rightSb, line.Text);
            }
            else
            {
                rightRowToLine.Add(null);
                AppendLine(rightSb, string.Empty);
            }
        }
    }

    private static void AppendLine(StringBuilder sb, string text)
    {
        // The separator goes before every line except the first, so there is no trailing newline
        // and N rows give N text lines. A first line with empty text is not followed by a
        // separator, though.
        if (sb.Length > 0)
            sb.Append('\n');
        sb.Append(text);
    }

    private static readonly Regex HunkHeaderRegex = new(
        @"^@@ -(?<oldStart>\d+)(?:,(?<oldCount>\d+))? \+(?<newStart>\d+)(?:,(?<newCount>\d+))? @@(?<context>.*)$",
        RegexOptions.Compiled);
}
