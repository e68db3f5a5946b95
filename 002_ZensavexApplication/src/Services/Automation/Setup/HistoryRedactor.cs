using System.Text.RegularExpressions;
using Zensavex.Application.Services.Diagnostics.Scrubbing;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// A blob of session text, scrubbed for secrets, with the measure of what of it was removable at all.
/// </summary>
/// <param name="Text">The text with credentials replaced by a mask.</param>
/// <param name="MaskedShare">The share of the original characters that were masked.</param>
public readonly record struct RedactedText(string Text, double MaskedShare)
{
	/// <summary>
	/// A text that cannot be read without its secrets is not an example of anything.
	/// More than this share of it masked makes it unusable as an example.
	/// </summary>
	public const double MaxMaskedShare = 0.40;

	/// <summary>False when too little of the text survived for an example to be worth showing anyone.</summary>
	public bool UsableAsExample => MaskedShare <= MaxMaskedShare;
}

/// <summary>
/// Masks the secrets in session text with the same patterns the rest of the ingestion uses,
/// and measures what the masking removed, so that history found by example does not read the
/// contents of a secrets file and is not too vague to show anyone.
/// </summary>
public static partial class HistoryRedactor
{
	/// <summary>Applied anywhere a line of session text is shown to the user.</summary>
	public const string Secret = "‹secret›";
	/// <summary>Email addresses name people, and a search that matches one person's address matches every thread they are on.</summary>
	public const string EmailMask = "‹email›";
	/// <summary>The whole PEM block, masked as one.</summary>
	public const string PrivateKeyMask = "‹private-key›";
	/// <summary>Carries digests, git object ids and version control history: long, unambiguous and useless for retrieval.</summary>
	public const string HexMask = "‹hex›";
	/// <summary>Query strings reference the question asked of an API rather than what was done.</summary>
	public const string QueryMask = "‹query›";

	/// <summary>
	/// Runs with a slash shorter than this are kept, since short slash runs are mostly paths.
	/// </summary>
	private const int MinBase64Run = 32;

	/// <summary>The ingestion's masks first, then the contact details and bulk only retrieval cares about.</summary>
	public static RedactedText Redact(string? text, string? homeDirectory = null)
	{
		// Empty text has nothing to mask, and the zero share keeps it usable.
		if (string.IsNullOrEmpty(text))
			return new RedactedText(text ?? "", 0);

		try
		{
			var masked = 0;
			var result = text;
			// The key block goes first so its base64 body is counted once, as one mask, instead of
			// piece by piece below.
			result = PrivateKeyBlock().Replace(result, m => Mask(m.Value, PrivateKeyMask, ref masked));
			result = Url().Replace(result, m =>
			{
				// Only the user part, query and fragment are counted as masked; scheme, host and
				// path stay visible.
				var query = m.Groups["query"].Length + m.Groups["fragment"].Length;
				masked += m.Groups["user"].Length + query;
				return m.Groups["scheme"].Value + "://" + m.Groups["host"].Value + m.Groups["path"].Value +
					   (query > 0 ? "?" + QueryMask : "");
			});
			// The ingestion's token shapes run before the key-value rules, so a value already
			// masked starts with the mask's opening mark and is left alone below.
			result = ReportScrubber.TokenShape().Replace(result, m => Mask(m.Value, Secret, ref masked));
			// Values that already start with a mask are kept as they are, so a mask is never
			// masked again or counted twice.
			result = AuthorizationHeader().Replace(result, m =>
				m.Groups["value"].Value.StartsWith('‹')
					? m.Value
					: m.Groups["key"].Value + m.Groups["sep"].Value + Mask(m.Groups["value"].Value, Secret, ref masked));
			result = SchemeCredential().Replace(result, m =>
				m.Groups["scheme"].Value + m.Groups["sep"].Value + Mask(m.Groups["value"].Value, Secret, ref masked));
			result = KeyValueSecret().Replace(result, m =>
				m.Groups["value"].Value.StartsWith('‹')
					? m.Value
					: m.Groups["key"].Value + m.Groups["quote"].Value + m.Groups["sep"].Value +
					  Mask(m.Groups["value"].Value, Secret, ref masked));
			// Emails come after URLs, so the user part of a URL is already removed and not counted
			// again.
			result = Email().Replace(result, m => Mask(m.Value, EmailMask, ref masked));
			result = HexRun().Replace(result, m => Mask(m.Value, HexMask, ref masked));
			// A slash run must be long, varied and not made only of word segments, so ordinary
			// paths such as "src/app/main" survive.
			result = Base64SlashRun().Replace(result, m =>
				m.Length >= MinBase64Run && LooksRandom(m.Value) && !LooksLikePath(m.Value)
					? Mask(m.Value, Secret, ref masked)
					: m.Value);
			// Runs of 32 or more that are not varied enough, like long identifiers, are kept.
			result = Base64Run().Replace(result, m => LooksRandom(m.Value) ? Mask(m.Value, Secret, ref masked) : m.Value);
			// Last, once the secrets are masked.
			result = HomePaths(result, homeDirectory);

			// Masks shorter than the text they replace still count the full original length; the
			// share is capped at 1 because overlapping counts could exceed the text.
			return new RedactedText(result, Math.Min(1.0, (double)masked / text.Length));
		}
		catch (RegexMatchTimeoutException)
		{
			// Cannot be made readable, so nothing of it is returned.
			return new RedactedText(Secret, 1.0);
		}
	}

	private static string Mask(string original, string mask, ref int masked)
	{
		masked += original.Length;
		return mask;
	}

