using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// Checks on YAML text at the character level: raw line separators, tabs in a
/// line's indentation, and the leading comment lines of a block scalar.
/// </summary>
internal static class YamlTextScan
{
    /// <summary>Next line, U+0085.</summary>
    public const char Nel = '\u0085';
    /// <summary>Line separator, U+2028.</summary>
    public const char LineSeparator = '\u2028';
    /// <summary>Paragraph separator, U+2029.</summary>
    public const char ParagraphSeparator = '\u2029';

    /// <summary>
    /// One pass over the characters: raw line separators and tabs in a line's
    /// indentation are reported at the character itself, and the leading lines of
    /// a block scalar that cannot be its content are removed from the text the
    /// parser reads. Every diagnostic stays; the returned text does not hold the
    /// removed spans.
    /// </summary>
    public static (List<YamlDiagnostic> Diagnostics, YamlParserText Text) Check(string text, YamlLineMap lines)
    {
        var diagnostics = new List<YamlDiagnostic>();

        for (var i = 0; i < text.Length; i++)
        {
            // Each raw separator is reported at its own offset, so a line holding two gives two
            // diagnostics.
            var message = text[i] switch
            {
                Nel => "This line contains a raw next-line character (U+0085). Write it as \\N inside double quotes.",
                LineSeparator => "This line contains a raw line separator (U+2028). Write it as \\L inside double quotes.",
                ParagraphSeparator => "This line contains a raw paragraph separator (U+2029). Write it as \\P inside double quotes.",
                _ => null,
            };
            if (message is not null)
            {
                diagnostics.Add(YamlDiagnostic.Error(lines, "yaml.line-separator", message, i));
            }
        }

        // owner stays null until a block scalar header is seen; while it is set, each line is
        // tested against it before anything else.
        int? owner = null;                        // column the open block scalar's lines are measured against
        List<(int Start, int Length)>? pending = null; // a block scalar's leading run of blank lines (null when not leading)
        int? fixedIndentation = null;             // the header's indentation digit, in columns
        var removed = new List<(int Start, int Length)>();
        for (var line = 1; line <= lines.LineCount; line++)
        {
            var start = lines.GetLineStart(line);
            var end = lines.GetLineEnd(line);
            var spaces = 0;
            // Only spaces count as indentation here; a tab ends the count, so a tab-indented line
            // never looks deeper than the owner.
            while (start + spaces < end && text[start + spaces] == ' ')
            {
                spaces++;                          // tabs stop it
            }
            var first = start + spaces;
            while (first < end && text[first] is '\t' or ' ')
            {
                first++;
            }
            bool blank() => first >= end;

            if (owner is not null)
            {
                // A blank line always belongs to an open block scalar; a content line belongs only
                // when indented past the owner and not a document marker.
                var inside = blank() || (spaces > owner.Value && !IsDocumentMarker(text, start, end));
                if (inside)
                {
                    if (blank())
                    {
                        // A tab within the owner's indentation on a whitespace-only line is still
                        // reported, even though the line stays inside the scalar.
                        if (spaces <= owner && start + spaces < end && text[start + spaces] == '\t')
                        {
                            diagnostics.Add(Tab(lines, start + spaces));
                        }
                        if (pending is not null)
                        {
                            // The line has a tab or other whitespace after its spaces, so it is
                            // not pure leading space and the run ends without removal.
                            if (spaces < end - start)
                            {
                                pending = null;
                            }
                            else if (spaces > fixedIndentation)
                            {
                                // With an indentation digit of 2 under key column 0 (fixed 2), a
                                // blank line of 3 spaces ends the run and its earlier spaces are
                                // removed.
                                removed.AddRange(pending);    // more than the block may keep as leading space
                                pending = null;
                            }
                            else if (spaces > 0)
                            {
                                pending.Add((start, spaces)); // still leading
                            }
                        }
                        continue;
                    }
                    if (pending is not null)
                    {
                        // The first non-blank line decides what happens to the spaces collected so
                        // far.
                        EndLeadingRun(text, pending, fixedIndentation, owner.Value, start, spaces, removed);
                    }
                    pending = null;                // past the run
                    continue;
                }
                else
                {
                    if (pending is not null)
                    {
                        removed.AddRange(pending); // less-indented or a document marker: not content
                        pending = null;
                    }
                    // Falling through lets this same line be checked for tabs and for a new
                    // header.
                    owner = null;                  // the block scalar ends here
                }
            }

            // Tabs are searched only in the leading whitespace, up to the first other character.
            var at = text.IndexOf('\t', start, first - start);
            if (at >= 0)
            {
                diagnostics.Add(Tab(lines, at));
            }
            if (blank())
            {
                continue;
            }

            if (BlockScalarHeader(text, start, end, first) is (var keyColumn, var digit))
            {
                owner = keyColumn;
                pending = [];                      // leading run until one of its own lines has a non-space character
                // Digit 0 means no indicator, so indentation is detected from content; a key
                // column of -1 (after "---") counts as 0.
                fixedIndentation = digit is 0 ? null : Math.Max(keyColumn, 0) + digit;
            }
        }
        // A block scalar still open at the end of the text removes its whole leading run.
        if (pending is not null)
        {
            removed.AddRange(pending);             // the node ends at the end of the text
        }

        return (diagnostics, new YamlParserText(text, removed));
    }

