namespace Zensavex.Application.Services.Automation.Setup;

public static partial class HistoryRedactor
{
	/// <summary>
	/// Counts the masks <see cref="Redact"/> left in already redacted text: secret values, whole
	/// private-key blocks, email addresses and query strings.
	/// </summary>
	public static HistoryMaskCounts CountMasks(string? text)
	{
		if (string.IsNullOrEmpty(text))
			return default;
		return new HistoryMaskCounts(
			Count(text, Secret),
			Count(text, PrivateKeyMask),
			Count(text, EmailMask),
			Count(text, QueryMask));
	}

	private static int Count(string text, string mask)
	{
		var count = 0;
		for (var at = text.IndexOf(mask, StringComparison.Ordinal); at >= 0; at = text.IndexOf(mask, at + mask.Length, StringComparison.Ordinal))
			count++;
		return count;
	}
}
