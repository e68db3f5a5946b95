using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Zensavex.App.Services;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

/// <summary>
/// GitHub-style unchanged-context expansion, layered ABOVE <see cref="DiffParser"/>: every
/// expanded view is exactly what the parser produces for that revealed fragment, so parser
/// guarantees (1:1 offset map, kind-tinted runs, hunk header, "\ No newline" markers) are
/// inherited rather than re-implemented (INVARIANTS.md §10.5.5).
/// </summary>
public sealed class DiffExpansionContext
{
    /// <summary>Lines shown / added per expansion step, matching GitHub's 20-line steps.</summary>
    internal const int ChunkSize = 20;

    /// <summary>Skip files over 20 MB: this is a pure UI convenience.</summary>
    internal const int MaxContentBytes = 20_000_000;

    private readonly string _filePath;
    private readonly IReadOnlyList<DiffHunk> _baseHunks;
    /// <summary>
    /// Both arrays have one slot per gap: gap 0 sits above the first hunk, gap Count follows the
    /// last hunk to end of file.
    /// </summary>
    private readonly int[] _top;     // lines revealed at the start of gap i (below hunk i-1)
    private readonly int[] _bottom;  // lines revealed at the end of gap i (above hunk i)
    private string[]? _newLines;     // new-side file lines, once fetched

    private DiffExpansionContext(string filePath,
        IReadOnlyList<DiffHunk> baseHunks, DiffContentSource source)
    {
        _filePath = filePath;
        _baseHunks = baseHunks;
        Source = source;
        _top = new int[baseHunks.Count + 1];
        _bottom = new int[baseHunks.Count + 1];
    }

    /// <summary>
    /// Null when expansion does not apply: binary base doc, synthetic "no changes" doc, or a
    /// file added or deleted outright (a side starting at 0,0 has no unchanged context to
    /// reveal).
    /// </summary>
    public static DiffExpansionContext? TryCreate(DiffDocument baseDoc, DiffContentSource? source)
    {
        if (source is null || baseDoc.IsBinary || baseDoc.Hunks.Count == 0)
            return null;
        var first = baseDoc.Hunks[0];
        // A new or deleted file has one side starting at 0,0, so there is no shared context to
        // reveal.
        if (first is { OldStart: 0, OldCount: 0 } || first is { NewStart: 0, NewCount: 0 })
            return null;
        return new DiffExpansionContext(baseDoc.FilePath, baseDoc.Hunks, source);
    }

    public DiffContentSource Source { get; }

    /// <summary>True while the new side has not been fetched yet, so a click may trigger it;
    /// False once <see cref="SetContent"/> accepted the file or found it unusable — no refetch
    /// loop either way.</summary>
    public bool NeedsContent => _newLines is null && !ContentUnavailable;

    /// <summary>True once the fetch gave up (deleted file, binary, too big, or a tree the diff
    /// cannot line-align): rendering falls back to the protected base gap rows forever.</summary>
    public bool ContentUnavailable { get; private set; }

    /// <summary>A fetch is in flight — the UI shows a busy indicator and rejects re-entrant
    /// clicks.</summary>
    public bool IsBusy { get; set; }

    /// <summary>Accepts the new-side blob. Trusted only if it line-for-line reproduces the
    /// new side of the diff (plus whitespace equivalence under an ignoring
    /// <see cref="DiffContentSource.Whitespace"/> mode) — anything else is a SHA/path/filter
    /// mismatch, and the context gap says so instead of inventing line numbers.</summary>
    public void SetContent(byte[]? bytes)
    {
        // Content is accepted once; any later call, including after a rejection, is ignored so
        // there is no refetch loop.
        if (_newLines is not null || ContentUnavailable) return;
        if (bytes is null || bytes.Length > MaxContentBytes || LooksBinary(bytes))
        {
            ContentUnavailable = true;
            return;
        }

        // CRLF is normalised to LF, but a lone CR is kept within the line text.
        var lines = Encoding.UTF8.GetString(bytes)
            .Replace("\r\n", "\n").Split('\n');
        // For example "a\nb\n" splits into a, b and an empty string; the empty last entry is
        // dropped, leaving 2 lines.
        if (lines.Length > 0 && lines[^1].Length == 0) // drop the phantom after a final newline
            lines = lines[..^1];

        if (!MatchesBaseDiff(lines)) { ContentUnavailable = true; return; }
        _newLines = lines;
    }

    /// <summary>NUL in the first 8 KB — the same cheap "is this binary" check Git itself uses.</summary>
    private static bool LooksBinary(byte[] bytes)
    {
        var n = Math.Min(bytes.Length, 8192);
        for (var i = 0; i < n; i++)
            if (bytes[i] == 0) return true;
        return false;
    }

