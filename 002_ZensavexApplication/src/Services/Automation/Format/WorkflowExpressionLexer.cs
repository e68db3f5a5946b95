/*
 * Turns the part of a workflow value between start and end into tokens for the expression parser,
 * and finds where a `{{ ... }}` hole closes. Tokenize walks that part once: it skips blanks, reads
 * names inline, hands numbers to Number and quoted text to String, and matches operators one or
 * two characters at a time. Bad input becomes an Error token plus a Syntax error in the caller's
 * list, and scanning goes on, so one pass can report several mistakes. FindHoleEnd and String both
 * rely on StringEnd, so both skip a quote or brace inside a literal in the same way. Every span is
 * an offset into the whole value, not into the part being read.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// The one expression tokenizer. It reports `{{` and `}}` as errors inside an expression, because
/// those braces wrap the interpolation rather than belong to the expression.
/// </summary>
internal static class WorkflowExpressionLexer
{
    /// <summary>
    /// Appends to the caller's errors list and throws nothing for bad syntax. The result ends with
    /// exactly one End token, so an empty part (start == end) yields only End.
    /// </summary>
    public static ImmutableArray<WorkflowToken> Tokenize(
        string value,
        int start,
        int end,
        List<WorkflowExpressionError> errors)
    {
        ImmutableArray<WorkflowToken>.Builder tokens = ImmutableArray.CreateBuilder<WorkflowToken>();
        int i = start;

        while (i < end)
        {
            char c = value[i];

            if (IsBlank(c))
            {
                i++;
                continue;
            }

            // char.IsLetter also accepts non-ASCII letters, and digits may follow the first
            // character, so "a1_b" is one identifier while "1a" goes to Number.
            if (IsNameStart(c))
            {
                int j = i + 1;
                while (j < end && IsNamePart(value[j])) j++;
                tokens.Add(Token(WorkflowTokenKind.Identifier, value, i, j));
                i = j;
                continue;
            }

            if (char.IsAsciiDigit(c))
            {
                // Number returns the index just past everything it consumed, including any
                // trailing run it rejected.
                i = Number(value, i, end, tokens, errors);
                continue;
            }

            if (c is '"' or '\'')
            {
                i = String(value, i, end, tokens, errors);
                continue;
            }

            // Reading '\0' at the end keeps two-character operators from matching across the end
            // of the part. In the switch, each two-character arm comes before its one-character
            // arm, so "<=" is read as LessOrEqual and not as Less followed by an error for '='.
            char next = i + 1 < end ? value[i + 1] : '\0';

            (WorkflowTokenKind Kind, int Length, string? Error) punctuation = c switch
            {
                '?' when next == '?' => (WorkflowTokenKind.Coalesce, 2, null),
                '|' when next == '|' => (WorkflowTokenKind.OrOr, 2, null),
                '&' when next == '&' => (WorkflowTokenKind.AndAnd, 2, null),
                '=' when next == '=' => (WorkflowTokenKind.Equal, 2, null),
                '!' when next == '=' => (WorkflowTokenKind.NotEqual, 2, null),
                '<' when next == '=' => (WorkflowTokenKind.LessOrEqual, 2, null),
                '>' when next == '=' => (WorkflowTokenKind.GreaterOrEqual, 2, null),
                '!' => (WorkflowTokenKind.Bang, 1, null),
                '<' => (WorkflowTokenKind.Less, 1, null),
                '>' => (WorkflowTokenKind.Greater, 1, null),
                '=' => (WorkflowTokenKind.Error, 1, "'=' is not an operator: compare with ==."),
                '?' => (WorkflowTokenKind.Error, 1, "'?' is not an operator: write ?? for a fallback value."),
                '|' => (WorkflowTokenKind.Error, 1, "'|' is not an operator: write || or or."),
                '&' => (WorkflowTokenKind.Error, 1, "'&' is not an operator: write && or and."),
                '{' or '}' when next == c => (WorkflowTokenKind.Error, 2,
                    $"'{c}{c}' cannot stand inside an expression: {{{{ }}}} only wraps a whole one, and a literal brace is a string such as \"{{{{\"."),
                '{' or '}' => (WorkflowTokenKind.Error, 1,
                    $"'{c}' cannot stand in an expression; a literal brace is a string such as \"{c}\"."),
                '(' => (WorkflowTokenKind.LeftParen, 1, null),
                ')' => (WorkflowTokenKind.RightParen, 1, null),
                '[' => (WorkflowTokenKind.LeftBracket, 1, null),
                ']' => (WorkflowTokenKind.RightBracket, 1, null),
                ',' => (WorkflowTokenKind.Comma, 1, null),
                '.' => (WorkflowTokenKind.Dot, 1, null),
                '-' => (WorkflowTokenKind.Minus, 1, null),
                _ => (WorkflowTokenKind.Error, char.IsSurrogatePair(value, i) ? 2 : 1, null),
            };

            // A null message comes only from the last arm. That arm quotes the character itself,
            // or a whole surrogate pair, so a character outside the BMP is reported as one unit
            // and not as two halves.
            if (punctuation.Kind == WorkflowTokenKind.Error)
            {
                Error(errors, punctuation.Error
                    ?? "'" + value.Substring(i, punctuation.Length) + "' cannot stand in an expression.", i, punctuation.Length);
            }

            // Error tokens are kept in the list too, so the parser still sees something at that
            // position.
            tokens.Add(Token(punctuation.Kind, value, i, i + punctuation.Length));
            i += punctuation.Length;
        }

        // The End token has length zero at offset end, which gives the parser a position for
        // "unexpected end" errors.
        tokens.Add(new WorkflowToken(WorkflowTokenKind.End, "", new WorkflowValueSpan(end, 0)));
        return tokens.ToImmutable();
    }

    /// <summary>
    /// Finds the end of a `{{ ... }}` hole. The end is the first `}}` that is not inside a string,
    /// so a brace in a string does not end the hole while a bare one inside it can.
    /// </summary>
    public static int FindHoleEnd(string value, int open, out int openQuote)
    {
        openQuote = -1;
        // open points at the first '{' of `{{`, so the search starts just after both braces.
        int i = open + 2;

        while (i < value.Length)
        {
            char c = value[i];
            if (c is '"' or '\'')
            {
                // A quoted literal is skipped whole. For `{{ "}}" }}` the quoted braces are passed
                // over and the second `}}` is returned.
                int end = StringEnd(value, i, value.Length);
                if (end < 0)
                {
                    // openQuote reports an unclosed quote so the caller can tell it apart from a
                    // missing `}}`, where openQuote stays -1.
                    openQuote = i;
                    return -1;
                }
                i = end + 1;
                continue;
            }
            // Returns the index of the first '}' of the pair, so the hole's content ends just
            // before this index.
            if (c == '}' && i + 1 < value.Length && value[i + 1] == '}') return i;
            i++;
        }

        return -1;
    }

    public static bool IsBlank(char c) => c is ' ' or '\t' or '\n' or '\r';

    public static bool IsNameStart(char c) => char.IsLetter(c) || c == '_';

    public static bool IsNamePart(char c) => char.IsLetter(c) || char.IsAsciiDigit(c) || c == '_';

    private static int Number(string value, int start, int end, ImmutableArray<WorkflowToken>.Builder tokens, List<WorkflowExpressionError> errors)
    {
        // The digits of the integer part.
        int after = start;
        while (after < end && char.IsAsciiDigit(value[after])) after++;

        // A number is an integer part with no leading zero, and when there is a fraction or an
        // exponent it is not empty.
        bool valid = value[start] != '0' || after - start == 1;

        // The fraction must have at least one digit, so "1." is rejected.
        if (after < end && value[after] == '.')
        {
            after++;
            int frac = after;
            while (after < end && char.IsAsciiDigit(value[after])) after++;
            valid &= after > frac;
        }

        // The exponent may carry a sign but needs at least one digit: "1e+5" passes, "1e" and
        // "1e-" fail.
        if (after < end && value[after] is 'E' or 'e')
        {
            after++;
            if (after < end && value[after] is '+' or '-') after++;
            int exp = after;
            while (after < end && char.IsAsciiDigit(value[after])) after++;
            valid &= after > exp;
        }

        // What runs on afterwards is trouble too, and it is one error rather than two: 1.. and 1.5x
        // are described whole instead of being reported as 1., .. and 5 and then identifier(x).
        while (after < end && (IsNamePart(value[after]) || value[after] == '.'))
        {
            after++;
            valid = false;
        }

        if (valid)
        {
            tokens.Add(Token(WorkflowTokenKind.Number, value, start, after));
            return after;
        }

        // The leading-zero hint is given only for all-digit text, so "007" gets it while "01.5"
        // gets the plain message.
        string text = value[start..after];
        Error(errors,
            text.Length > 1 && text[0] == '0' && text.All(char.IsAsciiDigit)
                ? "'" + text + "' is not a number: drop the leading zero."
                : "'" + text + "' is not a number.",
            start, after - start);
        tokens.Add(Token(WorkflowTokenKind.Error, value, start, after));
        return after;
    }

    /// <summary>
    /// Reads a string literal in `"` or `'`, with the JSON escapes, `\'` and `\uXXXX`. The value
    /// keeps those characters rather than quoting or escaping them again.
    /// </summary>
    private static int String(string value, int start, int end, ImmutableArray<WorkflowToken>.Builder tokens, List<WorkflowExpressionError> errors)
    {
        char quote = value[start];
        // StringEnd skips the character after each backslash, so an escaped quote does not close
        // the literal.
        int close = StringEnd(value, start, end);
        if (close < 0)
        {
            // An unclosed string takes in the rest of the part, so nothing after the quote is
            // tokenized.
            Error(errors, $"This string is not closed: end it with {quote}.", start, end - start);
            tokens.Add(Token(WorkflowTokenKind.Error, value, start, end));
            return end;
        }

        // The capacity is the highest the content could reach rather than its exact size, since
        // measuring the size would mean a second pass over the escapes.
        StringBuilder sb = new(close - start);
        for (int i = start + 1; i < close; i++)
        {
            if (value[i] != '\\')
            {
                sb.Append(value[i]);
                continue;
            }

            // This read is always in range. StringEnd never stops on a quote that directly follows
            // a backslash, so a backslash here always has a character before close.
            char escaped = value[i + 1];
            char? simple = escaped switch
            {
                '"' => '"',
                '\'' => '\'',
                '\\' => '\\',
                '/' => '/',
                'b' => '\b',
                'f' => '\f',
                'n' => '\n',
                'r' => '\r',
                't' => '\t',
                _ => null,
            };
            if (simple is not null)
            {
                sb.Append(simple.Value);
                i++;
                continue;
            }

            if (escaped == 'u')
            {
                // Counts hex digits, at most four, and never past the closing quote.
                int digits = 0;
                while (digits < 4 && i + 2 + digits < close && char.IsAsciiHexDigit(value[i + 2 + digits])) digits++;
                if (digits == 4)
                {
                    sb.Append((char)int.Parse(value.AsSpan(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 5;
                    continue;
                }
                Error(errors, "'\\u' takes exactly four hex digits, as in \\u00e9.", i, 2 + digits);
            }
            else
            {
                Error(errors, $"'\\{escaped}' is not an escape: use \\\", \\', \\\\, \\/, \\b, \\f, \\n, \\r, \\t or \\uXXXX.", i, 2);
            }

            // Only the first bad escape is reported. The whole literal becomes one Error token and
            // later escapes go unchecked.
            tokens.Add(Token(WorkflowTokenKind.Error, value, start, close + 1));
            return close + 1;
        }

        // Unlike Token, the text here is the decoded content without quotes, while the span still
        // covers both quotes.
        tokens.Add(new WorkflowToken(WorkflowTokenKind.String, sb.ToString(), new WorkflowValueSpan(start, close + 1 - start)));
        return close + 1;
    }

    /// <summary>
    /// Only the same kind of quote closes the literal, so in 'a"b' the double quote is plain
    /// content. Returns -1 when no closing quote comes before end.
    /// </summary>
    private static int StringEnd(string value, int start, int end)
    {
        char quote = value[start];
        for (int i = start + 1; i < end; i++)
        {
            if (value[i] == '\\') { i++; continue; }
            if (value[i] == quote) return i;
        }
        return -1;
    }

    private static WorkflowToken Token(WorkflowTokenKind kind, string value, int start, int end)
        => new(kind, value[start..end], new WorkflowValueSpan(start, end - start));

    private static void Error(List<WorkflowExpressionError> errors, string message, int offset, int length)
        => errors.Add(new WorkflowExpressionError(WorkflowExpressionErrorKind.Syntax, message, new WorkflowValueSpan(offset, length)));
}
