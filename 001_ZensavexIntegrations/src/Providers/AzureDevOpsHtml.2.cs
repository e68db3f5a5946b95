using System.Text.RegularExpressions;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// Converts the HTML Azure DevOps returns for work item fields and PR comments into plain markdown.
/// </summary>
/// <remarks>
/// <para>
/// It is forgiving by construction: markdown passes through untouched (the HTML gate is tag-based),
/// unknown tags are dropped while their text is kept, and a conversion failure returns the original
/// text, so no comment is ever lost to it.
/// </para>
/// </remarks>
internal static partial class AzureDevOpsHtml
{
    /// <summary>
    /// The line-break placeholder. <c>\0</c> cannot occur in decoded markup text, and it survives
    /// the blank-line and trailing-whitespace normalisation passes that would otherwise destroy the
    /// trailing double-space a hard break needs.
    /// </summary>
    private const string HardBreak = "\0\n";

    /// <summary>
    /// Elements whose content is dropped entirely. Nothing Azure DevOps produces, but a cheap safety net.
    /// </summary>
    private static readonly HashSet<string> DroppedElements = new(StringComparer.Ordinal)
    {
        "script",
        "style",
    };

    /// <summary>
    /// Elements that start a fresh block. Anything not listed either carries inline emphasis (handled
    /// separately) or is dropped with its text kept.
    /// </summary>
    private static readonly HashSet<string> BlockElements = new(StringComparer.Ordinal)
    {
        "p",
        "div",
        "table",
        "thead",
        "tbody",
        "tfoot",
        "section",
        "article",
        "header",
        "footer",
        "figure",
        "figcaption",
        "dl",
        "dt",
        "dd",
    };

    /// <summary>
    /// Emphasis around inline text, emitted symmetrically as a start tag and an end tag.
    /// </summary>
    private static readonly Dictionary<string, string> InlineDelimiters = new(StringComparer.Ordinal)
    {
        ["b"] = "**",
        ["strong"] = "**",
        ["i"] = "*",
        ["em"] = "*",
    };