    private bool MatchesBaseDiff(string[] newLines)
    {
        // Cheap guard against the wrong blob before any row-by-row walk.
        var last = _baseHunks[^1];
        // With last hunk +90,5 the file must have at least 94 lines; NextNew gives 95, one past
        // the hunk.
        if (newLines.Length < NextNew(last) - 1) return false;

        foreach (var hunk in _baseHunks)
            foreach (var l in hunk.Lines)
                if ((l.Kind is DiffLineKind.Context or DiffLineKind.Added)
                    && l.NewLineNumber is int n
                    && (n < 1 || n > newLines.Length
                        || !LinesMatch(newLines[n - 1], l.Text)))
                    return false;
        return true;
    }

    // Exact, else whitespace-equivalent when the diff was produced ignoring whitespace.
    private bool LinesMatch(string contentLine, string diffLine) =>
        contentLine == diffLine
        || (Source.Whitespace != WhitespaceMode.None
            && StripWhitespace(contentLine) == StripWhitespace(diffLine));

    // Drops every whitespace character.
    private static string StripWhitespace(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
            if (!char.IsWhiteSpace(ch)) sb.Append(ch);
        return sb.ToString();
    }

    // ── expansion state ────────────────────────────────────────────────────

    /// <summary>GitHub semantics: Down reveals the next <see cref="ChunkSize"/> lines below
    /// the previous hunk; Up reveals the next <see cref="ChunkSize"/> lines above the
    /// following hunk; "All" always reveals the whole gap.</summary>
    public void Expand(int gapIndex, DiffExpandDirection direction)
    {
        // Unfetched content or an index outside 0..Count makes this a no-op.
        if (_newLines is null || gapIndex < 0 || gapIndex > _baseHunks.Count) return;
        var hidden = GapLength(gapIndex) - _top[gapIndex] - _bottom[gapIndex];
        if (hidden <= 0) return;

        switch (direction)
        {
            case DiffExpandDirection.Down:
                // Gap 0 has no hunk above it, so Down does nothing there; Up likewise does nothing
                // after the last hunk.
                if (gapIndex > 0) _top[gapIndex] += Math.Min(ChunkSize, hidden);
                break;
            case DiffExpandDirection.Up:
                if (gapIndex < _baseHunks.Count) _bottom[gapIndex] += Math.Min(ChunkSize, hidden);
                break;
            case DiffExpandDirection.All:
                // All adds the remainder to the top count, leaving hidden at zero while keeping
                // any bottom reveal.
                _top[gapIndex] += hidden;
                break;
        }
    }

    /// <summary>Rebuilds the whole document from the base hunks plus the revealed context, so
    /// ALL the parser's invariants hold by construction (sequential offset map, tinted runs,
    /// renumber) rather than being patched on a copy.</summary>
    public DiffDocument BuildDocument()
    {
        var blocks = new List<IReadOnlyList<DiffLine>>(_baseHunks.Count + 1);
        for (var i = 0; i < _baseHunks.Count; i++)
        {
            var hunk = _baseHunks[i];
            var block = new List<DiffLine>();

            var len = GapLength(i);
            var hidden = len - _top[i] - _bottom[i];
            if (len > 0)
            {
                var start = GapStartNew(i);
                var delta = GapDelta(i);
                // The top part runs from the gap start; with _top at 0 the range is empty because
                // toNew is below fromNew.
                AppendRevealed(block, start, start + _top[i] - 1, delta);
                if (hidden > 0 && !ContentUnavailable) block.Add(BuildExpanderRow(i, hidden));
                // The original hunk header is kept only while lines stay hidden or content is
                // gone; once the gap is fully shown it would separate contiguous lines.
                if (hidden > 0 || ContentUnavailable) block.Add(hunk.Lines[0]);
                // The bottom reveal ends at the line just above the hunk, for example start 11,
                // len 30 and _bottom 20 shows lines 21 to 40.
                AppendRevealed(block, start + len - _bottom[i], start + len - 1, delta);
            }
            else
            {
                // No gap lines means no expander, but the header still starts the hunk.
                block.Add(hunk.Lines[0]); // adjacent hunks: nothing to separate
            }
            for (var j = 1; j < hunk.Lines.Count; j++) block.Add(hunk.Lines[j]);
            blocks.Add(block);
        }

        var trailing = BuildTrailingBlock();
        if (trailing.Count > 0) blocks.Add(trailing);

        var doc = DiffParser.Layout(_filePath, _baseHunks, blocks);
        doc.Expansion = this;
        return doc;
    }

    /// <summary>The EOF region beyond the last hunk. While the new side has not been fetched
    /// it holds a single "show more" expander; once fetched, the revealed tail plus an
    /// expander for what is still hidden.</summary>
    private List<DiffLine> BuildTrailingBlock()
    {
        var g = _baseHunks.Count;
        var block = new List<DiffLine>();
        if (_newLines is null)
        {
            // Before the fetch, the trailing length is unknown, so the -1 hidden count asks for a
            // single show-more row.
            if (!ContentUnavailable) block.Add(BuildExpanderRow(g, -1));
            return block;
        }

        var len = GapLength(g);
        if (len <= 0) return block; // nothing after the last hunk

        var start = GapStartNew(g);
        var delta = GapDelta(g);
        AppendRevealed(block, start, start + _top[g] - 1, delta);
        var hidden = len - _top[g] - _bottom[g];
        // Bottom reveals are never set for the trailing gap, so only the top part and one expander
        // appear.
        if (hidden > 0 && !ContentUnavailable) block.Add(BuildExpanderRow(g, hidden));
        return block;
    }

