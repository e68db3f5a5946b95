using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// One comment's span in the source: from its <c>#</c> to the last character it runs to (docs
/// §10.3).
/// </summary>
internal readonly record struct YamlRawComment(int Start, int End);

/// <summary>
/// The half of parsing that is not structure: which comment belongs to which entry (docs §10.3).
/// Pure over the draft tree, the block entries, the outer flow spans and the sorted comment
/// positions: a comment inside a flow leads the entry holding it, a comment after content on a
/// line trails the entry on that line, and a comment on its own line leads the next entry at
/// its column or dangles in the collection it lines up with.
/// </summary>
internal static class YamlCommentAttacher
{
    /// <summary>
    /// Attaches <paramref name="comments"/> across the body — the top-level entries and every
    /// nested collection's. Each comment costs a binary search for its preceding entry and, on
    /// its own line, a query against one column index over the block entries.
    /// </summary>
    public static void Attach(
        string text,
        YamlLineMap lines,
        YamlDraftCollection root,
        IReadOnlyList<YamlDraftEntry> blockEntries,
        IReadOnlyList<(int Start, int End)> outerFlows,
        IReadOnlyList<YamlRawComment> comments)
    {
        // Built once so that each own-line lookup runs in logarithmic time instead of scanning
        // every deeper entry.
        var columns = new ColumnIndex(blockEntries);

        foreach (var comment in comments)
        {
            var start = comment.Start;
            // Drops the '#' itself. Math.Max keeps the range non-empty-safe when End is not past
            // the '#', yielding an empty comment rather than an exception.
            var raw = text[(start + 1)..Math.Max(start + 1, comment.End)].TrimEnd();
            var line = lines.GetLine(start);
            var lineStart = lines.GetLineStart(line);
            var column = start - lineStart;
            // A comment counts as on its own line only when spaces and tabs alone precede it on
            // that line.
            var ownLine = text.AsSpan(lineStart, start - lineStart).IndexOfAnyExcept(' ', '\t') < 0;
            // The last entry starting before the comment, for every question about it that is not
            // about containment: it is what the comment trails, what precedes it, and where it stops being a
            // trailing comment and becomes dangling.
            var previousIndex = LastStartingBefore(blockEntries, start);
            var previous = previousIndex >= 0 ? blockEntries[previousIndex] : null;

            // Everything inside a flow mapping or sequence leads the entry that carries it or,
            // failing that, dangles in the root. Geometry alone: a comment can begin at column
            // zero (§4.3), so no comparison against the mapping's column would say where the
            // flow stands (docs §10.3).
            if (InsideFlow(outerFlows, start))
            {
                // Containment here is strict on both sides, so an entry whose span merely touches
                // the comment does not take it.
                AddLeadingOrDangling(
                    Enclosing(previous, entry => entry.Start < start && start < entry.End),
                    root,
                    raw);
                continue;
            }

            // A comment after content on its line goes to the entry that began on that line, or
            // else to the nearest enclosing entry whose lines reach it: as its trailing comment,
            // or as a leading one when the trailing slot is already taken.
            if (!ownLine)
            {
                // An entry beginning on the comment's line wins; otherwise the search climbs the
                // owners to one spanning several lines, which must have begun above this line.
                var hosted = previous != null && previous.FirstLine == line
                    ? previous
                    : Enclosing(previous, entry => entry.FirstLine < line && line <= entry.LastLine);
                if (hosted != null)
                {
                    // An entry holds a single trailing comment, so a second one on the same host
                    // is kept as leading rather than lost.
                    if (hosted.Trailing == null)
                    {
                        hosted.Trailing = raw;
                    }
                    else
                    {
                        hosted.Leading.Add(raw);
                    }

                    continue;
                }
            }

            AttachOwnLine(root, blockEntries, columns, previousIndex, previous, start, column, raw);
        }
    }

