namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// The reading of an unquoted scalar that YAML interprets as structure rather than as the text it was meant to
/// be: what counts as such a value, and where on its line it is recognized.
/// </summary>
/// <remarks>
/// Detection is deliberately coarser than the parser's indicator checks, which have their own edge cases and
/// positions: a plain scalar only reaches this check at a position that already failed. That is what makes the
/// guessing safe: a value that is not actually broken has nothing to hint.
/// </remarks>
internal static class YamlQuoteHint
{
    /// <summary>
    /// The advice attached to the position: quoting the value fixes it whatever else is in it.
    /// </summary>
    public const string Text = "Put the value in quotes.";

    /// <summary>
    /// Decides whether the scalar at a position reads as unquoted text that YAML interprets as structure.
    /// </summary>
    /// <param name="text">The document text.</param>
    /// <param name="lines">The document's line map.</param>
    /// <param name="offset">Any offset on the scalar's first line; the hint targets the scalar from its start.</param>
    /// <returns>Whether the value on that line reads as plain text despite the interpretation.</returns>
    public static bool Applies(string text, YamlLineMap lines, int offset)
    {
        // The scan covers the whole line holding the offset, because a misread value is only
        // recognized from the start of its value.
        var line = lines.GetLine(offset);
        var start = lines.GetLineStart(line);
        var end = lines.GetLineEnd(line);
        var valueStart = ValueStart(text, start, end);

        // The position has to fall on or after the value's start: an offset in the key or marker
        // part of the line never gets a hint.
        if (valueStart < 0 || offset < valueStart || valueStart >= end)
        {
            return false;
        }

        // A value opening with a double brace reads as a flow mapping, so it always takes the
        // hint.
        if (text.AsSpan(valueStart, end - valueStart).StartsWith("{{"))
        {
            return true;
        }

        // Each opening character sets its own test. A quoted scalar or closed flow collection
        // counts only when the failure lies past its close, that is, trailing text. A directive or
        // reserved indicator counts only at the value's first character. A tag, anchor or alias
        // counts anywhere in the value. Otherwise the failure has to sit on a colon inside the
        // value.
        return text[valueStart] switch
        {
            '"' or '\'' => ClosingQuote(text, valueStart, end) is var closing && closing >= 0 && offset > closing,
            '[' or '{' => ClosingBracket(text, valueStart, end) is var closing && closing >= 0 && offset > closing,
            '%' or '@' or '`' => offset == valueStart,
            '!' or '&' or '*' => offset >= valueStart,
            _ => offset > valueStart && offset < end && text[offset] == ':',
        };
    }

    /// <summary>
    /// Finds where a line's value starts, past the key, the map marker, and the comment, without claiming anything
    /// about what is there: that is the caller's business.
    /// </summary>
    /// <param name="text">The document text.</param>
    /// <param name="start">The line's start offset.</param>
    /// <param name="end">The line's end offset.</param>
    /// <returns>The value's offset, or <c>-1</c> when the line carries none.</returns>
    private static int ValueStart(string text, int start, int end)
    {
        var position = start;

        while (position < end && text[position] == ' ')
        {
            position++;
        }

        // Block sequence dashes may nest on one line, as in "- - x", so each dash followed by a
        // space or the line's end is skipped along with its padding.
        while (position < end && text[position] == '-' && (position + 1 == end || text[position + 1] == ' '))
        {
            position++;

            while (position < end && text[position] == ' ')
            {
                position++;
            }
        }

        // A line that is only dashes, or only a comment, carries no value.
        if (position >= end || text[position] == '#')
        {
            return -1;
        }

        var colon = -1;
        var quote = text[position] is '"' or '\'';

        // A quoted key is scanned past its closing quote, so a colon inside the quotes is never
        // taken for the map marker.
        if (quote)
        {
            var closing = ClosingQuote(text, position, end);
            var scan = closing < 0 ? -1 : closing + 1;

            while (scan >= 0 && scan < end && text[scan] == ' ')
            {
                scan++;
            }

            if (scan >= 0 && scan < end && text[scan] == ':' && (scan + 1 == end || text[scan + 1] == ' '))
            {
                colon = scan;
            }
        }
        else
        {
            for (var scan = position; scan < end; scan++)
            {
                // A # starts a comment only after a space, so "a#b: c" still finds its colon.
                if (text[scan] == '#' && scan > position && text[scan - 1] == ' ')
                {
                    break;
                }

                if (text[scan] == ':' && (scan + 1 == end || text[scan + 1] == ' '))
                {
                    colon = scan;
                    break;
                }
            }
        }

        if (colon < 0)
        {
            // With no key on the line, the whole remainder is the value.
            return position;
        }

        var value = colon + 1;

        while (value < end && text[value] == ' ')
        {
            value++;
        }

        // A key whose colon is followed by nothing, or only by a comment, has no value on this
        // line.
        return value >= end || text[value] == '#' ? -1 : value;
    }

    /// <summary>
    /// Finds the quote that closes the one at the start, the core parser's rule: a double quote closes at the
    /// first unescaped one, a single quote at the first one not part of the doubled pair it is written in.
    /// </summary>
    /// <param name="text">The document text.</param>
    /// <param name="open">The opening quote's offset.</param>
    /// <param name="end">The line's end offset.</param>
    /// <returns>The closing quote's offset, or <c>-1</c> when the flow runs to the line's end.</returns>
    /// <remarks>
    /// This stops at the line's end: a quoted scalar that continues onto the next line gets no hint, which is the
    /// safe side to err on.
    /// </remarks>
    private static int ClosingQuote(string text, int open, int end)
    {
        var quote = text[open];

        for (var position = open + 1; position < end; position++)
        {
            // The backslash and the character it escapes are skipped together, so an escaped
            // quote, as in "a\"b", does not close the scalar.
            if (quote == '"' && text[position] == '\\')
            {
                position++;
            }
            else if (text[position] == quote)
            {
                // Two single quotes in a row stand for one apostrophe, as in 'it''s', so the pair
                // is stepped over.
                if (quote == '\'' && position + 1 < end && text[position + 1] == '\'')
                {
                    position++;
                }
                else
                {
                    return position;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Finds the bracket that closes the one at the start, brackets of either kind counting toward the depth and
    /// quoted text skipped.
    /// </summary>
    /// <param name="text">The document text.</param>
    /// <param name="open">The opening bracket's offset.</param>
    /// <param name="end">The line's end offset.</param>
    /// <returns>The closing bracket's offset, or <c>-1</c> when the collection never closes on this line.</returns>
    private static int ClosingBracket(string text, int open, int end)
    {
        var depth = 0;

        // The scan starts on the opening bracket itself, so depth is 1 once it is counted. A
        // closer that drops depth back to 0 is the match.
        for (var position = open; position < end; position++)
        {
            switch (text[position])
            {
                // Brackets and braces share one depth counter, so "[a}" counts as closed. That
                // coarseness is acceptable here because the parser has already rejected the
                // position.
                case '[' or '{':
                    depth++;
                    break;

                case ']' or '}':
                    if (--depth == 0)
                    {
                        return position;
                    }

                    break;

                case '"' or '\'':
                    {
                        var closing = ClosingQuote(text, position, end);

                        // An unterminated quote leaves the bracket unclosed on this line as well.
                        if (closing < 0)
                        {
                            return -1;
                        }

                        // The loop increment moves past the closing quote, so brackets inside
                        // quoted text never change the depth.
                        position = closing;
                        break;
                    }
            }
        }

        return -1;
    }
}
