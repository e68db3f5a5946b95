using System.Text;

namespace Zensavex.Application.Services;

/// <summary>
/// Turns a title an agent reported to the PTY terminal title into the line Zensavex
/// shows: terminal escape sequences - which agents use to decorate the title with
/// colour - removed, whitespace collapsed onto one line, and length capped.
///
/// Zensavex only asks a PTY agent to emit a title, so this is not a chooser between
/// agents; Claude is the agent tested.
/// </summary>
public static class AgentSessionTitle
{
    public const int MaxLength = 80;

    private const char Escape = '\u001b';
    private const char Bell = '\u0007';
    private const char EightSpokedAsterisk = '✳';

    /// <summary>
    /// U+2800 through U+28FF: Claude animates its working glyph through this whole
    /// block, one frame at a time.
    /// </summary>
    private const char BrailleFirst = '⠀';
    private const char BrailleLast = '⣿';

    /// <summary>Claude's title before the session's first message.</summary>
    private const string ClaudeCodePlaceholder = "Claude Code";

    /// <summary>
    /// Keeps glyphs mid-title, so "Code ✳ Permission check to deploy"
    /// and "/usr/sbin:/usr/bin" survive.
    /// </summary>
    public static string? Sanitize(string? raw)
    {
        var clean = Clean(raw);
        if (clean is null)
        {
            return null;
        }

        clean = TrimLeadingGlyphs(clean);
        return clean.Length == 0
            || string.Equals(clean, ClaudeCodePlaceholder, StringComparison.OrdinalIgnoreCase)
            ? null
            : clean;
    }

    public static string? Clean(string? raw) => Clean(raw, MaxLength);

    /// <summary>Clean with an explicit cap - the span is a single card line, while the
    /// agent mode badge is wider and cleans with its own limit.</summary>
    public static string? Clean(string? raw, int maxLength)
    {
        // A cap below 1 would leave nothing to show but the ellipsis.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLength, 1);

        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Escapes are stripped first so their parameter bytes never count as text or as
        // whitespace.
        var cleaned = CollapseToSingleLine(StripEscapeSequences(raw));
        // A title made only of escapes or whitespace becomes null rather than an empty string.
        return cleaned.Length == 0 ? null : Truncate(cleaned, maxLength);
    }

