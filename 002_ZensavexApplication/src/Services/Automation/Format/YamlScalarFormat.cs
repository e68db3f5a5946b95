using System.Collections.Immutable;
using System.Globalization;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// How a scalar is spelt: the style choice a serializer makes for a value it is about to write, or for a carried
/// value whose authored spelling is gone, separated out so the rules are reachable without going through a whole
/// format round trip.
/// </summary>
/// <remarks>
/// The choice is style-preserving by rule rather than coincidence: a value that is still plain-safe stays a bare
/// plain scalar, a multi-line value becomes a literal block when the text can take one, and anything else becomes
/// a double-quoted scalar.
/// </remarks>
public static class YamlScalarFormat
{
    /// <summary>
    /// A next-line, NEL: a line break YAML itself recognizes, so it is written as an escape rather than as the
    /// break itself.
    /// </summary>
    private const char Nel = '\x85';

    /// <summary>
    /// A line separator, the other Unicode line break YAML recognizes.
    /// </summary>
    private const char LineSeparator = '\u2028';

    /// <summary>
    /// A paragraph separator, likewise.
    /// </summary>
    private const char ParagraphSeparator = '\u2029';

    /// <summary>
    /// The byte-order mark, U+FEFF: kept out of written text.
    /// </summary>
    private const char Bom = '\ufeff';

    /// <summary>
    /// Chooses the spelling for a scalar about to be written.
    /// </summary>
    /// <param name="scalar">The scalar.</param>
    /// <param name="kind">The kind of the field the scalar fills.</param>
    /// <param name="context">Where the scalar will be spelt: block and flow are re-spelled under different
    /// restrictions.</param>
    /// <param name="isKey">Whether the value is a mapping key, which is spelt under further restrictions.</param>
    /// <param name="indentation">The indentation of the scalar's own line, which a block spelling's content is
    /// indented past.</param>
    /// <returns>The spelling, or <c>null</c> when the scalar's text has no spelling that means what it means in
    /// this context.</returns>
    /// <remarks>
    /// An absent value is the document author's way of leaving a key empty: in block context the spelling is
    /// empty, so that line ends after its colon, and a flow context has no empty spelling. In a string field a
    /// scalar's authored or token text is kept where it still means the same thing. Elsewhere a scalar read from
    /// the document keeps its authored spelling while that spelling stays safe. Everything else is spelt from its
    /// value by <see cref="SpellString"/>.
    /// </remarks>
    public static YamlScalarSpelling? Spell(YamlScalar scalar, YamlFieldKind kind, YamlScalarContext context, bool isKey, int indentation)
    {
        ArgumentNullException.ThrowIfNull(scalar);
        ArgumentOutOfRangeException.ThrowIfNegative(indentation);

        // An absent value is checked before the field kind, so a string field with nothing after
        // its colon stays empty rather than becoming "".
        if (!isKey && scalar.IsAbsent)
        {
            return context == YamlScalarContext.Flow ? null : new("");
        }

        if (kind == YamlFieldKind.Verbatim && !isKey)
        {
            // A quoted or block spelling always reads back as a string, so the authored one is kept as it stands.
            if (scalar.SourceText is { } token && !scalar.IsPlain)
            {
                return new(token);
            }

            // A plain token is written back as it stands wherever its shape allows.
            if (PlainToken(scalar) is { } plain)
            {
                // A plain token that still has a plain shape here is written back unchanged, even
                // when it would read as a non-string such as 5 or true.
                if (IsPlainShaped(plain, context))
                {
                    return new(plain);
                }

                // A token, or text that reads back as something other than a string, keeps its bytes in block
                // context; flow context has no spelling for it.
                if (scalar.Origin == YamlScalarOrigin.Token || YamlImplicitTypes.ResolvesToNonString(plain))
                {
                    // Returning null in flow context tells the caller there is no faithful
                    // spelling; quoting would change the token into a string.
                    return context == YamlScalarContext.Flow ? null : new(plain);
                }
            }

            return SpellString(scalar.Value, context, false, indentation);
        }

        if (scalar.Origin == YamlScalarOrigin.Source)
        {
            // A scalar read from the document keeps its authored spelling, unless that spelling is plain and would
            // no longer read back as the same string here.
            if (scalar.SourceText is { } authored && !(scalar.IsPlain && !IsPlainSafe(scalar.Value, context, isKey)))
            {
                return new(authored);
            }
        }

        return SpellString(scalar.Value, context, isKey, indentation);
    }

    /// <summary>
    /// Chooses the spelling for a plain string value.
    /// </summary>
    /// <param name="value">The string.</param>
    /// <param name="context">The context to spell for.</param>
    /// <param name="isKey">Whether it is a mapping key, which is spelt under further restrictions.</param>
    /// <param name="indentation">The indentation of the scalar's own line, which a block spelling's content is
    /// indented past (see <see cref="Spell(YamlScalar, YamlFieldKind, YamlScalarContext, bool, int)"/>).</param>
    /// <returns>The spelling.</returns>
    public static YamlScalarSpelling SpellString(string value, YamlScalarContext context, bool isKey, int indentation)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentOutOfRangeException.ThrowIfNegative(indentation);

