using System.Text;
using System.Text.Json;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The verifier's pure view of an agent's transcript: how an output item reduces to the
/// summary column, and how a long text is cut without losing what the agent concluded.
/// </summary>
public static class AgentFeed
{
	/// <summary>
	/// The ceiling on one output item's summary. Text meant for a reviewer is cut by
	/// <see cref="HeadAndTail" />, which keeps both ends.
	/// </summary>
	public const int MaxItemChars = 16384;

	/// <summary>
	/// The ceiling on one JSONL line read from an agent's stdout stream, before the line is
	/// skipped rather than deserialized, so a read does not grow with whatever a tool printed.
	/// </summary>
	public const int MaxLineChars = 4 * 1024 * 1024;

	/// <summary>
	/// The ceiling on a history entry's collapsed summary.
	/// </summary>
	public const int MaxSummaryChars = 300;

	private const string Marker = "\n…\n";

	/// <summary>
	/// Cuts <paramref name="text" /> to at most <paramref name="max" /> characters, keeping the
	/// head and the tail with an elision marker between. A harness's closing message is
	/// ordinarily the conclusion the reader came for, and that often sits at the end.
	/// </summary>
	/// <param name="text">The text to cut.</param>
	/// <param name="max">The ceiling to clamp to; below 32 the text is returned uncut.</param>
	/// <param name="truncated">True when anything was cut.</param>
	public static string HeadAndTail(string text, int max, out bool truncated)
	{
		text ??= "";

		// A ceiling below 32 leaves no useful room for both ends, so the text is returned whole
		// even when it is longer than max.
		if (max < 32 || text.Length <= max)
		{
			truncated = false;
			return text;
		}

		truncated = true;
		// The marker is 3 characters. With max 100, keep is 48 and the result is 99 characters.
		// With max 101 it is 101.
		var keep = (max - Marker.Length) / 2;
		return string.Concat(text.AsSpan(0, keep), Marker, text.AsSpan(text.Length - keep));
	}

	/// <summary>
	/// Collapses every run of whitespace to one space and clamps the result to
	/// <paramref name="max" /> characters, with an explicit marker rather than a bare cut:
	/// a truncated summary that reads as complete is worse than one that admits truncation.
	/// </summary>
	public static string OneLine(string? text, int max = MaxSummaryChars)
	{
		if (string.IsNullOrEmpty(text))
		{
			return "";
		}

		var builder = new StringBuilder(Math.Min(text.Length, max + 1));
		var pendingSpace = false;

		foreach (var ch in text)
		{
			if (char.IsWhiteSpace(ch))
			{
				// Leading whitespace is dropped because nothing precedes it, and trailing
				// whitespace is never emitted, because a pending space is written only before a
				// following non-space.
				pendingSpace = builder.Length > 0;
				continue;
			}

			if (pendingSpace)
			{
				builder.Append(' ');
				pendingSpace = false;
			}

			builder.Append(ch);

			// The builder is allowed one character past max so that an overflow can be detected
			// without scanning the rest of the text.
			if (builder.Length > max)
			{
				break;
			}
		}

		// An overflowing line becomes max-1 characters plus the ellipsis, so its length is exactly
		// max.
		return builder.Length > max ? string.Concat(builder.ToString(0, max - 1), "…") : builder.ToString();
	}

	/// <summary>
	/// The one-line call summary for a tool use, read from the same input fields across
	/// harnesses: a shell command, a file path or a pattern for the reads, a URL for a fetch,
	/// otherwise the raw input so the call is never blank.
	/// </summary>
	/// <param name="tool">The tool name.</param>
	/// <param name="input">The call's own input object.</param>
	public static string SummarizeInput(string tool, JsonElement input)
	{
		if (input.ValueKind != JsonValueKind.Object)
		{
			// A scalar or array input shows its raw JSON text. A null or missing input gives an
			// empty summary.
			return input.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
				? OneLine(input.GetRawText(), MaxSummaryChars)
				: "";
		}

		foreach (var key in SummaryKeys)
		{
			// Keys whose value is not a string are skipped, so a numeric "path" cannot become the
			// summary.
			if (!input.TryGetProperty(key, out var candidate) || candidate.ValueKind != JsonValueKind.String)
			{
				continue;
			}

			var text = candidate.GetString();

			if (string.IsNullOrEmpty(text))
			{
				continue;
			}

			// A pattern keeps the path the search is over as well as what it matches,
			// which is what tells two greps from one another in the feed.
			if (key == "pattern" && input.TryGetProperty("path", out var path) && path.ValueKind == JsonValueKind.String)
			{
				var scope = path.GetString();
				if (!string.IsNullOrEmpty(scope))
				{
					return OneLine($"{text} in {scope}");
				}
			}

			return OneLine(text);
		}

		// When no preferred key holds text, the whole object is shown, so the row is not blank.
		return OneLine(input.GetRawText(), MaxSummaryChars);
	}

	// Order is preference: a tool call names one action, and the action is what the row says.
	private static readonly string[] SummaryKeys =
	[
		"command", "file_path", "notebook_path", "pattern", "url",
		"query", "description", "prompt", "path",
	];
}