	/// <summary>Every login name a path names, so one query has one spelling.</summary>
	private static string HomePaths(string s, string? home)
	{
		if (!string.IsNullOrWhiteSpace(home))
		{
			// A home of "/" or one character would replace far too much, so only longer homes are
			// swapped for "~".
			var trimmed = Path.TrimEndingDirectorySeparator(home.Trim());
			if (trimmed.Length > 1)
				s = s.Replace(trimmed, "~",
					OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
						? StringComparison.OrdinalIgnoreCase
						: StringComparison.Ordinal);
		}

		// Other users' folders are folded too, so the same path reads alike whoever ran the
		// session.
		return UserFolder().Replace(s, "~");
	}

	private static bool LooksRandom(string run)
	{
		var value = run.TrimEnd('=');
		// A run needs digits, upper and lower case letters, so words and plain numbers are never
		// taken for keys.
		if (!value.Any(char.IsDigit) || !value.Any(char.IsUpper) || !value.Any(char.IsLower))
			return false;

		var counts = new Dictionary<char, int>();
		foreach (var c in value)
			counts[c] = counts.GetValueOrDefault(c) + 1;

		var entropy = 0.0;
		foreach (var count in counts.Values)
		{
			var p = (double)count / value.Length;
			entropy -= p * Math.Log2(p);
		}

		// Shannon entropy in bits per character; a run of 16 distinct characters, each once,
		// scores 4.0 and is masked, while "aaaabbbb" scores 1.0.
		return entropy >= 3.5;
	}

	private static bool LooksLikePath(string run) =>
		run.TrimEnd('=').Split('/').All(segment => WordSegment().IsMatch(segment));

	/// <summary>
	/// Each segment is letters then optional digits, or digits alone, e.g. "v2" or "2024" but not
	/// "aB3".
	/// </summary>
	[GeneratedRegex(@"^(?:[A-Za-z]+[0-9]*|[0-9]+)$", RegexOptions.CultureInvariant)]
	private static partial Regex WordSegment();

	/// <summary>Unterminated when the text ends inside one, which is exactly when a tool output is cut off.</summary>
	[GeneratedRegex(@"-----BEGIN [A-Z0-9 ]*PRIVATE KEY-----[\s\S]*?(?:-----END [A-Z0-9 ]*PRIVATE KEY-----|$)", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
	private static partial Regex PrivateKeyBlock();

	/// <summary>
	/// Quoted values are taken whole, and a scheme word takes its credential with it.
	/// </summary>
	[GeneratedRegex(@"(?i)\b(?<key>(?:proxy-)?authorization)(?<sep>\s*[:=]\s*)(?<value>""[^""]*""|'[^']*'|(?:bearer|basic|token|digest)\s+[^\s,;]+|[^\s,;]+)", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
	private static partial Regex AuthorizationHeader();

	/// <summary>The scheme and separator are kept, so a reader still sees an authorization was made.</summary>
	[GeneratedRegex(@"(?i)\b(?<scheme>bearer|basic)(?<sep>\s+)(?!‹)(?<value>[A-Za-z0-9._~+/=\-]{8,})", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
	private static partial Regex SchemeCredential();

	/// <summary>Key-value pairs whose key names a secret.</summary>
	[GeneratedRegex(@"(?i)(?<![\w.\-])(?<key>[\w.\-]*(?:token|secret|passw(?:or)?d|pwd|api[_\-]?key|private[_\-]?key|client[_\-]?secret|cookie)|пароль|токен|секрет|ключ)(?<quote>[""']?)(?<sep>\s*[=:]\s*)(?<value>""[^""]*""|'[^']*'|[^\s,;&'""]+)", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
	private static partial Regex KeyValueSecret();

	[GeneratedRegex(@"(?i)\b(?<scheme>https?|wss?|ssh|git|ftp|sftp)://(?<user>[^\s/?#@]+@)?(?<host>[^\s/?#:]+(?::\d+)?)(?<path>[^\s?#""'<>()\[\]{}]*)(?<query>\?[^\s#""'<>()\[\]{}]*)?(?<fragment>#[^\s""'<>()\[\]{}]*)?", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
	private static partial Regex Url();

	/// <summary>The top level domain is letters, and nothing address-like may follow it.</summary>
	[GeneratedRegex(@"(?i)(?<![\w.+%\-])[\w.%+\-]{1,64}@(?:[a-z0-9\-]+\.)+[a-z]{2,24}(?![\w\-:@])", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
	private static partial Regex Email();

	/// <summary>
	/// 32 or more hex digits standing alone, so shorter ids and hex inside words are kept.
	/// </summary>
	[GeneratedRegex(@"(?<![0-9A-Za-z])[0-9a-fA-F]{32,}(?![0-9A-Za-z])", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
	private static partial Regex HexRun();

	[GeneratedRegex(@"(?<![A-Za-z0-9+/_\-.:~@\\])[A-Za-z0-9+]+(?:/[A-Za-z0-9+]+)+={0,2}(?![A-Za-z0-9+/=_\-])", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
	private static partial Regex Base64SlashRun();

	[GeneratedRegex(@"(?<![A-Za-z0-9+_\-])[A-Za-z0-9+_\-]{32,}={0,2}(?![A-Za-z0-9+=_\-])", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
	private static partial Regex Base64Run();

	/// <summary>Machine specific, real, and exactly the kind of thing that stops two searches agreeing.</summary>
	[GeneratedRegex(@"(?:/Users/|/home/|[A-Za-z]:\\Users\\)(?!Shared\b)[^/\\\s""'`:]+", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
	private static partial Regex UserFolder();
}