    private void AppendRevealed(List<DiffLine> block, int fromNew, int toNew, int delta)
    {
        for (var n = fromNew; n <= toNew; n++)
            block.Add(new DiffLine(_newLines![n - 1], DiffLineKind.Context)
            {
                OldLineNumber = n - delta,
                NewLineNumber = n
            });
    }

    /// <summary>GitHub-shaped wording: a single "show all" segment while a gap holds ≤ 20
    /// lines, up 20 | all | down 20 while it holds ≤ 40, and up 20 | count | down 20 beyond
    /// that; a gap whose end has not loaded gets a single "show more lines" segment.</summary>
    private DiffLine BuildExpanderRow(int gapIndex, int hidden)
    {
        var bottomGap = gapIndex < _baseHunks.Count;
        var topGap = gapIndex > 0;
        // Segment offsets use the string length at append time, so they include these two leading
        // spaces and the separators.
        var sb = new StringBuilder("  "); // the two-char change-marker column, kept blank
        var segments = new List<DiffExpanderSegment>();
        var first = true;

        void Append(string label, DiffExpandDirection? direction)
        {
            if (!first) sb.Append("   ");
            first = false;
            if (direction is { } d) segments.Add(new DiffExpanderSegment(sb.Length, label.Length, d));
            sb.Append(label);
        }

        // Middle label for hidden counts of 1 to 40; above that, the count segment has no action.
        var middle = hidden == 1 ? "⋯ Show 1 hidden line" : $"⋯ Show all {hidden} hidden lines";
        if (hidden < 0)
        {
            Append("↓ Show more lines", DiffExpandDirection.Down);
        }
        else if (hidden <= ChunkSize)
        {
            Append(middle, DiffExpandDirection.All);
        }
        else if (hidden <= ChunkSize * 2)
        {
            // Up only where a hunk lies below the gap and Down only where one lies above, matching
            // what Expand accepts.
            if (bottomGap) Append($"↑ Show {ChunkSize}", DiffExpandDirection.Up);
            Append(middle, DiffExpandDirection.All);
            if (topGap) Append($"↓ Show {ChunkSize}", DiffExpandDirection.Down);
        }
        else
        {
            if (bottomGap) Append($"↑ Show {ChunkSize} lines", DiffExpandDirection.Up);
            Append($"── {hidden} hidden lines ──", null);
            if (topGap) Append($"↓ Show {ChunkSize} lines", DiffExpandDirection.Down);
        }

        return new DiffLine(sb.ToString(), DiffLineKind.Expander)
        {
            Expander = new DiffExpanderInfo(gapIndex, segments)
        };
    }

    // ── gap geometry: one new/old delta shift, constant across a gap ───────

    private static int NextNew(DiffHunk h) => h.NewStart + h.NewCount + (h.NewCount == 0 ? 1 : 0);
    /// <summary>
    /// A side with count 0 names the line before the change, so the next line is start + 1; for
    /// -12,0 it is line 13.
    /// </summary>
    private static int NextOld(DiffHunk h) => h.OldStart + h.OldCount + (h.OldCount == 0 ? 1 : 0);

    private int GapStartNew(int gap) => gap == 0 ? 1 : NextNew(_baseHunks[gap - 1]);

    private int GapEndNew(int gap)
    {
        if (gap < _baseHunks.Count)
        {
            var next = _baseHunks[gap];
            // A hunk with no new-side lines anchors after its start line (@@ -a,b +c,0: line c
            // still lies before it).
            return next.NewCount != 0 ? next.NewStart - 1 : next.NewStart;
        }
        // For the trailing gap, -1 stands for an unknown end while the new side is not loaded.
        return _newLines?.Length ?? -1;
    }

    // -1 = end of file not loaded yet (the new side has not been fetched, or is gone).
    private int GapLength(int gap)
    {
        var end = GapEndNew(gap);
        // Clamped at 0 so adjacent hunks give an empty gap; a gap starting at 11 and ending at 40
        // holds 30 lines.
        return end < 0 ? -1 : Math.Max(0, end - GapStartNew(gap) + 1);
    }

    /// <summary>new − old is constant across the whole gap; the top gap's delta comes from the
    /// first hunk's start lines (a side with count 0 counts its anchor line).</summary>
    private int GapDelta(int gap) => gap == 0
        ? _baseHunks[0].NewStart + (_baseHunks[0].NewCount == 0 ? 1 : 0)
             - (_baseHunks[0].OldStart + (_baseHunks[0].OldCount == 0 ? 1 : 0))
        : NextNew(_baseHunks[gap - 1]) - NextOld(_baseHunks[gap - 1]);
}
