using System.Globalization;
using System.Text;

namespace Zensavex.Application.Services;

/// <summary>
/// Reduces an agent's window-title signal to a single harmless line before it becomes
/// session state and UI text.
///
/// <para>
/// The input is guest-controlled (OWASP LLM01): control sequences are removed during PARSING,
/// never by character filtering — stripping only control CHARACTERS would leave the body of a
/// terminated string sequence on screen as ordinary text.
/// </para>
/// </summary>
public static class AgentSessionTitle
{
    /// <summary>
    /// Display cap in text elements; 80 keeps a sidebar row to one line at the default density.
    /// </summary>
    public const int MaxLength = 80;

    private const char Escape = '\u001B';       // ESC
    private const char Bell = '\u0007';         // BEL
    /// <summary>
    /// The ASCII lookalikes '*', '·' and '•' are also accepted in IsStatusGlyph.
    /// </summary>
    private const char EightSpokedAsterisk = '\u2733'; // ✳, the status glyph Claude prefaces its title with

    // The Braille Patterns block, accepted as a leading status glyph.
    private const char BrailleFirst = '\u2800';
    private const char BrailleLast = '\u28FF';

    // Claude Code's default window title, which must not be published as a semantic title.
    private const string ClaudeCodePlaceholder = "Claude Code";

    /// <summary>
    /// <see cref="Clean(string?)"/> plus semantic normalisation: a leading status glyph
    /// followed by spaces is stripped (the glyph flashes while Claude needs input), and
    /// a result equal to Claude's default label is not a semantic title.
    /// </summary>
    public static string? Sanitize(string? raw)
    {
        string? trimmed = Clean(raw);
        if (trimmed is null)
        {
            return null;
        }

        trimmed = TrimLeadingGlyphs(trimmed);
        if (trimmed.Length == 0
            || string.Equals(trimmed, ClaudeCodePlaceholder, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return trimmed;
    }

    /// <summary>
    /// Strip → collapse → trim → cap, or <c>null</c> when nothing legible remains — the caller
    /// must then keep any prior title rather than blanking it, because agents clear their
    /// title when idle.
    /// </summary>
    public static string? Clean(string? raw) => Clean(raw, MaxLength);

    /// <summary>
    /// Test surface: lets the cap be exercised with a short input without
    /// changing production behaviour.
    /// </summary>
    public static string? Clean(string? raw, int maxLength)
    {
        // A cap below 1 would leave no text at all, so it is rejected outright.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLength, 1);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Escapes are stripped before the collapse; CollapseToSingleLine drops bare control
        // characters, which would otherwise leave the body of a sequence visible.
        string collapsed = CollapseToSingleLine(StripEscapeSequences(raw));
        if (collapsed.Length == 0)
        {
            return null;
        }

        return Truncate(collapsed, maxLength);
    }

    /// <summary>
    /// Removes ECMA-48 control strings wherever they occur. CSI
    /// (<c>ESC [</c> / <c>U+009B</c>) runs to a final byte at <c>0x40</c>–<c>0x7E</c>; the
    /// string forms (<c>ESC P</c>, <c>ESC X</c>, <c>ESC ]</c>, <c>ESC ^</c>, <c>ESC _</c>, and
    /// the C1 DCS <c>U+0090</c> and OSC <c>U+009D</c>) run to BEL, <c>ESC \</c>, or C1 ST, and an
    /// unterminated one discards the REST of the input fail-closed — a title has no use for
    /// text after a control string it never terminates. Any other escape drops the ESC and
    /// the character after it.
    /// </summary>
    private static string StripEscapeSequences(string s)
    {
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            // U+009B is the single-character CSI; it needs the same handling as ESC [ or its
            // parameters would remain as text.
            if (c == '\u009B') // C1 CSI
            {
                i = SkipCsiBody(s, i + 1);
            }
            else if (c is '\u0090' or '\u009D') // C1 DCS, C1 OSC
            {
                i = SkipStringBody(s, i + 1);
            }
            else if (c == Escape)
            {
                if (i + 1 >= s.Length)
                {
                    // A lone ESC at the very end is dropped.
                    break;
                }

                i = s[i + 1] switch
                {
                    '[' => SkipCsiBody(s, i + 2),
                    'P' or 'X' or ']' or '^' or '_' => SkipStringBody(s, i + 2),
                    _ => i + 2, // two-byte escape (ESC =, ESC >, …)
                };
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }

        return sb.ToString();
    }

    // Everything before a final byte (0x40–0x7E) belongs to the sequence; an unterminated
    // one runs to the end of the input.
    private static int SkipCsiBody(string s, int i)
    {
        // Parameters and intermediates are everything outside '@'..'~'; the first character in
        // that range ends the sequence and is consumed.
        while (i < s.Length && (s[i] is < '@' or > '~'))
        {
            i++;
        }

        return i >= s.Length ? i : i + 1;
    }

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

            // C1 ST
            if (s[i] == '\u009C')
            {
                return i + 1;
            }

            i++;
        }

        // Unterminated: returning the length discards the rest of the input.
        return i;
    }

