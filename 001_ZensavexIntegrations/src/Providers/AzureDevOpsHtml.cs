using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// Converts the HTML records Azure DevOps store into Markdown before they reach the interface.
/// </summary>
/// <remarks>
/// Azure DevOps keeps pull request descriptions, work item bodies and comments as HTML. The
/// conversion walks the input once with bounded index scans, so no regular expression runs over
/// the markup while it is converted.
/// </remarks>
internal static partial class AzureDevOpsHtml
{
	/// <summary>
	/// Only closing tags of known elements, br/hr/img, or opening block tags count as markup, so
	/// prose such as "a &lt; b" or a generic "List&lt;T&gt;" is returned untouched.
	/// </summary>
	[GeneratedRegex(@"</(?:div|p|br|hr|b|strong|i|em|u|s|strike|del|ins|span|font|a|ul|ol|li|dl|dt|dd|table|thead|tbody|tfoot|tr|td|th|caption|colgroup|col|img|h[1-6]|pre|code|blockquote|sub|sup|small|mark|section|article|header|footer|figure|figcaption|script|style)\s*>|<(?:br|hr|img)\b[^<>]*>|<(?:div|p|ul|ol|li|table|tr|td|th|h[1-6]|pre|blockquote)\b[^<>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex HtmlMarkerRegex();

	[GeneratedRegex(@"\n{3,}", RegexOptions.CultureInvariant)]
	private static partial Regex BlankLineRunRegex();

	[GeneratedRegex(@"[ \t]+\n", RegexOptions.CultureInvariant)]
	private static partial Regex TrailingSpaceRegex();

	/// <summary>
	/// Matches the NUL of a break marker with any spaces or tabs before it and its newline when
	/// present. Text never carries a NUL because AppendText strips it, so only a br produces one.
	/// </summary>
	[GeneratedRegex(@"[ \t]*" + HardBreak + "?", RegexOptions.CultureInvariant)]
	private static partial Regex HardBreakRegex();

	// A hard break is marked by a NUL and a newline; normalization turns the marker, together with
	// any spaces before it, into a trailing two-space line break.
	private const string HardBreak = "\0\n";

	// Elements dropped together with their content. `pre` and `code` are deliberately absent.
	private static readonly HashSet<string> DroppedElements = new(StringComparer.Ordinal) { "script", "style" };

	// Elements that render as their own paragraph.
	private static readonly HashSet<string> BlockElements = new(StringComparer.Ordinal)
	{
		"p", "div", "table", "thead", "tbody", "tfoot", "section", "article",
		"header", "footer", "figure", "figcaption", "dl", "dt", "dd"
	};

	// Emphasis markers that survive Markdown rendering. Underline, strikethrough, super- and
	// sub-script exist only as raw tags, so they decay to their text.
	private static readonly Dictionary<string, string> InlineDelimiters = new(StringComparer.Ordinal)
	{
		["b"] = "**",
		["strong"] = "**",
		["i"] = "*",
		["em"] = "*"
	};

	/// <summary>Returns the Markdown rendering of <paramref name="html"/>, or the input unchanged when it is not HTML.</summary>
	/// <remarks>Null, empty, and plain descriptions pass through without parsing; unparsable input returns as-is.</remarks>
	/// <param name="html">The HTML fragment to render, or null.</param>
	/// <returns>The Markdown text, or <paramref name="html"/> when it carries no markup.</returns>
	public static string? ToMarkdown(string? html)
	{
		if (html == null)
			return null;
		if (html.Length == 0)
			return html;

		if (!LooksLikeHtml(html))
			return html;

		try
		{
			// Any exception during conversion or normalization falls back to the raw input rather
			// than a partial rendering.
			return Normalize(Convert(html));
		}
		catch
		{
			return html;
		}
	}

	internal static bool LooksLikeHtml(string s)
		=> HtmlMarkerRegex().IsMatch(s);

	// A single left-to-right cursor over the source. Tag boundaries are found by bounded scans for
	// '<' and '>'; no pattern matching runs over the input, so hostile nesting costs linear time.
	private static string Convert(string html)
	{
		var result = new StringBuilder(html.Length);
		var lists = new Stack<ListState>();
		string? pendingHref = null;
		int preDepth = 0;
		int i = 0, n = html.Length;

		while (i < n)
		{
			if (html[i] != '<')
			{
				// A text run ends at the next '<' and is decoded only after the split, so an
				// entity like &lt; becomes a literal '<' that is never read as a tag.
				int next = html.IndexOf('<', i);
				if (next < 0)
					next = n;
				AppendText(result, WebUtility.HtmlDecode(html.Substring(i, next - i)));
				i = next;
				continue;
			}

			// A '<' that opens no tag passes through literally.
			if (i + 1 >= n)
			{
				result.Append('<');
				break;
			}

			char con = html[i + 1];

			// Comments are dropped up to their closer.
			if (con == '!' && i + 3 < n && html[i + 2] == '-' && html[i + 3] == '-')
			{
				int close = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
				// An unterminated comment swallows the rest of the input.
				i = close < 0 ? n : close + 3;
				continue;
			}

			// Declarations and processing instructions carry no prose.
			if (con == '!' || con == '?')
			{
				int close = html.IndexOf('>', i + 2);
				i = close < 0 ? n : close + 1;
				continue;
			}

			bool isEndTag = con == '/';
			int nameStart = isEndTag ? i + 2 : i + 1;

			// A '<' not followed by a letter, as in "a < b" or "</ 3", is copied literally and
			// scanning resumes one character later.
			if (nameStart >= n || !char.IsAsciiLetter(html[nameStart]))
			{
				result.Append('<');
				i++;
				continue;
			}

			int nameEnd = nameStart;
			while (nameEnd < n && (char.IsAsciiLetterOrDigit(html[nameEnd]) || html[nameEnd] == '-'))
				nameEnd++;
			// Names are lowercased so that uppercase tags hit the same switch cases and sets.
			string name = html.Substring(nameStart, nameEnd - nameStart).ToLowerInvariant();

			int tagEnd = FindTagEnd(html, nameEnd);
			string attributes = tagEnd > nameEnd ? html.Substring(nameEnd, tagEnd - nameEnd) : string.Empty;

			// A tag with no closing '>' consumes the remainder of the input.
			i = tagEnd < n ? tagEnd + 1 : n;

			if (DroppedElements.Contains(name))
			{
				// A stray end tag for a dropped element is ignored; only an opener skips content.
				if (!isEndTag)
					i = SkipElementContent(html, name, i);
				continue;
			}

			Emit(result, name, isEndTag, attributes, lists, ref pendingHref, ref preDepth);
		}

		return result.ToString();
	}

	private static void Emit(StringBuilder sb, string name, bool isEndTag, string attributes, Stack<ListState> lists, ref string? pendingHref, ref int preDepth)
	{
		switch (name)
		{
			case "br":
				// The NUL marker is expanded to a two-space break during Normalize.
				sb.Append(HardBreak);
				return;

			case "hr":
				EnsureBlankLine(sb);
				sb.Append("---\n\n");
				return;

			case "pre":
				if (isEndTag)
				{
					// The guard keeps the depth from going negative on an unmatched </pre>.
					if (preDepth > 0)
						preDepth--;
					EnsureNewLine(sb);
					sb.Append("```\n\n");
				}
				else
				{
					preDepth++;
					EnsureBlankLine(sb);
					sb.Append("```\n");
				}
				return;

			case "code":
				// Inline code markers inside a fence would be literal backticks in the rendering.
				if (preDepth == 0)
					sb.Append('`');
				return;

			case "ul":
			case "ol":
				if (isEndTag)
				{
					// An unmatched close leaves the stack empty instead of throwing, and only
					// leaving the outermost list adds a blank line.
					if (lists.Count > 0)
						lists.Pop();
					if (lists.Count == 0)
						EnsureBlankLine(sb);
				}
				else
				{
					if (lists.Count == 0)
						EnsureBlankLine(sb);
					else
						EnsureNewLine(sb);
					lists.Push(new ListState(name == "ol"));
				}
				return;

			case "li":
				EnsureNewLine(sb);
				if (isEndTag)
					return;

				if (lists.Count == 0)
				{
					sb.Append("- ");
					return;
				}

				var state = lists.Peek();
				// Each li advances its own list's counter, and the indent is two spaces per
				// enclosing level: a third item two lists deep renders as "  3. ".
				state.Index++;
				sb.Append(' ', (lists.Count - 1) * 2);
				sb.Append(state.Ordered ? $"{state.Index}. " : "- ");
				return;

			case "a":
				if (isEndTag)
				{
					// Empty anchors never pushed, so only real links close with a target.
					if (pendingHref == null)
						return;
					sb.Append("](").Append(pendingHref).Append(')');
					pendingHref = null;
					return;
				}

				// An anchor without href emits nothing, so its text stays plain and its end tag
				// finds no pending target.
				string? href = ExtractAttribute(attributes, "href");
				if (string.IsNullOrEmpty(href))
					return;

				pendingHref = href;
				sb.Append('[');
				return;

			case "img":
				if (isEndTag)
					return;
				string? src = ExtractAttribute(attributes, "src");
				if (string.IsNullOrEmpty(src))
					return;
				// A missing alt yields empty brackets; the image still renders from its src.
				sb.Append("![").Append(ExtractAttribute(attributes, "alt") ?? string.Empty).Append("](").Append(src).Append(')');
				return;

			case "blockquote":
				EnsureBlankLine(sb);
				if (!isEndTag)
					sb.Append("> ");
				return;

			case "tr":
				EnsureNewLine(sb);
				return;
			case "td":
			case "th":
				if (isEndTag)
					sb.Append(' ');
				return;
		}

		if (InlineDelimiters.TryGetValue(name, out var delimiter))
		{
			sb.Append(delimiter);
			return;
		}

		// Headings h1 to h6.
		if (name.Length == 2 && name[0] == 'h' && name[1] >= '1' && name[1] <= '6')
		{
			if (isEndTag)
			{
				sb.Append("\n\n");
				return;
			}
			EnsureBlankLine(sb);
			// The level digit sets the hash count: h3 becomes "### ".
			sb.Append('#', name[1] - '0').Append(' ');
			return;
		}

		// A block that opens right after a list or quote marker keeps its text on the marker's line.
		if (BlockElements.Contains(name) && !EndsWithMarker(sb))
			EnsureBlankLine(sb);
	}

	// True when the current line holds only a list bullet, an ordered item number, or a quote marker.
	private static bool EndsWithMarker(StringBuilder sb)
	{
		int end = sb.Length;
		while (end > 0 && sb[end - 1] is ' ' or '\t')
			end--;
		int start = end;
		while (start > 0 && sb[start - 1] != '\n')
			start--;
		string line = sb.ToString(start, end - start).TrimStart();
		return line is "-" or ">" || (line.Length > 1 && line[^1] == '.' && line[..^1].All(char.IsAsciiDigit));
	}

	private static void AppendText(StringBuilder sb, string text)
	{
		foreach (char c in text)
		{
			if (c == '\0')
				continue;
			// Non-breaking spaces become plain spaces so the trailing-space pass, which matches
			// only spaces and tabs, can trim them.
			sb.Append(c == '\u00A0' ? ' ' : c);
		}
	}

	private static void EnsureNewLine(StringBuilder sb)
	{
		if (sb.Length > 0 && sb[^1] != '\n')
			sb.Append('\n');
	}

	private static void EnsureBlankLine(StringBuilder sb)
	{
		if (sb.Length == 0)
			return;
		EnsureNewLine(sb);
		// A blank line means the buffer ends in two newlines; an empty buffer gets none so output
		// does not open with blank lines.
		if (sb.Length >= 2 && sb[^2] != '\n')
			sb.Append('\n');
	}

	// The first '>' outside a quoted attribute value ends a tag. Strings inside attributes can carry
	// a literal angle bracket, and cutting there truncates the tag mid-attribute.
	private static int FindTagEnd(string html, int from)
	{
		char quote = '\0';
		for (int i = from; i < html.Length; i++)
		{
			char c = html[i];
			if (quote != '\0')
			{
				if (c == quote)
					quote = '\0';
				continue;
			}
			if (c == '"' || c == '\'')
				quote = c;
			else if (c == '>')
				return i;
		}
		return html.Length;
	}

	// A dropped element ends at its own close tag wherever the parse left us.
	private static int SkipElementContent(string html, string name, int from)
	{
		// The search ignores case because the source may spell the close tag in uppercase. With no
		// close tag the rest of the input is dropped.
		int close = html.IndexOf("</" + name, from, StringComparison.OrdinalIgnoreCase);
		if (close < 0)
			return html.Length;
		int end = html.IndexOf('>', close);
		return end < 0 ? html.Length : end + 1;
	}

	private static string? ExtractAttribute(string attributes, string name)
	{
		for (int search = attributes.IndexOf(name, StringComparison.OrdinalIgnoreCase); search >= 0; search = attributes.IndexOf(name, search + 1, StringComparison.OrdinalIgnoreCase))
		{
			// Reject suffix matches such as `data-href`, or a longer name that shares this prefix.
			if (search != 0 && (char.IsAsciiLetterOrDigit(attributes[search - 1]) || attributes[search - 1] is '-' or '_'))
				continue;

			int i = search + name.Length;
			while (i < attributes.Length && char.IsWhiteSpace(attributes[i]))
				i++;
			if (i >= attributes.Length || attributes[i] != '=')
				continue;
			i++;
			while (i < attributes.Length && char.IsWhiteSpace(attributes[i]))
				i++;
			if (i >= attributes.Length)
				continue;

			if (attributes[i] is '"' or '\'')
			{
				char quote = attributes[i++];
				// An unterminated quote takes the value to the end of the attribute text.
				int end = attributes.IndexOf(quote, i);
				if (end < 0)
					end = attributes.Length;
				return WebUtility.HtmlDecode(attributes.Substring(i, end - i));
			}

			int stop = i;
			while (stop < attributes.Length && !char.IsWhiteSpace(attributes[stop]))
				stop++;
			return WebUtility.HtmlDecode(attributes.Substring(i, stop - i));
		}
		return null;
	}

	private static string Normalize(string text)
	{
		// Carriage returns are unified first so the later patterns see only '\n'. Trailing spaces
		// are stripped before hard breaks expand, so the "  \n" they produce survives; runs of
		// three or more newlines collapse last.
		string result = text.Replace("\r\n", "\n").Replace('\r', '\n');
		result = TrailingSpaceRegex().Replace(result, "\n");
		result = HardBreakRegex().Replace(result, "  \n");
		result = BlankLineRunRegex().Replace(result, "\n\n");
		return result.Trim();
	}

	private sealed class ListState
	{
		public ListState(bool ordered)
			=> Ordered = ordered;

		public bool Ordered { get; }

		public int Index { get; set; }
	}
}
