using System.Text;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// Cuts a Telegram message into parts that fit the size limit without leaving a tag open or cutting a surrogate pair in two.
/// The text is ready-made HTML: this code never parses more than tags and entities out of it, and never changes a character
/// that is not one.
/// </summary>
internal static class TelegramMessageParts
{
    /// <summary>Splits the text so that each part fits <paramref name="max"/> UTF-16 units. The tags a part left open are
    /// closed at its end and reopened (same tags, same attributes) at the head of the next, so each part is a complete piece
    /// of markup.</summary>
    /// <param name="max">How many UTF-16 units may go into one part, including the tags that keep it balanced.</param>
    public static IReadOnlyList<string> Split(string html, int max)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentOutOfRangeException.ThrowIfLessThan(max, 16);
        var parts = new List<string>();
        // What is left to send; trimmed at the head so a part never begins with the space a cut left behind.
        var rest = html.Trim();
        // Text exactly max long is sent as one part.
        while (rest.Length > max)
        {
            var end = max;
            var cut = CutAt(rest, end);
            var open = OpenTags(rest.AsSpan(0, cut));
            // Closing the open tags grows the part, so the window is shortened, at most four times, until the part with
            // its closings fits.
            for (var tries = 0; tries < 4 && open.Count > 0 && rest[..cut].TrimEnd().Length + Closing(open).Length > max; tries++)
            {
                // Never below half the window, so each part keeps real content; four tries bound
                // the work, and a part may still end up over max if its closings are long.
                end = Math.Max(max / 2, Math.Min(end - 1, max - Closing(open).Length));
                cut = CutAt(rest, end);
                open = OpenTags(rest.AsSpan(0, cut));
            }
            var part = rest[..cut].TrimEnd();
            var next = rest[cut..].TrimStart();
            var reopen = string.Concat(open.Select(t => t.Reopen));
            // Without this check, reopening long tags at the head of a short tail could leave the
            // rest as long as before, and the loop would never end.
            if (open.Count > 0 && reopen.Length + next.Length < rest.Length)
            {
                // The tags are reopened only when what is left still gets shorter, so the loop always ends.
                part += Closing(open);
                next = reopen + next;
            }
            // A part that trimmed to nothing is skipped rather than sent empty.
            if (part.Length > 0)
                parts.Add(part);
            rest = next;
        }
        // What remains is the last part; an empty text still gives one part.
        if (rest.Length > 0 || parts.Count == 0)
            parts.Add(rest);
        return parts;
    }

    /// <summary>Which tags are open at the end of the text, named and reopenable: a closing tag takes its opening back, by
    /// name from the end, and a self-closing tag opens nothing. The name is compared without its case — markup is a convention
    /// between this text and Telegram, not XML — and the reopening is the opening text itself, attributes and all.</summary>
    internal static List<(string Name, string Reopen)> OpenTags(ReadOnlySpan<char> html)
    {
        var open = new List<(string Name, string Reopen)>();
        var start = 0;
        while (start < html.Length)
        {
            var sign = html[start..].IndexOf('<');
            if (sign < 0)
                break;
            sign += start;
            var close = html[sign..].IndexOf('>');
            if (close < 0)
                break;
            close += sign;
            var tag = html[(sign + 1)..close];
            if (tag.Length > 0 && tag[0] == '/')
            {
                var name = tag[1..].Trim().ToString();
                // Closing a tag also closes everything opened inside it; a closing tag with no
                // matching opening is ignored.
                var at = open.FindLastIndex(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                if (at >= 0)
                    open.RemoveRange(at, open.Count - at);
            }
            else if (tag.Length > 0 && tag[^1] != '/')
            {
                var space = tag.IndexOfAny([' ', '\t', '\n']);
                open.Add((Name: (space < 0 ? tag : tag[..space]).ToString(), Reopen: html[sign..(close + 1)].ToString()));
            }
            start = close + 1;
        }
        return open;
    }

    /// <summary>The closings for the open tags, innermost first.</summary>
    private static string Closing(List<(string Name, string Reopen)> open)
    {
        var text = new StringBuilder();
        for (var i = open.Count - 1; i >= 0; i--)
            text.Append("</").Append(open[i].Name).Append('>');
        return text.ToString();
    }

    /// <summary>Where the next part begins: at the last paragraph break, then at the last line break, then at the last space
    /// in the second half of the window that is not inside a tag. Without one, the cut is the window's end, moved back before
    /// an unfinished tag or entity and off a high surrogate.</summary>
    private static int CutAt(string text, int max)
    {
        var window = text.AsSpan(0, max);
        // A break in the first half is ignored so a part is never cut down to a sliver: with max
        // 4000, no break before position 2000 is used.
        var floor = max / 2;
        var paragraph = LastOutsideTag(window, "\n\n", floor);
        if (paragraph >= 0)
            return paragraph;
        var line = LastOutsideTag(window, "\n", floor);
        if (line >= 0)
            return line;
        var word = LastOutsideTag(window, " ", floor);
        if (word >= 0)
            return word;
        // No break at all: the cut still may not land inside a tag or an entity, or the next part opens with its tail.
        var cut = max;
        var sign = window.LastIndexOf('<');
        if (sign > window.LastIndexOf('>'))
            cut = Math.Min(cut, sign);
        var ampersand = window.LastIndexOf('&');
        // Only an ampersand within the last ten units counts as an unfinished entity; an older one
        // without a semicolon is treated as plain text.
        if (ampersand > window.LastIndexOf(';') && max - ampersand <= 10)
            cut = Math.Min(cut, ampersand);
        // A cut right after a high surrogate would split a pair.
        if (cut > 0 && char.IsHighSurrogate(text[cut - 1]))
            cut--;
        // A tag or entity starting at position 0 would give an empty part; the window's end is
        // used instead so the text still gets shorter.
        return cut <= 0 ? max : cut;
    }

    /// <summary>The last <paramref name="separator"/> in the window that is not between a tag's <c>&lt;</c> and its close, and
    /// not below <paramref name="floor"/>; -1 when there is none.</summary>
    private static int LastOutsideTag(ReadOnlySpan<char> window, ReadOnlySpan<char> separator, int floor)
    {
        // Breaks are looked for from right to left; one inside a tag is skipped by searching again before it.
        var end = window.Length;
        while (true)
        {
            var at = window[..end].LastIndexOf(separator, StringComparison.Ordinal);
            // LastIndexOf returns -1 when there is no match, which is also below the floor.
            if (at < floor)
                return -1;
            // A separator before any '<', or after the last '>', lies outside a tag.
            if (window[..at].LastIndexOf('<') <= window[..at].LastIndexOf('>'))
                return at;
            end = at;
        }
    }
}