    // The first non-blank line of a block scalar ends its leading run: when the indentation is fixed or no
    // earlier blank line is longer than this one, the run's spaces are removed; otherwise they are removed only
    // when the line is a comment, together with the comment's indentation past the owner's column.
    private static void EndLeadingRun(string text, List<(int Start, int Length)> leading, int? fixedIndentation, int owner, int lineStart, int spaces, List<(int Start, int Length)> removed)
    {
        var longestBefore = leading.Count == 0 ? 0 : leading.Max(l => l.Length);
        // Indentation counts as detected when it is fixed or the content line is at least as deep
        // as every leading blank line.
        var indentationDetected = fixedIndentation is not null || longestBefore <= spaces;
        if (indentationDetected)
        {
            removed.AddRange(leading);
            return;
        }

        // Only a header with a column of its own (owner >= 0) moves the comment.
        if (text[lineStart + spaces] == '#' && owner >= 0)
        {
            removed.AddRange(leading);
            // Removes the comment's indentation past the owner column, so the comment lands at the
            // owner's column.
            removed.Add((lineStart, spaces - owner));
        }
    }

    private static YamlDiagnostic Tab(YamlLineMap lines, int offset) =>
        YamlDiagnostic.Error(lines, "yaml.tab-indentation", "Indent with spaces: a tab cannot be part of the indentation.", offset);

    // A "---" or "..." line, alone or followed by a space or tab.
    private static bool IsDocumentMarker(string text, int start, int end) =>
        end - start >= 3
            && (string.CompareOrdinal(text, start, "---", 0, 3) is 0 || string.CompareOrdinal(text, start, "...", 0, 3) is 0)
            && (end - start is 3 || text[start + 3] is ' ' or '\t');

