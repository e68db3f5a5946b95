using System;
using System.Collections.Generic;
using System.IO;

namespace Zensavex.App.Views;

/// <summary>
/// The screen text of a terminal row, as <see cref="TerminalView"/> captures it.
/// </summary>
/// <param name="Y">The row's absolute buffer line.</param>
/// <param name="Text">The row's text, one character per terminal cell.</param>
/// <param name="Wrapped">Whether this row continues the line above because that line filled its row (xterm's <c>isWrapped</c>), which is what separates a wrapped line from a newline.</param>
internal readonly record struct TerminalRow(int Y, string Text, bool Wrapped);

/// <summary>
/// A file reference found in the terminal, and the cell range it occupies.
/// </summary>
/// <param name="StartY">The absolute buffer line the reference starts on.</param>
/// <param name="StartIndex">The cell index the reference starts at.</param>
/// <param name="EndY">The absolute buffer line the reference ends on.</param>
/// <param name="EndIndex">The cell index just past the end of the reference.</param>
/// <param name="Path">The resolved path of the file the reference points at.</param>
internal readonly record struct TerminalFileLink(int StartY, int StartIndex, int EndY, int EndIndex, string Path);

/// <summary>
/// Picks markdown file references out of a terminal's screen text and resolves them to real
/// paths. Pure string work, with the one filesystem question asked as a callback, so it is
/// testable without a view or a disk.
/// </summary>
/// <remarks>
/// A reference is found when the text ends on a markdown extension with a boundary after it.
/// Its path is resolved against the home directory when it starts with <c>~</c>, and against
/// the terminal's working directory when it is relative.
/// </remarks>
internal static class TerminalFileLinks
{
    /// <summary>How far back from an extension the start of a reference is looked for.</summary>
    private const int MaxPathLength = 1024;

    /// <summary>The extensions a reference is recognised by.</summary>
    private static readonly string[] Extensions = [".markdown", ".md"];

    /// <summary>
    /// A logical line: screen rows that are one wrapped line, with enough bookkeeping to map an
    /// index in the joined text back to a row and a cell.
    /// </summary>
    private sealed class LogicalLine
    {
        private readonly List<(int Y, int Offset)> _segments = [];
        private string _text = string.Empty;

        public LogicalLine(int y, string text)
        {
            Append(y, text);
        }

        /// <summary>The line's text, joined with no separator so a reference split across rows reads as one string.</summary>
        public string Text => _text;

        /// <summary>The buffer line the logical line starts on.</summary>
        public int FirstY => _segments[0].Y;

        /// <summary>The buffer line the logical line ends on.</summary>
        public int LastY => _segments[^1].Y;

        /// <summary>Adds a row's worth of text, recording where it begins in the joined text.</summary>
        public void Append(int y, string text)
        {
            _segments.Add((y, _text.Length));
            _text += text;
        }

        /// <summary>Maps an index in the joined text to the row it falls on and the cell there.</summary>
        public (int Y, int Index) Locate(int index)
        {
            // Scans from the last segment so the first segment whose offset is not past the index
            // is the one holding it.
            for (var i = _segments.Count - 1; i >= 0; i--)
                if (index >= _segments[i].Offset)
                    return (_segments[i].Y, index - _segments[i].Offset);
            // Reached only for a negative index; the index is then returned unchanged on the first
            // row.
            return (_segments[0].Y, index);
        }

        /// <summary>Maps an exclusive end index to the cell just past the last character, on that character's row.</summary>
        public (int Y, int Index) LocateEnd(int end)
        {
            // Locates the last character itself, not the end, so an end that falls exactly at a
            // row's end stays on that row instead of being reported at cell 0 of the next row.
            // With rows of 80 cells and end 80, this gives (first row, 80).
            var (y, index) = Locate(Math.Max(0, end - 1));
            return (y, index + 1);
        }
    }

    /// <summary>
    /// Joins the rows back into logical lines. A row that fills the width wraps onto the next,
    /// and a path long enough to take the whole width wraps more than once, so without this a
    /// long reference is found in two pieces, or none at all.
    /// </summary>
    private static List<LogicalLine> BuildLogicalLines(IReadOnlyList<TerminalRow> rows)
    {
        List<LogicalLine> lines = [];
        LogicalLine current = null;
        TerminalRow? previous = null;

        foreach (var row in rows)
        {
            // A null row text is treated as an empty row, so its Y still takes part in the
            // adjacency checks.
            var text = row.Text ?? string.Empty;
            // A row joins the line above only when it is marked wrapped and directly follows the
            // previous row; a gap in Y starts a new line even if Wrapped is set.
            if (current is not null && previous is { } p && row.Wrapped && row.Y == p.Y + 1)
            {
                current.Append(row.Y, text);
            }
            else
            {
                current = new LogicalLine(row.Y, text);
                lines.Add(current);
            }

            previous = row;
        }

        return lines;
    }