    /// <summary>
    /// Place a comment spelled on its own line. The structural successor — the next entry whose
    /// column is at most the comment's — is found through the column index, without visiting
    /// the deeper rows that lie between.
    /// </summary>
    private static void AttachOwnLine(
        YamlDraftCollection root,
        IReadOnlyList<YamlDraftEntry> blockEntries,
        ColumnIndex columns,
        int previousIndex,
        YamlDraftEntry? previous,
        int start,
        int column,
        string raw)
    {
        // Entries deeper than the comment's column are skipped, so a comment at column 2 passes
        // over nested rows at column 4 to reach the next sibling at column 2.
        var nextIndex = columns.FirstAtMost(previousIndex + 1, column);
        var next = nextIndex >= 0 ? blockEntries[nextIndex] : null;
        // Only an exact column match makes the comment a leading one here; a shallower next entry
        // falls through to the rules below.
        if (next != null && next.Column == column)
        {
            next.Leading.Add(raw);
            return;
        }

        // An empty plain value followed by a sibling: the comment leads that sibling.
        if (next != null && previous != null && previous.Value is YamlDraftScalar { Style: YamlScalarStyle.Plain, Value: "" }
            && next.Parent == previous.Parent)
        {
            next.Leading.Add(raw);
            return;
        }

        // With no entry before the comment, it leads the first root entry, or dangles when the
        // root is a flow or empty.
        if (previous == null)
        {
            // Above the block, or above a root flow (§4.3).
            AddLeadingOrDangling(
                root.IsFlow || root.Entries.Count == 0 ? null : root.Entries[0],
                root,
                raw);
            return;
        }

        // Inside the previous entry's span: a block container value gives the comment to its
        // first entry, anything else keeps it on the entry itself (§10.3).
        if (start < previous.End)
        {
            if (previous.Value is YamlDraftCollection { IsFlow: false, Entries.Count: > 0 } container)
            {
                container.Entries[0].Leading.Add(raw);
            }
            else
            {
                previous.Leading.Add(raw);
            }

            return;
        }

        // Walks outward from the previous entry's collection until one sits at or left of the
        // comment's column; that collection keeps the comment as dangling.
        var container2 = previous.Parent;
        while (container2 != null)
        {
            if (container2.Column <= column)
            {
                container2.Dangling.Add(raw);
                return;
            }

            // Steps to the collection holding the owning entry; the root has no owner, which ends
            // the loop.
            container2 = container2.Owner?.Parent;
        }

        root.Dangling.Add(raw);
    }

    private static void AddLeadingOrDangling(YamlDraftEntry? entry, YamlDraftCollection root, string raw)
    {
        if (entry is not null)
        {
            entry.Leading.Add(raw);
        }
        else
        {
            root.Dangling.Add(raw);
        }
    }

    /// <summary>The nearest entry on the chain of owners that satisfies <paramref name="matches"/>.</summary>
    private static YamlDraftEntry? Enclosing(YamlDraftEntry? from, Func<YamlDraftEntry, bool> matches)
    {
        // Entries of the root have a Parent whose Owner is null, which ends the climb.
        for (var entry = from; entry != null; entry = entry.Parent.Owner)
        {
            if (matches(entry))
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// The index of the last entry starting before <paramref name="offset"/>, or <c>-1</c>.
    /// Binary search: the entries are sorted by their start.
    /// </summary>
    private static int LastStartingBefore(IReadOnlyList<YamlDraftEntry> entries, int offset)
    {
        var low = 0;
        var high = entries.Count - 1;
        var result = -1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            if (entries[mid].Start < offset)
            {
                result = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return result;
    }

    /// <summary>
    /// Whether <paramref name="offset"/> lies strictly inside one of the outermost flow spans.
    /// Binary search over the sorted, disjoint spans.
    /// </summary>
    private static bool InsideFlow(IReadOnlyList<(int Start, int End)> flows, int offset)
    {
        var low = 0;
        var high = flows.Count - 1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            // A span that ends exactly at the offset, or starts at it, does not contain it, so a
            // comment right after a closing bracket is outside.
            if (flows[mid].End <= offset)
            {
                low = mid + 1;
            }
            else if (flows[mid].Start >= offset)
            {
                high = mid - 1;
            }
            else
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A min-tree over the columns of the block entries, laid out as an implicit
    /// <i>complete</i> binary tree in a plain array: node n has children 2n and 2n+1.
    /// </summary>
    private sealed class ColumnIndex
    {
        private readonly int _count;
        private readonly int _size;
        private readonly int[] _min;

        public ColumnIndex(IReadOnlyList<YamlDraftEntry> entries)
        {
            _count = entries.Count;
            _size = 1;
            // Rounds the leaf count up to a power of two so every internal node has two children;
            // with zero or one entry the size stays 1.
            while (_size < _count)
            {
                _size <<= 1;
            }

            _min = new int[2 * _size];
            // The slots past the real entries keep a value no query can ask for.
            Array.Fill(_min, int.MaxValue);
            for (var i = 0; i < _count; i++)
            {
                _min[_size + i] = entries[i].Column;
            }

            for (var i = _size - 1; i > 0; i--)
            {
                _min[i] = Math.Min(_min[2 * i], _min[(2 * i) + 1]);
            }
        }

        /// <summary>The index of the first entry at or after <paramref name="from"/> whose column is
        /// at most <paramref name="column"/>, or <c>-1</c>.</summary>
        public int FirstAtMost(int from, int column) =>
            from >= _count ? -1 : Find(1, 0, _size, from, column);

        private int Find(int node, int low, int high, int from, int column)
        {
            // Ranges lying wholly before the start index, or whose minimum column exceeds the
            // limit, cannot hold an answer. The left half is searched first so the lowest index
            // wins.
            if (high <= from || _min[node] > column)
            {
                return -1;
            }

            if (high - low == 1)
            {
                return low;
            }

            var mid = (low + high) / 2;
            var found = Find(2 * node, low, mid, from, column);
            return found >= 0 ? found : Find((2 * node) + 1, mid, high, from, column);
        }
    }
}