    private static string StripEscapeSequences(string s)
    {
        var result = new System.Text.StringBuilder(s.Length);
        var i = 0;
        while (i < s.Length)
        {
            var c = s[i];

            // These are U+0090, U+009B and U+009D as UTF-16 chars, the 8-bit DCS, CSI and OSC.
            if (c is '\u0090' or '\u009b' or '\u009d')
            {
                // 8-bit C1 introducers: the same string/CSI openers as their 7-bit forms
                // (DCS, CSI, OSC) and never valid inside UTF-8 text, so they must not
                // fall through to the general C1 case which drops only themselves and
                // would leak every following parameter and string payload into the title.
                i = c == '\u009b' ? SkipCsiBody(s, i + 1) : SkipStringBody(s, i + 1);
                continue;
            }

            if (c != Escape)
            {
                result.Append(c);
                i++;
                continue;
            }

            // A lone trailing ESC is dropped.
            if (i + 1 >= s.Length)
            {
                break;
            }

            switch (s[i + 1])
            {
                // CSI: parameter, intermediate, then a final byte.
                case '[':
                    i = SkipCsiBody(s, i + 2);
                    break;
                // String sequences: terminated by BEL or ST.
                case 'P':
                case 'X':
                case ']':
                case '^':
                case '_':
                    i = SkipStringBody(s, i + 2);
                    break;
                // Charset selection, keypad mode and the like: two bytes.
                default:
                    // Skips ESC and one following char only; any further bytes of a longer
                    // sequence remain as text.
                    i += 2;
                    break;
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// A CSI sequence runs through parameter and intermediate bytes and is closed by a
    /// single byte in 0x40-0x7E; an unterminated one ends where the input does.
    /// </summary>
    private static int SkipCsiBody(string s, int i)
    {
        while (i < s.Length && (s[i] < 0x40 || s[i] > 0x7e))
        {
            i++;
        }
        // Consumes the final byte too. Example: for "ESC[31m" with i at '3', it returns the index
        // just past 'm'.
        return i < s.Length ? i + 1 : i;
    }

    /// <summary>
    /// A string sequence - DCS, APC, OSC, PM - runs to BEL or its ST form (ESC \), or to the
    /// single-byte C1 ST (0x9C); an unterminated one ends where the input does.
    /// </summary>
    private static int SkipStringBody(string s, int i)
    {
        while (i < s.Length)
        {
            if (s[i] == Bell)
            {
                return i + 1;
            }
            if (s[i] == Escape && i + 1 < s.Length && s[i + 1] == '\\')
            {
                return i + 2;
            }
            if (s[i] == '\u009c')
            {
                return i + 1;
            }
            i++;
        }
        return i;
    }

    private static string CollapseToSingleLine(string s)
    {
        var result = new System.Text.StringBuilder(s.Length);
        var pendingSpace = false;
        foreach (var rune in s.EnumerateRunes())
        {
            if (Rune.IsControl(rune) || Rune.IsWhiteSpace(rune))
            {
                // Runs of whitespace or control chars collapse into one space, and leading ones
                // add nothing.
                pendingSpace = result.Length > 0;
                continue;
            }

            // Bidi controls and other invisible formatting: Codepoints that change
            // how the displayed text reads or orders without showing anything, so a
            // title using them could visually spoof the text shown next to it.
            if (Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.Format)
            {
                continue;
            }

            // The space is emitted only before the next visible rune, so trailing whitespace never
            // makes it into the title.
            if (pendingSpace)
            {
                result.Append(' ');
                pendingSpace = false;
            }

            result.Append(rune);
        }
        return result.ToString();
    }

    /// <summary>
    /// Removes leading status glyphs, and only leading ones, rewriting "✳ Claude …"
    /// to "Claude …". A glyph elsewhere - "Code ✳ …" - is content and survives,
    /// as do path separators: Claude's title can be a bare <c>/usr/bin</c>.
    /// Exact codepoint matching rather than Unicode's symbol category, which would
    /// also strip a title's own leading "@"/"#"/"&amp;" handles.
    /// </summary>
    private static string TrimLeadingGlyphs(string s)
    {
        var index = 0;
        // Spaces are skipped only after a glyph, so "✳ ⠂ Claude" loses both glyphs, while a
        // leading space alone never gets here because CollapseToSingleLine already removed it.
        while (index < s.Length && IsStatusGlyph(s[index]))
        {
            index++;
            while (index < s.Length && s[index] == ' ')
            {
                index++;
            }
        }

        return index == 0 ? s : s[index..];
    }

    private static bool IsStatusGlyph(char c) =>
        // '*' covers "* Claude". '·' and '•' are separators an agent puts between
        // a glyph and its label.
        c is EightSpokedAsterisk or '*' or '·' or '•' or (>= BrailleFirst and <= BrailleLast);

    /// <summary>
    /// Truncates by text element, not codepoint: an emoji or a combining mark must not
    /// be split in half.
    /// </summary>
    private static string Truncate(string s, int maxLength)
    {
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        var elements = 0;
        var cutIndex = -1;
        while (enumerator.MoveNext())
        {
            elements++;
            // Stops at the first element past the cap. Example: with a cap of 80 and 81 elements,
            // the cut lands at the start of the 81st.
            if (elements == maxLength + 1)
            {
                cutIndex = enumerator.ElementIndex;
                break;
            }
        }
        // The kept part is up to maxLength elements, trimmed, plus "…", so the result can be one
        // element longer than the cap.
        return cutIndex < 0 ? s : s[..cutIndex].TrimEnd() + "…";
    }
}
