using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A parsed conflicted text file: plain-text segments interleaved with
/// <see cref="ConflictHunkViewModel"/>s in file order, so it can be reassembled —
/// unresolved hunks come back out as they were.
/// </summary>
public sealed class ParsedConflictFile
{
    /// <summary>
    /// Holds only strings and ConflictHunkViewModel instances, in file order; Assemble skips
    /// anything else.
    /// </summary>
    private readonly IReadOnlyList<object> _segments;

    private ParsedConflictFile(IReadOnlyList<object> segments,
        IReadOnlyList<ConflictHunkViewModel> hunks)
    {
        _segments = segments;
        Hunks = hunks;
    }

    public IReadOnlyList<ConflictHunkViewModel> Hunks { get; }

    /// <summary>False when the file has no conflict markers — nothing to resolve.</summary>
    public bool HasConflictMarkers => Hunks.Count > 0;

    /// <summary>The file content rebuilt from the segments and each hunk's current choice.</summary>
    public string Assemble()
    {
        var sb = new StringBuilder();
        foreach (object segment in _segments) {
            if (segment is string text)
                sb.Append(text);
            else if (segment is ConflictHunkViewModel hunk)
                sb.Append(hunk.Resolve());
        }

        return sb.ToString();
    }

    /// <summary>True when every hunk has a <see cref="ConflictChoice"/>.</summary>
    public bool AllResolved => Hunks.All(h => h.IsResolved);

    /// <summary>
    /// Parses Git-style conflict markers (<c>&lt;&lt;&lt;&lt;&lt;&lt;&lt;</c> /
    /// <c>|||||||</c> / <c>=======</c> / <c>&gt;&gt;&gt;&gt;&gt;&gt;&gt;</c>). The
    /// optional middle block — present under <c>merge.conflictStyle=diff3</c> — is
    /// dropped from each side's text: it's the common-ancestor section.
    /// </summary>
    public static ParsedConflictFile Parse(string content)
    {
        var segments = new List<object>();
        var hunks = new List<ConflictHunkViewModel>();

        // Null or empty content gives no segments and no hunks, so Assemble returns an empty
        // string and AllResolved is true.
        if (string.IsNullOrEmpty(content))
            return new ParsedConflictFile(segments, hunks);

        // CRLF is folded to LF, so the reassembled file always uses LF line endings whatever the
        // input had.
        string[] lines = content.Replace("\r\n", "\n").Split('\n');
        var textBuffer = new StringBuilder();

        void FlushText()
        {
            if (textBuffer.Length > 0) {
                segments.Add(textBuffer.ToString());
                textBuffer.Clear();
            }
        }

        for (int i = 0; i < lines.Length; i++) {
            string line = lines[i];
            // The text after the final newline has none appended, so a file ending in "\n"
            // rebuilds without an extra one: "x\n" splits into "x" and "", giving "x\n".
            bool lastLine = i == lines.Length - 1;

            if (line.StartsWith("<<<<<<<", StringComparison.Ordinal)) {
                FlushText();

                // Accumulate both the original block (to write back out
                // unchanged) and each side's text (to write in if chosen).
                var block = new StringBuilder();
                var ours = new StringBuilder();
                var theirs = new StringBuilder();

                // Marker lines and every line inside a hunk always get a trailing newline, even at
                // end of file, so a hunk on the last line adds one.
                block.Append(line).Append('\n');
                bool inBase = false;
                i++; // move past the <<<<<<< marker

                // Ours section: until ||||||| (diff3 base) or ======= (no base)
                for (; i < lines.Length; i++) {
                    string current = lines[i];
                    if (current.StartsWith("|||||||", StringComparison.Ordinal)) {
                        // Lines after ||||||| go into the block but into neither side, which
                        // leaves the diff3 ancestor text out of every choice.
                        inBase = true;
                        block.Append(current).Append('\n');
                    } else if (current.StartsWith("=======", StringComparison.Ordinal)) {
                        block.Append(current).Append('\n');
                        break;
                    } else {
                        block.Append(current).Append('\n');
                        if (!inBase)
                            ours.Append(current).Append('\n');
                    }
                }

                // Also runs when the first loop hit the end with no =======; i then passes the
                // array length and the theirs loop does nothing.
                i++; // move past the ======= marker

                // Theirs section: until >>>>>>>
                for (; i < lines.Length; i++) {
                    string current = lines[i];
                    // An unclosed hunk takes everything up to end of file as theirs, and that text
                    // does not come back as plain text.
                    if (current.StartsWith(">>>>>>>", StringComparison.Ordinal)) {
                        block.Append(current).Append('\n');
                        break;
                    }

                    block.Append(current).Append('\n');
                    theirs.Append(current).Append('\n');
                }

                // The hunk's position in the list becomes its Index, so the labels number hunks in
                // file order.
                var hunk = new ConflictHunkViewModel(hunks.Count,
                    ours.ToString(), theirs.ToString(), block.ToString());
                hunks.Add(hunk);
                segments.Add(hunk);
                // The outer loop's i++ then steps past the >>>>>>> line that closed the inner
                // loop.
                continue;
            }

            textBuffer.Append(line);
            if (!lastLine)
                textBuffer.Append('\n');
        }

        FlushText();
        return new ParsedConflictFile(segments, hunks);
    }
}
