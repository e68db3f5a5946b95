using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zensavex.App.Services.SkillCatalog;

/// <summary>
/// The install command that was consented to, named by the exact digest of that
/// consent. `claude plugin install --json` reports a command it would not auto-run
/// together with a SHA256 of it; accepting that command is acting on the identity of
/// a held value, never on text read back from a log or a panel.
///
/// It rides the `--json` result, never the human report beside it.
/// </summary>
internal sealed partial record ShownCommand(string Text, string Sha256)
{
	/// <summary>
	/// The command a result reports, or null for a result that reports none.
	///
	/// Read from the parsed `--json` object, never scanned out of the raw output, so
	/// text in the report beside it can't be read back as data.
	/// </summary>
	public static ShownCommand? Find(string stdout)
	{
		// Output may mix JSON lines with human text; each line is tried on its own and the first
		// match wins.
		foreach (var line in stdout.Split('\n'))
		{
			var trimmed = line.Trim();
			// A cheap pre-filter; lines that fail to parse as JSON are skipped without error.
			if (!trimmed.StartsWith('{') || !trimmed.Contains("shownCommand", StringComparison.Ordinal)) continue;

			try
			{
				using var document = JsonDocument.Parse(trimmed);
				var found = FindIn(document.RootElement);
				if (found is not null) return found;
			}
			catch (JsonException) { }
		}
		return null;
	}

	private static ShownCommand? FindIn(JsonElement element)
	{
		// Arrays aren't searched, so a command inside one is never found.
		if (element.ValueKind != JsonValueKind.Object) return null;

		// The command may sit at any depth of the result.
		if (element.TryGetProperty("shownCommand", out var shown)
			&& shown.ValueKind == JsonValueKind.Object
			&& shown.TryGetProperty("sha256", out var sha) && sha.ValueKind == JsonValueKind.String
			&& Sha().IsMatch(sha.GetString()!)
			&& shown.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
			return new ShownCommand(text.GetString()!, sha.GetString()!);

		// Depth-first in property order; the first match on any branch wins.
		foreach (var child in element.EnumerateObject())
		{
			var found = FindIn(child.Value);
			if (found is not null) return found;
		}
		return null;
	}

	/// <summary>
	/// Only lowercase hex of exactly 64 chars is accepted, so an uppercase or short digest yields
	/// no command.
	/// </summary>
	[GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
	private static partial Regex Sha();
}
