using System.Text;
using Zensavex.Domain;

namespace Zensavex.App.Services;

/// <summary>
/// Turns Claude API model ids into friendly names. The ids Claude reports end in a date
/// stamp and are dash-separated.
/// </summary>
public static class ClaudeModelNames
{
    private const string IdPrefix = "claude-";
    private const string OneMSuffix = "[1m]";

    /// <summary>
    /// Built once from the fallback catalog and matched case-insensitively, so a catalog id in any
    /// casing resolves to its display name before any parsing is tried.
    /// </summary>
    private static readonly Dictionary<string, string> DisplayNamesById =
        ClaudeModelCatalogReader.Fallback.Models.ToDictionary(
            m => m.Id,
            m => m.DisplayName,
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Formats a model id for the picker: the catalog's friendly name when known, else the
    /// id with its date stamp dropped, its family word capitalized and its version parts
    /// joined ("claude-opus-4-8-20261015" → "Opus 4.8", "claude-4-eta-20261015" → "Eta 4").
    /// Unknown shapes pass through untouched. A 1M-context id additionally carries a
    /// single `[1m]` marker.
    /// </summary>
    public static string? Format(string? modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return null;
        }

        var id = modelId.Trim();
        // The marker is matched case-insensitively but always re-emitted in its canonical
        // lower-case form, so "[1M]" and "[1m]" format alike.
        var hasOneMContext = id.EndsWith(OneMSuffix, StringComparison.OrdinalIgnoreCase);
        if (hasOneMContext)
        {
            id = id[..^OneMSuffix.Length].TrimEnd();
        }

        var display = Resolve(id);
        return hasOneMContext ? $"{display} {OneMSuffix}" : display;
    }

    private static string Resolve(string id)
    {
        if (DisplayNamesById.TryGetValue(id, out var known))
        {
            return known;
        }

        if (!id.StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return id;
        }

        var parts = id[IdPrefix.Length..].Split('-', StringSplitOptions.RemoveEmptyEntries);
        // Only a trailing all-digit part of eight or more characters counts as a date stamp, so
        // short numeric parts stay as version numbers.
        if (parts.Length > 0 && IsDateStamp(parts[^1]))
        {
            parts = parts[..^1];
        }

        if (parts.Length == 0)
        {
            return id;
        }

        // The family word is the first non-numeric part; it may come before or after the version,
        // as in "4-eta".
        var familyIndex = Array.FindIndex(parts, part => !IsVersionPart(part));
        if (familyIndex < 0)
        {
            return id;
        }

        var version = parts.Where((_, i) => i != familyIndex).TakeWhile(IsVersionPart).ToArray();
        // Every part other than the family must be numeric, so "opus-4-beta" or a second word
        // falls back to the raw id.
        if (version.Length != parts.Length - 1)
        {
            return id;
        }

        var name = new StringBuilder(Capitalize(parts[familyIndex]));
        if (version.Length > 0)
        {
            name.Append(' ').Append(string.Join('.', version));
        }

        return name.ToString();
    }

    private static bool IsVersionPart(string part) => part.All(char.IsAsciiDigit);

    /// <summary>
    /// Eight digits is the shortest stamp, e.g. "20261015".
    /// </summary>
    private static bool IsDateStamp(string part) => part.Length >= 8 && IsVersionPart(part);

    private static string Capitalize(string word) => word.Length == 0
        ? word
        : char.ToUpperInvariant(word[0]) + word[1..];
}
