using System.Globalization;
using Zensavex.Domain.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Git;

/// <summary>
/// Parses <c>git stash list</c> output written as tab-separated sha, selector, message and date.
/// </summary>
public static class StashListParser
{
    /// <summary>
    /// The date is parsed through the same rules the reflog parser uses.
    /// </summary>
    public static IReadOnlyList<StashEntry> Parse(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return [];
        }

        var list = new List<StashEntry>();
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < lines.Length; i++)
        {
            var parts = lines[i].Split('\t');

            // Four fields: sha, selector, message, date. Skip anything shorter rather than mislabel columns.
            if (parts.Length < 4)
            {
                continue;
            }

            var sha = parts[0].Trim();
            var selector = parts[1].Trim();
            var message = parts[2].Trim();

            // Parsed under the invariant culture; a value without an offset is read as UTC, and
            // every value is converted to UTC.
            var parsed = DateTimeOffset.TryParse(
                parts[3].Trim(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var dto);
            var timestamp = parsed ? dto : default;

            // Git writes `stash@{N}` for every stash ref; fall back to the list position
            // only if the selector cannot be read, so the Index stays meaningful.
            var index = ExtractIndex(selector) ?? i;
            list.Add(new StashEntry(index, selector, new Sha(sha), message, timestamp));
        }

        return list;
    }

    /// <summary>
    /// Pulls <c>N</c> out of a <c>stash@{N}</c> selector, or null if absent or malformed.
    /// </summary>
    private static int? ExtractIndex(string stashRef)
    {
        // For example, "stash@{2}" gives 2. A selector with a '}' before its '{' yields null.
        var open = stashRef.IndexOf('{');
        var close = stashRef.IndexOf('}');
        if (open < 0 || close <= open)
        {
            return null;
        }

        return int.TryParse(stashRef.AsSpan(open + 1, close - open - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }
}