    /// <summary>
    /// The column and indentation indicator of a block scalar's owner, when
    /// the line this range holds ends in a block scalar header: an optional panel
    /// (tags and an anchor) between the key, dash or <c>?</c> marker and it, at
    /// most two characters from the indicator set. A blank line never is one.
    /// </summary>
    internal static (int KeyColumn, int Digit)? BlockScalarHeader(string text, int lineStart, int lineEnd, int first)
    {
        // A comment needs a space or tab (or line start) before it.
        var comment = lineEnd;
        for (var i = first; i < lineEnd; i++)
        {
            if (text[i] is '#' && (i == first || text[i - 1] is ' ' or '\t'))
            {
                comment = i;
                break;
            }
        }

        // Trailing blanks before a comment or line end are dropped so the header's last character
        // ends the scan.
        while (comment > first && text[comment - 1] is ' ' or '\t')
        {
            comment--;
        }

        var modifier = comment - 1;
        while (modifier >= first && (char.IsAsciiDigit(text[modifier]) || text[modifier] is '+' or '-'))
        {
            modifier--;
        }

        // A header holds at most two indicator characters after '>' or '|', so a gap over 3
        // rejects longer runs such as "|123".
        if (modifier < first || text[modifier] is not ('>' or '|') || comment - modifier > 3)
        {
            return null;
        }

        // The indicator is its own token: at the line's start or preceded by a blank.
        if (modifier > first && text[modifier - 1] is not (' ' or '\t'))
        {
            return null;
        }

        var digitIndex = text.AsSpan(modifier + 1, comment - modifier - 1).IndexOfAnyInRange('1', '9');
        // Only digits 1 to 9 count; with no digit the result is 0, which callers treat as "not
        // given".
        var digit = digitIndex < 0 ? 0 : text[modifier + 1 + digitIndex] - '0';

        // A preceding tag or anchor panel on the same line still makes this the property node's own block scalar.
        var panelStart = modifier;
        int tokenStart;
        int tokenEnd;
        while (true)
        {
            tokenEnd = panelStart;
            while (tokenEnd > first && text[tokenEnd - 1] is ' ' or '\t')
            {
                tokenEnd--;
            }
            if (tokenEnd == first)
            {
                // Nothing precedes the indicator, so the line holds only the scalar and its owner
                // column is one left of the indicator.
                return (modifier - lineStart - 1, digit);
            }

            tokenStart = tokenEnd;
            while (tokenStart > first && text[tokenStart - 1] is not (' ' or '\t'))
            {
                tokenStart--;
            }

            // Tags start with '!' and anchors with '&'; any other token ends the panel walk.
            if (text[tokenStart] is not ('!' or '&'))
            {
                break;
            }

            panelStart = tokenStart;
        }

        var previous = text.AsSpan(tokenStart, tokenEnd - tokenStart);
        if (previous is "-" or "?")
        {
            return (tokenStart - lineStart, digit);
        }

        if (previous is "---")
        {
            // -1 marks a scalar that follows a document start marker, which has no column of its
            // own.
            return (-1, digit);
        }

        return previous[^1] is ':'
            ? (KeyColumn(text, lineStart, lineEnd, first), digit)
            : null;
    }

    private static int KeyColumn(string text, int lineStart, int lineEnd, int first)
    {
        var at = first;
        while (at < lineEnd && text[at] is '\t' or ' ')
        {
            at++;
        }

        // Steps past any "- " or "? " markers so a key such as "- - key:" gets the column where
        // the key itself starts.
        while (at < lineEnd && text[at] is '-' or '?' && (at + 1 == lineEnd || text[at + 1] is '\t' or ' '))
        {
            at++;
            while (at < lineEnd && text[at] is '\t' or ' ')
            {
                at++;
            }
        }

        return at - lineStart;
    }
}

/// <summary>
/// Text from which spans were removed: <see cref="Text"/> is what the parser
/// reads, and <see cref="ToSource"/> translates its offsets back into the
/// source's.
/// </summary>
internal sealed class YamlParserText
{
    private readonly int[] _at;
    private readonly int[] _removed;
    private readonly int _sourceLength;

    public YamlParserText(string source, IReadOnlyList<(int Start, int Length)> removed)
    {
        _sourceLength = source.Length;
        _at = new int[removed.Count];
        _removed = new int[removed.Count];
        if (removed.Count is 0)
        {
            Text = source;
            return;
        }

        var builder = new System.Text.StringBuilder(source.Length);
        var read = 0;
        var total = 0;
        for (var i = 0; i < removed.Count; i++)
        {
            var (start, length) = removed[i];
            builder.Append(source, read, start - read);
            read = start + length;

            total += length;
            // _at[i] holds where the text just after span i sits in the parser text; _removed[i]
            // holds the total removed up to it. Spans must come in ascending, non-overlapping
            // order.
            _at[i] = start + length - total;
            _removed[i] = total;
        }
        builder.Append(source, read, source.Length - read);
        Text = builder.ToString();
    }

    /// <summary>The text, with the spans removed.</summary>
    public string Text { get; }

    /// <summary>
    /// Maps an offset in <see cref="Text"/> back into the source's coordinates:
    /// every removed span at or before it shifts it by the spans' summed
    /// length, clamped to the source.
    /// </summary>
    public int ToSource(long index)
    {
        // The binary search finds the last span whose end is at or before the offset. Spans (2,3)
        // and (10,1) give _at [2,6] and _removed [3,4], so offset 7 maps to 11.
        var offset = (int)Math.Clamp(index, 0, Text.Length);
        var low = 0;
        var high = _at.Length - 1;
        var before = -1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            if (_at[mid] <= offset)
            {
                before = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return Math.Min(_sourceLength, before < 0 ? offset : offset + _removed[before]);
    }
}