        // An empty string has to be quoted: an empty plain spelling would read back as absent.
        if (value.Length == 0)
        {
            return new("\"\"");
        }

        if (IsPlainSafe(value, context, isKey))
        {
            return new(value);
        }

        // A literal block exists only in block context and cannot be a key, and it is only used
        // when the text holds a line break.
        if (context == YamlScalarContext.Block && !isKey && value.Contains('\n') && IsBlockSafe(value))
        {
            return LiteralBlock(value, indentation);
        }

        return new(DoubleQuoted(value));
    }

    /// <summary>
    /// Decides whether a value survives a plain spelling, as a bare plain scalar a reader would take back for the
    /// same value.
    /// </summary>
    /// <param name="value">The value, possibly empty.</param>
    /// <param name="context">The context being spelt for.</param>
    /// <returns>Whether the plain spelling round-trips.</returns>
    public static bool IsPlainSafe(string value, YamlScalarContext context)
    {
        ArgumentNullException.ThrowIfNull(value);

        return IsPlainShaped(value, context) && !YamlImplicitTypes.ResolvesToNonString(value);
    }

    /// <summary>
    /// Decides whether a plain string value may be spelt plainly in the given context and at the given position in
    /// a mapping line.
    /// </summary>
    /// <param name="value">The value, possibly empty.</param>
    /// <param name="context">The context being spelt for.</param>
    /// <param name="isKey">Whether the value is a mapping key.</param>
    /// <returns>Whether the plain spelling is safe both in its shape and whether it reads back as a string.</returns>
    private static bool IsPlainSafe(string value, YamlScalarContext context, bool isKey) => IsPlainSafe(value, context)
        && (!isKey || !value.Contains(" *", StringComparison.Ordinal));

    /// <summary>
    /// Decides whether a value may be spelt as a bare plain scalar shape, with only the shape-level checks
    /// applied.
    /// </summary>
    /// <param name="value">The value, possibly empty.</param>
    /// <param name="context">The context being spelt for.</param>
    /// <returns>Whether the plain shape is acceptable.</returns>
    public static bool IsPlainShaped(string value, YamlScalarContext context)
    {
        ArgumentNullException.ThrowIfNull(value);

        // YAML trims spaces from around a plain scalar on the way back, and a colon as a value's last character
        // would be read back as a mapping key.
        if (value.Length == 0 || value[0] == ' ' || value[^1] == ' ' || value[^1] == ':')
        {
            return false;
        }

        // Indicator characters a plain scalar may not lead with, applied conservatively so a serializer spelling a
        // plain scalar always writes text the reader accepts.
        if (value[0] is '!' or '"' or '#' or '%' or '&' or '\'' or '*' or ',' or ':' or '>' or '@' or '[' or ']' or '`' or '{' or '|' or '}' ||

            // A leading - or ? begins a block sequence entry or a complex mapping key when nothing or a space
            // follows it.
            (value[0] is '-' or '?' && (value.Length == 1 || value[1] == ' ')) ||

            // --- and ... at the start of a line is a document marker; only the leading shape matters here.
            value.StartsWith("---", StringComparison.Ordinal) ||
            value.StartsWith("...", StringComparison.Ordinal) ||

            // A ": " inside a value splits it into a nested map, and a " #" starts a comment, both read back as a
            // different value than the one written.
            value.Contains(": ", StringComparison.Ordinal) || value.Contains(" #", StringComparison.Ordinal))
        {
            return false;
        }

        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];

            // A surrogate pair is a character above the BMP and passes as a whole.
            if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                i++;
                continue;
            }

            // A tab and the unprintable set are both off limits for plain.
            if (c == '\t' || IsUnprintable(c))
            {
                return false;
            }

            // Flow contexts accept a mapping or sequence start and end, a comma item separator, the question mark
            // that introduces a single-line complex key, and the colon that separates a flow key from its value;
            // any of these plain in a flow context would break the collection they sit in.
            if (context == YamlScalarContext.Flow && c is ',' or ':' or '?' or '[' or ']' or '{' or '}')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Decides whether a multi-line value survives the block-literal shape, with the literal's header chomp picking
    /// between the ending bytes.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>Whether a block literal is safe.</returns>
    public static bool IsBlockSafe(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // A value ending in two or more breaks is refused: a header can mark only one final break
        // kept or none.
        if (!value.Contains('\n') || value.EndsWith("\n\n", StringComparison.Ordinal))
        {
            return false;
        }

        // At most one final break is stripped here, because the chomp indicator on the header will
        // restore it.
        var body = value.EndsWith('\n') ? value[..^1] : value;
        var hasContent = false;

        foreach (var line in body.Split('\n'))
        {
            if (line.Length == 0)
            {
                continue;
            }

            // Trailing whitespace on a content line is not reliably read back as the original bytes.
            if (line[^1] is '\t' or ' ')
            {
                return false;
            }

            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (char.IsHighSurrogate(c) && i + 1 < line.Length && char.IsLowSurrogate(line[i + 1]))
                {
                    i++;
                    continue;
                }

                // A tab is allowed inside block content, unlike in plain text, because a literal
                // block keeps it as written.
                if (c != '\t' && IsUnprintable(c))
                {
                    return false;
                }
            }

            hasContent = true;
        }

        // A value made only of line breaks has no content line to carry its indentation, so it
        // falls back to double quotes.
        return hasContent;
    }

    /// <summary>
    /// The named escapes YAML reads back inside double quotes, by the character that takes each.
    /// </summary>
    /// <param name="value">The character to escape.</param>
    /// <returns>The escape, or <c>null</c> when the character has no named escape.</returns>
    private static string? DoubleEscape(char value) => value switch
    {
        '\\' => @"\\",

        // double quotation mark
        '\"' => @"\""",
        '\n' => @"\n",
        '\r' => @"\r",
        '\t' => @"\t",

        // null, NEL, LS, PS
        '\0' => @"\0",
        Nel => @"\N",
        LineSeparator => @"\L",
        ParagraphSeparator => @"\P",
        _ => null,
    };

    /// <summary>
    /// Returns a double-quoted spelling, escaping anything a plain style cannot hold: back-slash, the double
    /// quote, line breaks, and control characters.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>The spelling.</returns>
    public static string DoubleQuoted(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var spelling = new System.Text.StringBuilder(value.Length + 2);
        spelling.Append('"');

        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (DoubleEscape(c) is { } escape)
            {
                spelling.Append(escape);
                continue;
            }

            // An intact surrogate pair is copied as it stands; an unpaired surrogate, like any other unprintable
            // character, is written as a hexadecimal escape.
            if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                // The pair is appended whole and i advances past the low half, so a character
                // above the BMP is never split into two escapes.
                spelling.Append(c).Append(value[++i]);
                continue;
            }

            if (char.IsSurrogate(c) || IsUnprintable(c))
            {
                spelling.Append((c <= 0xff ? @"\x" : @"\u") + ((int)c).ToString("X" + (c <= 0xff ? 2 : 4), CultureInfo.InvariantCulture));
            }
            else
            {
                spelling.Append(c);
            }
        }

        return spelling.Append('"').ToString();
    }

    /// <summary>
    /// Returns the text a scalar stands for as a plain token rather than as a string value.
    /// </summary>
    /// <param name="scalar">The scalar.</param>
    /// <returns>The token, or <c>null</c> when the scalar's text is its string value.</returns>
    private static string? PlainToken(YamlScalar scalar) => scalar.Origin switch
    {
        // A built scalar carries no token.
        YamlScalarOrigin.String => null,

        // A token by construction is what its text reads back as.
        YamlScalarOrigin.Token => scalar.Value,

        // A scalar read from the document keeps its authored text, or, without one, its value when that reads
        // back as something other than a string.
        YamlScalarOrigin.Source when scalar.SourceText is not null => scalar.SourceText,
        YamlScalarOrigin.Source when scalar.IsPlain && YamlImplicitTypes.ResolvesToNonString(scalar.Value) => scalar.Value,
        _ => null,
    };

    /// <summary>
    /// Returns the literal-block spelling that carries a value for which no plain spelling is available,
    /// in block context, indented to where the content line would sit.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="indentation">The indentation of the scalar's own line; content sits two columns further in.</param>
    /// <returns>The spelling.</returns>
    private static YamlScalarSpelling LiteralBlock(string value, int indentation)
    {
        // A value ending in one break is written with a plain "|" header, which keeps that break.
        // Without one, "|-" strips it.
        var chomped = value.EndsWith('\n');
        var lines = (chomped ? value[..^1] : value).Split('\n');

        // A content line that opens with blank space needs the explicit indent indicator, or its leading
        // whitespace would be read back as (part of) the block indentation rather than as content.
        var first = lines.First(l => l.Length > 0)[0];
        // The indicator 2 matches the two-column pad, so the reader strips exactly the pad and
        // keeps the content's own leading blank space.
        var indicator = (first is '\t' or ' ') ? "2" : string.Empty;
        var pad = new string(' ', indentation + 2);

        // Empty lines are written without padding, so no trailing spaces are left on them.
        return new("|" + indicator + (chomped ? string.Empty : "-"), [.. lines.Select(l => l.Length == 0 ? string.Empty : pad + l)]);
    }

    /// <summary>
    /// Decides whether a character has to be escaped: the C0 and C1 controls, the Unicode line and paragraph
    /// separators, the byte-order mark, the non-characters U+FFFE and U+FFFF, and surrogates.
    /// </summary>
    /// <param name="c">The character.</param>
    /// <returns>Whether it has to be escaped.</returns>
    private static bool IsUnprintable(char c) => c is < ' ' or (>= (char)127 and <= (char)159) or Nel or LineSeparator or ParagraphSeparator or Bom or '\uffff' or '\ufffe' || char.IsSurrogate(c);
}
