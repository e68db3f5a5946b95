using System.Globalization;
using Zensavex.Domain.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Git;

/// <summary>
/// Reads tab-separated reflog and log listings into reflog entries.
/// </summary>
public static class ReflogParser
{
    /// <summary>
    /// In reflog rows the second column is treated as the commit subject, and the selector is left
    /// empty.
    /// </summary>
    public static IReadOnlyList<ReflogEntry> ParseReflog(string output)
        => Parse(output, selectorIsShortSha: false);

    public static IReadOnlyList<ReflogEntry> ParseLog(string output)
        => Parse(output, selectorIsShortSha: true);

    private static IReadOnlyList<ReflogEntry> Parse(string output, bool selectorIsShortSha)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return [];
        }

        var list = new List<ReflogEntry>();
        // Lines are not trimmed of '\r' before splitting; each field is trimmed on its own
        // instead.
        foreach (var raw in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = raw.Split('\t');

            // Fewer than four columns is not a record. Seven or more is the graph shape that
            // carries parents and a subject; anything shorter is the plain shape.
            if (parts.Length < 4)
            {
                continue;
            }

            // Rows of four to six columns use the plain shape; extra columns beyond the fifth are
            // ignored there.
            list.Add(parts.Length >= 7 ? ParseGraphRow(parts) : ParseLegacyRow(parts, selectorIsShortSha));
        }

        return list;
    }

    /// <remarks>
    /// Four to six columns: sha, second column, message, date, and optionally the unix seconds.
    /// </remarks>
    private static ReflogEntry ParseLegacyRow(string[] parts, bool selectorIsShortSha)
    {
        var sha = parts[0].Trim();
        var selector = parts[1].Trim();
        var message = parts[2].Trim();
        var date = parts[3].Trim();

        var unixSeconds = parts.Length >= 5 ? parts[4].Trim() : string.Empty;

        if (!selectorIsShortSha)
        {
            return new ReflogEntry(
                Sha: new Sha(sha),
                ShortSha: new Sha(sha).Short,
                Subject: message,
                At: ParseDate(date),
                SelectorRef: string.Empty);
        }

        return new ReflogEntry(
            Sha: new Sha(sha),
            ShortSha: selector,
            Subject: message,
            At: ParseDate(date));
    }

    /// <remarks>
    /// Seven or more columns: sha, selector, parents, subject, the message, the date and the unix
    /// seconds.
    /// </remarks>
    private static ReflogEntry ParseGraphRow(string[] parts)
    {
        var sha = parts[0].Trim();
        var selector = parts[1].Trim();
        var parents = parts[2].Trim();
        var subject = parts[3].Trim();
        // The unix seconds and date are read from the end, so tabs inside the message cannot shift
        // them.
        var unixSeconds = parts[^1].Trim();
        var date = parts[^2].Trim();

        // The message sits between the subject and the date and may hold tabs of its own, so
        // the columns in between are joined back together.
        var messageStart = 4;
        var messageEnd = parts.Length - 2;
        // For example, with 8 columns the message is parts 4 and 5 joined by a tab.
        var message = string.Join('\t', parts, messageStart, messageEnd - messageStart).Trim();
        var parentShas = string.IsNullOrEmpty(parents)
            ? null
            : parents.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // In the log's graph shape the fourth column carries the ref decorations and the last the
        // author.
        return new ReflogEntry(
            Sha: new Sha(sha),
            ShortSha: selector,
            Subject: message,
            At: ParseDate(date),
            Author: unixSeconds,
            Parents: parentShas,
            Decorations: subject);
    }

    /// <summary>
    /// Returns default(DateTimeOffset) for a date it cannot read, rather than throwing.
    /// </summary>
    private static DateTimeOffset ParseDate(string raw)
    {
        // Parsed under the invariant culture; a value without an offset is read as UTC, and
        // every value is converted to UTC.
        return DateTimeOffset.TryParse(
            raw,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : default;
    }
}
