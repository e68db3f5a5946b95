using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// Where a scalar's value, or any starting index into it, began in the document text the scalar was read from.
/// </summary>
internal static class YamlScalarSource
{
    /// <summary>
    /// Gets the source offset of a value index, or <c>null</c> when the scalar's kind and what the text holds at
    /// its span admit no position to point at for it.
    /// </summary>
    /// <param name="scalar">The scalar the value index belongs to.</param>
    /// <param name="valueOffset">The index into its value.</param>
    /// <param name="text">The document text the scalar was read from.</param>
    /// <returns>The offset, or <c>null</c>.</returns>
    public static int? OffsetOf(YamlScalar scalar, int valueOffset, string? text)
    {
        ArgumentNullException.ThrowIfNull(scalar);

        // valueOffset may equal the value's length, which points just past the value's last
        // character.
        if (scalar.Span is not { } span || valueOffset < 0 || valueOffset > scalar.Value.Length)
        {
            return null;
        }

        switch (scalar.Style)
        {
            // A plain scalar's source text is its value, character for character.
            case YamlScalarStyle.Plain when string.Equals(scalar.SourceText, scalar.Value, StringComparison.Ordinal):
                // This holds only when the source text equals the value exactly. A plain scalar
                // folded across lines differs from its text and falls to default.
                return span.Offset + valueOffset;

            // A double-quoted scalar without escapes is its value between the quotes.
            case YamlScalarStyle.DoubleQuoted when scalar.SourceText is { } source && source.Length == scalar.Value.Length + 2:
                return span.Offset + 1 + valueOffset;

            // A single quote doubles rather than escapes, so a run of n apostrophes is 2n source characters.
            case YamlScalarStyle.SingleQuoted when scalar.SourceText is { Length: >= 2 } source
                && SingleQuoted(source, valueOffset) is { } offset:
                return span.Offset + offset;

            // A literal block's indentation is measured against the text at its span.
            case YamlScalarStyle.Literal when text is not null && span.End <= text.Length:
                return Literal(scalar.Value, span, valueOffset, text);

            default:
                return null;
        }
    }

    /// <summary>
    /// Gets the offset of a value index in scalar text that writes a single quote as two, or <c>null</c> when the
    /// index runs past the closing quote.
    /// </summary>
    /// <param name="source">The scalar's exact source text.</param>
    /// <param name="valueOffset">The index into its value.</param>
    /// <returns>The offset, or <c>null</c>.</returns>
    private static int? SingleQuoted(string source, int valueOffset)
    {
        var offset = 1;

        for (var i = 0; i < valueOffset; i++)
        {
            // Stops before the closing quote: an index that would walk onto or past it has no
            // position inside the scalar.
            if (offset >= source.Length - 1)
            {
                return null;
            }

            offset += source[offset] == '\'' ? 2 : 1;
        }

        return offset;
    }

    /// <summary>
    /// Gets the offset of a value index in a literal block, taking the indentation of the line it sits on as
    /// whatever the text line holds beyond the value line's width.
    /// </summary>
    /// <param name="value">The block scalar's value.</param>
    /// <param name="span">The block scalar's span, its header through its last content or trailing-blank line.</param>
    /// <param name="valueOffset">The index into the value.</param>
    /// <param name="text">The document text.</param>
    /// <returns>The offset, or <c>null</c> when the value stopped agreeing with the text at the span.</returns>
    private static int? Literal(string value, YamlSpan span, int valueOffset, string text)
    {
        var lines = 0;
        var lineStart = 0;

        // The number of breaks before the index gives its line within the value, and lineStart is
        // where that line begins in the value.
        for (var i = 0; i < valueOffset; i++)
        {
            if (value[i] == '\n')
            {
                lines++;
                lineStart = i + 1;
            }
        }

        var next = value.IndexOf('\n', lineStart);
        var width = (next < 0 ? value.Length : next) - lineStart;
        // The first NextLine steps past the header line, so "at" starts on the first content line.
        var at = NextLine(text, span.Offset);

        // The loop body is empty: the advance happens in the iterator, one source line per value
        // line.
        for (var i = 0; i < lines && at >= 0; at = NextLine(text, at), i++)
        {
        }

        if (at < 0 || at > span.End)
        {
            return null;
        }

        // The indentation is whatever the source line holds beyond the value line's width. For
        // example, a 7-character source line holding the 5-character value line "hello" gives an
        // indent of 2.
        var indent = LineEnd(text, at) - at - width;

        // A negative indent means the source line is shorter than the value line, so the text no
        // longer agrees with the value.
        return indent >= 0 ? at + indent + (valueOffset - lineStart) : null;
    }

    /// <summary>
    /// Gets where the line after the one at <paramref name="from"/> starts.
    /// </summary>
    /// <param name="text">The document text.</param>
    /// <param name="from">Any offset on the line.</param>
    /// <returns>The next line's start, or <c>-1</c> when there is none.</returns>
    private static int NextLine(string text, int from)
    {
        var end = LineEnd(text, from);

        if (end >= text.Length)
        {
            return -1;
        }

        // One break per line, CR LF counting once.
        return text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n' ? end + 2 : end + 1;
    }

    /// <summary>
    /// Gets the offset of the break that ends the line <paramref name="from"/> sits on, or the end of the text
    /// when it is the last line.
    /// </summary>
    /// <param name="text">The document text.</param>
    /// <param name="from">Any offset on the line.</param>
    /// <returns>The line's end offset.</returns>
    private static int LineEnd(string text, int from)
    {
        var end = text.IndexOfAny(['\r', '\n'], from);
        return end < 0 ? text.Length : end;
    }
}