    /// <summary>
    /// Strong evidence a string is HTML, used to gate the potentially expensive parse.
    /// </summary>
    /// <remarks>
    /// Deliberately requires a <i>real</i> tag: a standalone <c>&lt;</c> comparison (<c>if x &lt; y</c>)
    /// must not trip this, because it is common inside comment text. A genuine HTML tag does not look
    /// like that.
    /// </remarks>
    [GeneratedRegex(
        @"</(?:div|p|br|hr|b|strong|i|em|u|s|strike|del|ins|span|font|a|ul|ol|li|dl|dt|dd|table|thead|tbody|tfoot|tr|td|th|caption|colgroup|col|img|h[1-6]|pre|code|blockquote|sub|sup|small|mark|section|article|header|footer|figure|figcaption|script|style)\s*>"
        + @"|<(?:br|hr|img)\b[^<>]*>"
        + @"|<(?:div|p|ul|ol|li|table|tr|td|th|h[1-6]|pre|blockquote)\b[^<>]*>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HtmlMarkerRegex();

    /// <summary>Collapse runs of three or more newlines down to a single blank line.</summary>
    [GeneratedRegex(@"\n{3,}", RegexOptions.CultureInvariant)]
    private static partial Regex BlankLineRunRegex();

    /// <summary>Trailing spaces at end of line. A hard break's two <i>intentional</i> spaces are injected after this runs.</summary>
    [GeneratedRegex(@"[ \t]+\n", RegexOptions.CultureInvariant)]
    private static partial Regex TrailingSpaceRegex();

    /// <summary>Horizontal spacing around a hard-break placeholder and the one line end it consumes.</summary>
    [GeneratedRegex(@"[ \t]*" + "\0" + @"\n?", RegexOptions.CultureInvariant)]
    private static partial Regex HardBreakRegex();

    /// <summary>
    /// Converts HTML to markdown, passing the input through unchanged when it contains no markup.
    /// </summary>
    /// <param name="html">The HTML or plain-text string, or <see langword="null"/>.</param>
    /// <returns>
    /// <see langword="null"/> for <see langword="null"/>, the input unchanged for the empty string or
    /// anything with no HTML tag in it, and the converted markdown otherwise.
    /// </returns>
    public static string? ToMarkdown(string? html)
    {
        if (html == null)
        {
            return null;
        }

        if (html.Length == 0)
        {
            return html;
        }

        // Plain text and markdown return here byte for byte, without normalisation.
        if (!LooksLikeHtml(html))
        {
            return html;
        }

        try
        {
            // Normalize runs only on converted output, so passthrough input keeps its own
            // whitespace.
            return Normalize(Convert(html));
        }
        catch
        {
            // The guarantee is that conversion never *loses* a comment. A parse slip on an edge case
            // must degrade to raw HTML, not to an empty string.
            return html;
        }
    }

    /// <summary>True when the string carries at least one recognised HTML tag.</summary>
    internal static bool LooksLikeHtml(string s) => HtmlMarkerRegex().IsMatch(s);

    private static string Convert(string html)
    {
        var sb = new System.Text.StringBuilder(html.Length);
        var lists = new Stack<ListState>();
        var pendingHref = (string?)null;

        // Depth of <pre>. Nested, because a code block can contain a stray one.
        var preDepth = 0;
        var i = 0;
        var length = html.Length;

        while (i < length)
        {
            if (html[i] != '<')
            {
                // Text node: everything up to the next tag, entity-decoded exactly once.
                // WebUtility.HtmlDecode is a one-pass decode, so `&amp;nbsp;` becomes the visible
                // text `&nbsp;` rather than a space.
                var next = html.IndexOf('<', i);
                if (next < 0)
                {
                    next = length;
                }

                // Decoding happens per text run, after the tags have been split off, so an encoded
                // "&lt;div&gt;" stays visible text and is never parsed as a tag.
                AppendText(sb, System.Net.WebUtility.HtmlDecode(html[i..next]));
                i = next;
                continue;
            }

            // A lone '<'. If there is nothing after it, or it does not open a tag (a bare comparison
            // operator, or a '<' spliced into code), keep it rather than dropping it.
            if (i + 1 >= length)
            {
                // A '<' that is the last character is kept, and the loop ends.
                sb.Append('<');
                break;
            }

            var marker = html[i + 1];

            // Comment: <!-- ... -->. Never emits text.
            if (marker == '!' && i + 3 < length && html[i + 2] == '-' && html[i + 3] == '-')
            {
                var end = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
                // An unclosed comment swallows the rest of the input, so no partial comment text
                // leaks out.
                i = end < 0 ? length : end + 3;
                continue;
            }

            if (marker == '!' || marker == '?')
            {
                // Doctype, CDATA, processing instruction: skip to the closing '>'.
                var end = html.IndexOf('>', i + 2);
                // A declaration with no closing '>' consumes the rest of the input.
                i = end < 0 ? length : end + 1;
                continue;
            }

            var closing = marker == '/';
            var nameStart = closing ? i + 2 : i + 1;

            // This covers text like "a < b" and "<3": the '<' is kept as literal text. The
            // character after it is then read again as ordinary text or as a new '<'.
            if (nameStart >= length || !char.IsAsciiLetter(html[nameStart]))
            {
                // '<' followed by something that is not a tag name. Emit it and move on.
                sb.Append('<');
                i++;
                continue;
            }

            var nameEnd = nameStart;
            while (nameEnd < length && (char.IsAsciiLetterOrDigit(html[nameEnd]) || html[nameEnd] == '-'))
            {
                nameEnd++;
            }

            var name = html[nameStart..nameEnd].ToLowerInvariant();

            // Attributes run from after the name to the first '>' that is not inside a quoted value.
            var tagEnd = FindTagEnd(html, nameEnd);
            // The attribute text keeps the whitespace that follows the name. ExtractAttribute
            // treats that whitespace as a word boundary.
            var attributes = tagEnd > nameEnd ? html[nameEnd..tagEnd] : string.Empty;

            // Consume the tag.
            i = tagEnd + 1 >= length ? length : tagEnd + 1;

            if (DroppedElements.Contains(name))
            {
                // Content of a dropped element is skipped entirely.
                if (!closing)
                {
                    // Skipping starts after the opening tag and resumes after the matching close.
                    // An unclosed script or style drops everything after it.
                    i = SkipElementContent(html, name, i);
                }

                continue;
            }

            Emit(sb, name, closing, attributes, lists, ref pendingHref, ref preDepth);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Emits the markdown for one recognised tag.
    /// </summary>
    private static void Emit(
        System.Text.StringBuilder sb,
        string name,
        bool isEndTag,
        string attributes,
        Stack<ListState> lists,
        ref string? pendingHref,
        ref int preDepth)
    {
        switch (name)
        {
            case "br":
                sb.Append(HardBreak);
                break;

            case "hr":
                EnsureBlankLine(sb);
                sb.Append("---\n\n");
                break;

            case "pre":
                if (isEndTag)
                {
                    // The depth never goes negative on an unbalanced </pre>, so inline code after
                    // it is still wrapped in backticks.
                    if (preDepth > 0)
                    {
                        preDepth--;
                    }

                    EnsureNewLine(sb);
                    sb.Append("```\n\n");
                }
                else
                {
                    preDepth++;
                    EnsureBlankLine(sb);
                    sb.Append("```\n");
                }

                break;

            case "code":
                // Inline code on both sides. Inside a <pre> the "```" fences already mark it.
                if (preDepth == 0)
                {
                    // The same backtick serves as the opening and the closing mark, so balanced
                    // <code> tags give `x`.
                    sb.Append('`');
                }

                break;

            case "ul":
            case "ol":
                if (isEndTag)
                {
                    // A stray </ul> or </ol> with no open list is ignored rather than throwing,
                    // since a throw would send the whole comment back as raw HTML.
                    if (lists.Count > 0)
                    {
                        lists.Pop();
                    }

                    // Only closing the outermost list adds a blank line. Closing a nested list
                    // keeps the parent's later items on adjacent lines, so they stay in the same
                    // list.
                    if (lists.Count == 0)
                    {
                        EnsureBlankLine(sb);
                    }
                }
                else
                {
                    if (lists.Count == 0)
                    {
                        EnsureBlankLine(sb);
                    }
                    else
                    {
                        EnsureNewLine(sb);
                    }

                    lists.Push(new ListState(name == "ol"));
                }

                break;

            case "li":
                EnsureNewLine(sb);
                if (!isEndTag)
                {
                    if (lists.Count == 0)
                    {
                        // An <li> outside any list still gets a bullet, so its text is not merged
                        // into the line before it.
                        sb.Append("- ");
                    }
                    else
                    {
                        var top = lists.Peek();
                        // Index starts at 0 and is raised before use, so the first item of an
                        // ordered list is numbered 1.
                        top.Index++;
                        // Each nesting level adds two spaces. An item three lists deep gets four
                        // spaces before its marker.
                        sb.Append(new string(' ', (lists.Count - 1) * 2));
                        sb.Append(top.Ordered ? $"{top.Index}. " : "- ");
                    }
                }

                break;

            case "a":
                if (isEndTag)
                {
                    // An anchor with no href emitted no '[' when it opened, so its closing tag
                    // emits nothing and the anchor text stays plain.
                    if (pendingHref != null)
                    {
                        sb.Append("](").Append(pendingHref).Append(')');
                        pendingHref = null;
                    }
                }
                else
                {
                    var href = ExtractAttribute(attributes, "href");
                    if (!string.IsNullOrEmpty(href))
                    {
                        pendingHref = href;
                        sb.Append('[');
                    }
                }

                break;

            case "img":
                if (!isEndTag)
                {
                    var src = ExtractAttribute(attributes, "src");
                    if (!string.IsNullOrEmpty(src))
                    {
                        // A missing alt gives "![](src)". An image with no src is dropped
                        // entirely.
                        sb.Append("![").Append(ExtractAttribute(attributes, "alt") ?? string.Empty)
                          .Append("](").Append(src).Append(')');
                    }
                }

                break;

            case "blockquote":
                EnsureBlankLine(sb);
                if (!isEndTag)
                {
                    // Only the first line of the quote gets the marker. Later lines rely on
                    // markdown's lazy continuation.
                    sb.Append("> ");
                }

                break;

            case "tr":
                EnsureNewLine(sb);
                break;

            case "td":
            case "th":
                if (isEndTag)
                {
                    // The trailing space keeps adjacent cells' text from running together on the
                    // row's line.
                    sb.Append(' ');
                }

                break;

            default:
                if (InlineDelimiters.TryGetValue(name, out var delimiter))
                {
                    sb.Append(delimiter);
                    break;
                }

                if (name.Length == 2 && name[0] == 'h' && name[1] is >= '1' and <= '6')
                {
                    if (isEndTag)
                    {
                        // The heading's end forces a blank line, so text that follows is not read
                        // as part of the heading.
                        sb.Append("\n\n");
                    }
                    else
                    {
                        EnsureBlankLine(sb);
                        // The heading digit becomes the count of '#', for example <h3> gives "###
                        // ".
                        sb.Append('#', name[1] - '0').Append(' ');
                    }

                    break;
                }

                if (BlockElements.Contains(name) && !EndsWithMarker(sb))
                {
                    // Both the start and end tags of a block element separate paragraphs, but a
                    // block right after a list or quote marker keeps its text on the marker's line.
                    EnsureBlankLine(sb);
                }

                // Every other tag is dropped, its text having already been appended. This is where
                // <font>, <span> and the rest of the inline styling carriers go.
                break;
        }
    }

    /// <summary>
    /// True when the current line holds only a list bullet, an ordered item number, or a quote
    /// marker.
    /// </summary>
    private static bool EndsWithMarker(System.Text.StringBuilder sb)
    {
        var end = sb.Length;
        while (end > 0 && sb[end - 1] is ' ' or '\t')
        {
            end--;
        }

        var start = end;
        while (start > 0 && sb[start - 1] != '\n')
        {
            start--;
        }

        var line = sb.ToString(start, end - start).TrimStart();
        return line is "-" or ">" || (line.Length > 1 && line[^1] == '.' && line[..^1].All(char.IsAsciiDigit));
    }

    private static void AppendText(System.Text.StringBuilder sb, string text)
    {
        // A non-breaking space renders as a stray invisible character in markdown, so it becomes an
        // ordinary space.
        foreach (var ch in text)
        {
            // A literal NUL in the input is dropped so that the only NULs in the buffer are
            // HardBreak placeholders. Otherwise HardBreakRegex would turn stray input characters
            // into line breaks.
            if (ch == '\0')
            {
                continue;
            }

            sb.Append(ch == '\u00a0' ? ' ' : ch);
        }
    }

    private static void EnsureNewLine(System.Text.StringBuilder sb)
    {
        if (sb.Length > 0 && sb[^1] != '\n')
        {
            sb.Append('\n');
        }
    }

    private static void EnsureBlankLine(System.Text.StringBuilder sb)
    {
        if (sb.Length == 0)
        {
            return;
        }

        EnsureNewLine(sb);
        // EnsureNewLine has just made the last character '\n', so only the one before it needs
        // checking. A buffer holding only "\n" gets no second newline.
        if (sb.Length >= 2 && sb[^2] != '\n')
        {
            sb.Append('\n');
        }
    }

    /// <summary>
    /// Returns the index of the first <c>&gt;</c> at or after <paramref name="from"/> that is not
    /// inside a quoted attribute value, or the end of the string.
    /// </summary>
    private static int FindTagEnd(string html, int from)
    {
        var quote = '\0';
        for (var k = from; k < html.Length; k++)
        {
            var c = html[k];
            if (quote != '\0')
            {
                if (c == quote)
                {
                    quote = '\0';
                }

                continue;
            }

            // A '>' inside a quoted value such as title="a>b" does not end the tag. An unclosed
            // quote runs to the end of the string.
            if (c == '"' || c == '\'')
            {
                quote = c;
            }
            else if (c == '>')
            {
                return k;
            }
        }

        // No closing '>' means the tag runs to the end of the input.
        return html.Length;
    }

    /// <summary>
    /// Given the index just after an opening tag, returns the index just after that tag's closing tag,
    /// or the end of the string if it never closes.
    /// </summary>
    private static int SkipElementContent(string html, string name, int from)
    {
        // The match ignores case because the tag name was lowercased while the source text was
        // not.
        var close = html.IndexOf("</" + name, from, StringComparison.OrdinalIgnoreCase);
        if (close < 0)
        {
            return html.Length;
        }

        var end = html.IndexOf('>', close);
        return end < 0 ? html.Length : end + 1;
    }

    /// <summary>Extracts a named attribute from a raw attribute string, with entities decoded.</summary>
    private static string? ExtractAttribute(string attributes, string name)
    {
        // A match that fails any check moves on to the next occurrence, so href inside another
        // attribute's value does not hide the real one.
        for (var from = attributes.IndexOf(name, StringComparison.OrdinalIgnoreCase);
             from >= 0;
             from = attributes.IndexOf(name, from + 1, StringComparison.OrdinalIgnoreCase))
        {
            // The match must be a whole attribute name, not a suffix of another one.
            var boundaryBefore = from == 0 || !(char.IsAsciiLetterOrDigit(attributes[from - 1])
                || attributes[from - 1] is '-' or '_');
            if (!boundaryBefore)
            {
                continue;
            }

            var i = from + name.Length;

            // Allow whitespace around '=' and before the value.
            while (i < attributes.Length && char.IsWhiteSpace(attributes[i]))
            {
                i++;
            }

            // A bare attribute name with no '=' is skipped, not returned as an empty value.
            if (i >= attributes.Length || attributes[i] != '=')
            {
                continue;
            }

            i++;
            while (i < attributes.Length && char.IsWhiteSpace(attributes[i]))
            {
                i++;
            }

            if (i >= attributes.Length)
            {
                continue;
            }

            if (attributes[i] == '"' || attributes[i] == '\'')
            {
                var quote = attributes[i++];
                var close = attributes.IndexOf(quote, i);
                // An unterminated quote takes the rest of the attribute text as the value.
                var value = close < 0 ? attributes[i..] : attributes[i..close];
                return System.Net.WebUtility.HtmlDecode(value);
            }

            // Unquoted value (HTML5 allows `href=https://...`). Stops at whitespace.
            var end = i;
            // An unquoted value also ends at the end of the attribute string, which stops before
            // the tag's '>'.
            while (end < attributes.Length && !char.IsWhiteSpace(attributes[end]))
            {
                end++;
            }

            return System.Net.WebUtility.HtmlDecode(attributes[i..end]);
        }

        return null;
    }

    /// <summary>
    /// Final whitespace pass. A hard break keeps its trailing <i>two</i> spaces, which CommonMark
    /// needs to keep the line break, and the result is stable under a second pass.
    /// </summary>
    private static string Normalize(string text)
    {
        // The placeholder stands in for "\n" while the line-end whitespace and blank-run passes run,
        // so their two trailing spaces are injected after them, onto exactly one real line end.
        var sb = new System.Text.StringBuilder(text.Replace("\r\n", "\n").Replace('\r', '\n'));

        // Trim trailing horizontal whitespace from every line, then re-add the intentional pair on
        // lines that carry a hard break.
        var result = TrailingSpaceRegex().Replace(sb.ToString(), "\n");
        // Spaces and tabs before the placeholder and the one newline after it are replaced
        // together, so "a \0\nb" becomes "a  \nb": exactly two spaces and one line end, however
        // much padding surrounded the break.
        result = HardBreakRegex().Replace(result, "  \n");

        // More than one blank line carries no meaning in markdown.
        result = BlankLineRunRegex().Replace(result, "\n\n");
        // Trim also removes the two spaces of a hard break at the very end, and any blank line
        // that a leading block element left at the start.
        return result.Trim();
    }

    /// <summary>Open-list bookkeeping for ordered-number computation.</summary>
    private sealed class ListState
    {
        /// <summary>
        /// Index stays 0 until the list's first &lt;li&gt; is emitted.
        /// </summary>
        public ListState(bool ordered) => Ordered = ordered;

        public bool Ordered { get; }

        public int Index { get; set; }
    }
}
