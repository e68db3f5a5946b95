using System.Linq;
using System.Text;

namespace Zensavex.App.Services;

/// <summary>
/// Turns Anthropic model identifiers into readable display names.
/// </summary>
public static class ClaudeModelNames
{
    private const string IdPrefix = "claude-";
    private const string OneMSuffix = "[1m]";

    /// <summary>
    /// Formats a model identifier for display — "claude-opus-4-7" → "Opus 4.7".
    /// Falls back to the raw identifier for anything that isn't a recognised Claude
    /// model, so an unfamiliar model still shows something identifiable. Returns null
    /// only for a blank identifier.
    /// </summary>
    public static string Format(string modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return null;
        }

        var id = modelId.Trim();

        // The suffix is matched case-insensitively but always re-emitted in its canonical
        // lowercase form, so "opus-4-7[1M]" displays as "Opus 4.7 [1m]".
        var hasOneMContext = id.EndsWith(OneMSuffix, System.StringComparison.OrdinalIgnoreCase);
        if (hasOneMContext)
        {
            // Stripping before lookup lets a 1M-context variant resolve through the same known-id
            // table and derivation as its base id.
            id = id[..^OneMSuffix.Length].TrimEnd();
        }

        var formatted = Resolve(id);
        return hasOneMContext ? $"{formatted} {OneMSuffix}" : formatted;
    }

    /// <summary>Known Claude model ids mapped to their display name — sourced from <see cref="ClaudeModelCatalogReader.Fallback"/>, so there is one authoritative list.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> DisplayNamesById =
        ClaudeModelCatalogReader.Fallback.Models.ToDictionary(
            m => m.Id,
            m => m.DisplayName,
            System.StringComparer.OrdinalIgnoreCase);

    private static string Resolve(string id)
    {
        // 1. A known model id maps straight to its display name.
        if (DisplayNamesById.TryGetValue(id, out var knownName))
        {
            return knownName;
        }

        if (!id.StartsWith(IdPrefix, System.StringComparison.OrdinalIgnoreCase))
        {
            return id;
        }

        // 2. Otherwise derive one: "claude-opus-4-7" → ["opus", "4", "7"], then drop a
        //    trailing release-date stamp such as "20250101" that some ids carry.
        var parts = id[IdPrefix.Length..].Split('-', System.StringSplitOptions.RemoveEmptyEntries);
        // Only a trailing run of eight or more digits counts as a date, so "claude-opus-4-7" keeps
        // its "7" while "claude-sonnet-4-20250101" becomes Sonnet 4.
        if (parts.Length > 0 && IsDateStamp(parts[^1]))
        {
            parts = parts[..^1];
        }

        if (parts.Length == 0)
        {
            return id;
        }

        // 3. The family word is the first non-numeric part. An id with no family word —
        //    "claude-4-5"-style — is ambiguous, so fall through to the raw identifier
        //    rather than guess something.
        var familyIndex = System.Array.FindIndex(parts, p => !IsVersionPart(p));

        if (familyIndex < 0)
        {
            return id;
        }

        // Also fall back to the raw id if the version parts around the family word
        // don't account for everything — that means the id isn't a "<family> <N>[.<M>]"
        // shape, so a guess would be wrong rather than merely unpolished.
        var versions = parts
            .Where((_, i) => i != familyIndex)
            .TakeWhile(IsVersionPart)
            .ToArray();

        // Skipping the family word and keeping digits up to the first word must consume every
        // other part; "claude-opus-4-fast" leaves one of three parts unaccounted for and returns
        // the raw id.
        if (versions.Length != parts.Length - 1)
        {
            return id;
        }

        // A standalone version is dotted, not dashed — "opus-4-7" is Opus 4.7, not 4-7.
        var displayName = new StringBuilder(Capitalize(parts[familyIndex]));
        if (versions.Length > 0)
        {
            displayName.Append(' ').Append(string.Join('.', versions));
        }

        return displayName.ToString();
    }

    /// <summary>
    /// An empty string also passes, but empty parts cannot occur because the split drops them.
    /// </summary>
    private static bool IsVersionPart(string part) => part.All(char.IsAsciiDigit);

    private static bool IsDateStamp(string part) => part.Length >= 8 && IsVersionPart(part);

    private static string Capitalize(string word) =>
        word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..];
}