    /// <summary>
    /// The arriving form is <c>"&lt;status-glyph&gt; &lt;task&gt;"</c>, so exactly that shape
    /// is stripped — glyphs (ASCII <c>*</c>, <c>·</c>, <c>•</c>, <c>✳</c> U+2733, braille
    /// <c>U+2800–U+28FF</c>) each followed by spaces. Titles without a leading glyph are
    /// returned without allocating.
    /// </summary>
    private static string TrimLeadingGlyphs(string s)
    {
        int index = 0;
        while (index < s.Length && IsStatusGlyph(s[index]))
        {
            index++;
            // A glyph may be followed by zero or more spaces; a run like "✳ * task" strips both
            // glyphs.
            while (index < s.Length && s[index] == ' ')
            {
                index++;
            }
        }

        return index == 0 ? s : s[index..];
    }

    private static bool IsStatusGlyph(char c)
        => c is EightSpokedAsterisk
            or (>= BrailleFirst and <= BrailleLast)
            or '*' or '·' or '•';

    private static string CollapseToSingleLine(string s)
    {
        var sb = new StringBuilder(s.Length);
        bool pending = false;
        foreach (Rune rune in s.EnumerateRunes())
        {
            if (Rune.IsControl(rune) || Rune.IsWhiteSpace(rune))
            {
                // Whitespace and control runs become one space, and only between words: none is
                // added at the start, and none at the end since pending is never flushed.
                pending = sb.Length > 0;
                continue;
            }

            // Format controls (e.g. bidi embedding/override marks) are invisible yet would
            // survive as renderable runes; a title is display text, not a control protocol.
            if (Rune.GetUnicodeCategory(rune) == UnicodeCategory.Format)
            {
                continue;
            }

            if (pending)
            {
                sb.Append(' ');
                pending = false;
            }

            sb.Append(rune);
        }

        return sb.ToString();
    }

    // Whole extended grapheme clusters, so a flag pair, family emoji or combining
    // sequence is never split down the middle, and no lone surrogate is left at the cut.
    private static string Truncate(string s, int maxLength)
    {
        var enumerator = StringInfo.GetTextElementEnumerator(s);
        int count = 0;
        int end = -1;
        while (enumerator.MoveNext())
        {
            // The loop stops on element maxLength + 1, so the cut falls at its start; with
            // maxLength 3, "abcdef" gives "abc…".
            if (++count == maxLength + 1)
            {
                end = enumerator.ElementIndex;
                break;
            }
        }

        // Trims trailing spaces at the cut so the ellipsis does not follow a blank.
        return end < 0 ? s : string.Concat(s.AsSpan(0, end).TrimEnd(), "…".AsSpan());
    }
}