    /// <summary>True when a path names a markdown file.</summary>
    internal static bool IsMarkdownPath(string path)
        => !string.IsNullOrEmpty(path)
           && (path.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".markdown", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Turns a local <c>file:</c> URL into the path it names, or null when it is not a local
    /// markdown file with a fully qualified path.
    /// </summary>
    internal static string TryResolveFileUrl(string url)
    {
        // A file URL with a host other than localhost names a network share, and is refused.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
                                           || !uri.IsFile
                                           || (!string.IsNullOrEmpty(uri.Host) &&
                                               !string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)))
            return null;

        string path;
        try
        {
            // LocalPath throws InvalidOperationException for some URIs, which is turned into null
            // here.
            path = uri.LocalPath;
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        return IsMarkdownPath(path) && Path.IsPathFullyQualified(path) ? path : null;
    }

    /// <summary>
    /// Resolves a reference to an absolute path, or null when it cannot be. A path starting
    /// with <c>~</c> is relative to the home directory; when no home is known there is nothing
    /// to resolve it against.
    /// </summary>
    internal static string Resolve(string candidate, string cwd, string home)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return null;
        candidate = candidate.Trim();

        if (candidate.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return TryResolveFileUrl(candidate);
        if (!IsMarkdownPath(candidate)) return null;

        try
        {
            string resolved;
            // Only "~/" or "~\" counts as home; "~user/x.md" falls through and is treated as
            // relative to cwd.
            if (candidate.Length > 1 && candidate[0] == '~' && (candidate[1] == '/' || candidate[1] == '\\'))
            {
                if (string.IsNullOrEmpty(home)) return null;
                // The two characters "~/" are dropped so Path.Combine does not treat the rest as
                // rooted or keep the tilde.
                resolved = Path.Combine(home, candidate[2..]);
            }
            else if (Path.IsPathFullyQualified(candidate))
            {
                resolved = candidate;
            }
            else if (Path.IsPathRooted(candidate))
            {
                return null; // Rooted but not qualified: a drive-relative path, ambiguous here.
            }
            else if (!string.IsNullOrEmpty(cwd))
            {
                resolved = Path.Combine(cwd, candidate);
            }
            else
            {
                return null;
            }

            // GetFullPath removes "." and ".." segments, so the same file found by two spellings
            // resolves to one path.
            return Path.GetFullPath(resolved);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Finds every reference in a logical line's text that resolves to an existing file. Cells
    /// are indices into <paramref name="text"/>, so this is shared by
    /// <see cref="Find(IReadOnlyList{TerminalRow},int,string,string,Func{string,bool})"/> and by
    /// tests that have no view or emulator.
    /// </summary>
    internal static IEnumerable<(int Start, int End, string Path)> FindInText(string text, string cwd, string home, Func<string, bool> isFile)
    {
        var searchFrom = 0;
        for (var end = 1; end <= text.Length; end++)
        {
            // An end is tried only when an extension is followed by a boundary, so "x.md.bak" and
            // "x.mdx" give no reference.
            if (!EndsWithExtension(text, end) || !IsEndBoundary(text, end)) continue;

            // Outermost first: the longest candidate that resolves to a file wins.
            var floor = Math.Max(searchFrom, end - MaxPathLength);
            // Scanning from the lowest start makes the first hit the longest candidate, so "docs/a
            // b.md" wins over "b.md" when both exist.
            for (var start = floor; start < end; start++)
            {
                if (char.IsWhiteSpace(text[start]) || !IsStartBoundary(text, start)) continue;
                var resolved = Resolve(text[start..end], cwd, home);
                if (resolved is null || !SafeIsFile(isFile, resolved)) continue;

                yield return (start, end, resolved);

                // Later references start after this one, so none is found inside it.
                searchFrom = end;
                break;
            }
        }
    }

    /// <summary>
    /// The existence check, taking a callback that throws as no file.
    /// </summary>
    private static bool SafeIsFile(Func<string, bool> isFile, string path)
    {
        // Any exception from the callback, such as an access or I/O error, counts as no file, so
        // one bad candidate does not stop the search.
        try { return isFile(path); }
        catch { return false; }
    }

    /// <summary>
    /// True when a reference ends at <paramref name="end"/> on one of the extensions. The match
    /// is case-insensitive.
    /// </summary>
    /// <remarks>
    /// The character before the extension's dot must be part of a file name: whitespace, a dot
    /// or a path separator there means there is no base name, and no reference.
    /// </remarks>
    private static bool EndsWithExtension(string text, int end)
    {
        foreach (var extension in Extensions)
        {
            var start = end - extension.Length;
            // start must be at least 1 so there is a character before the dot to check.
            if (start < 1 ||
                string.Compare(text, start, extension, 0, extension.Length, StringComparison.OrdinalIgnoreCase) != 0)
                continue;
            var before = text[start - 1];
            // Only the first extension that matches decides; ".markdown" is listed before ".md"
            // and cannot also end in ".md", so the order does not hide a match.
            return !char.IsWhiteSpace(before) && before is not ('.' or '/' or '\\');
        }
        return false;
    }

    /// <summary>The reference ends at a boundary: the end of the text, whitespace, or a punctuation that cannot be part of a path.</summary>
    private static bool IsEndBoundary(string text, int end)
    {
        if (end == text.Length) return true;
        var next = text[end];
        if (char.IsWhiteSpace(next)) return true;
        // A dot ends a reference only when it closes a sentence, at the end of the text or before
        // whitespace; otherwise it may be part of a longer name.
        if (next == '.') return end + 1 == text.Length || char.IsWhiteSpace(text[end + 1]);
        return next is '!' or '"' or '#' or '\'' or ')' or '*' or ',' or ':' or ';' or '>' or '?'
                   or ']' or '_' or '`' or '}' or '·';
    }

    /// <summary>
    /// The reference starts at a boundary: the start of the text, whitespace, or a quote, an
    /// opening bracket or a markup character.
    /// </summary>
    private static bool IsStartBoundary(string text, int start)
    {
        if (start == 0) return true;
        var before = text[start - 1];
        return char.IsWhiteSpace(before) || before is '"' or '\'' or '(' or '<' or '[' or '{' or '=' or '*' or '_' or '`';
    }

    /// <summary>
    /// The references in a set of rows that span the hovered row.
    /// </summary>
    internal static IReadOnlyList<TerminalFileLink> Find(IReadOnlyList<TerminalRow> rows, int hoveredY, string cwd, string home, Func<string, bool> isFile)
    {
        var lines = BuildLogicalLines(rows);
        List<TerminalFileLink> links = [];

        // Runs before the per-line pass so a reference that spans a line break, which Add then
        // keeps, wins over a shorter piece of it found within one line.
        for (var i = 0; i + 1 < lines.Count; i++)
        {
            var line = lines[i];
            var below = lines[i + 1];
            // Adjacent lines not marked as wrapped may still hold one reference broken by the
            // program that printed it, so they are also tried joined.
            if (below.FirstY != line.LastY + 1) continue;

            // Trailing blanks are dropped because a terminal row is padded to its width, and a
            // padded row would never join onto the next one's text.
            var end = line.Text.TrimEnd();
            var startsAt = below.Text.Length - below.Text.TrimStart().Length;
            var tail = below.Text[startsAt..];
            if (end.Length == 0 || tail.Length == 0) continue;

            // The break may have replaced a space or cut through a name, so both joins are tried.
            foreach (var separator in new[] { " ", string.Empty })
            {
                var text = end + separator + tail;
                var joinedAt = end.Length + separator.Length;
                foreach (var (start, stop, path) in FindInText(text, cwd, home, isFile))
                {
                    // A reference that falls entirely in one line is found in the pass over
                    // that line.
                    if (start >= end.Length || stop <= joinedAt) continue;
                    var (y, index) = line.Locate(start);
                    // The stop index is relative to the joined text; subtracting joinedAt gives an
                    // index into the trimmed tail, and adding startsAt puts back the leading
                    // whitespace that was trimmed. With tail trimmed of 3 spaces, joinedAt 20 and
                    // stop 25, the end is cell 8 of the lower line's text.
                    var (endY, endIndex) = below.LocateEnd(stop - joinedAt + startsAt);
                    Add(links, new TerminalFileLink(y, index, endY, endIndex, path));
                }
            }
        }

        foreach (var line in lines)
        foreach (var (start, stop, path) in FindInText(line.Text, cwd, home, isFile))
        {
            var (startY, startIndex) = line.Locate(start);
            var (endY, endIndex) = line.LocateEnd(stop);
            Add(links, new TerminalFileLink(startY, startIndex, endY, endIndex, path));
        }

        // Links are collected for every row passed in and only then filtered, so overlap removal
        // in Add sees all of them, not just the hovered ones.
        return links.FindAll(l => l.StartY <= hoveredY && hoveredY <= l.EndY);
    }

    /// <summary>
    /// Adds a link unless it overlaps one already found, so a reference found both across a
    /// line break and within a line is kept once.
    /// </summary>
    private static void Add(List<TerminalFileLink> found, TerminalFileLink link)
    {
        foreach (var existing in found)
            if (Compare(link.StartY, link.StartIndex, existing.EndY, existing.EndIndex) < 0
                && Compare(existing.StartY, existing.StartIndex, link.EndY, link.EndIndex) < 0)
                return;
        found.Add(link);
    }

    /// <summary>Orders two points in the terminal, by row and then by cell.</summary>
    private static int Compare(int y1, int i1, int y2, int i2) => y1 == y2 ? i1.CompareTo(i2) : y1.CompareTo(y2);
}
