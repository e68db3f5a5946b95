/*
 * Scans CLI output one line at a time for a JSON object that holds a shownCommand with a text
 * field and a sha256 field. The first match wins, searching depth-first through nested objects.
 * Lines that are not valid JSON are skipped, and null is returned when nothing matches.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zensavex.App.Services.SkillCatalog;

/// <summary>
/// A command the CLI reports in its JSON output, with the SHA-256 of its text.
/// </summary>
internal sealed partial record ShownCommand(string Text, string Sha256)
{
    public static ShownCommand? Find(string stdout)
    {
        foreach (var rawLine in stdout.Split('\n'))
        {
            var line = rawLine.Trim();
            // This cheap text check skips most lines before any JSON is parsed; only trimmed lines
            // that start with a brace and mention shownCommand are parsed.
            if (!line.StartsWith('{') || !line.Contains("shownCommand", StringComparison.Ordinal))
                continue;

            try
            {
                using var document = JsonDocument.Parse(line);
                var found = FindIn(document.RootElement);
                if (found is not null)
                    return found;
            }
            catch (JsonException)
            {
                // Not a JSON line; keep looking.
            }
        }
        return null;
    }

    private static ShownCommand? FindIn(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return null;

        if (element.TryGetProperty("shownCommand", out var shown)
            && shown.ValueKind == JsonValueKind.Object
            && shown.TryGetProperty("sha256", out var sha)
            && sha.ValueKind == JsonValueKind.String
            && Sha().IsMatch(sha.GetString()!)
            && shown.TryGetProperty("text", out var text)
            && text.ValueKind == JsonValueKind.String)
            return new ShownCommand(text.GetString()!, sha.GetString()!);

        // The recursion descends only into object-valued properties. Values inside arrays are
        // never searched, because FindIn returns null for anything that is not an object.
        foreach (var property in element.EnumerateObject())
        {
            var found = FindIn(property.Value);
            if (found is not null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex digits, so an uppercase or truncated hash makes the match
    /// fail.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha();
}
