using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zensavex.Domain;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Diagnostics;

// Reads the data root's event files and text logs for a source ("app" or "cli").
//
// NOT process-safe: reads are plain FileStream opens, so a line a second process is mid-write
// may read back as a torn record.
internal sealed partial class LogExcerptReader
{
    // Cap on the legacy entries returned after collapsing.
    public const int LegacyMaxEntries = 2_000;

    // Legacy collapse: entries sharing a shape summarise past this many occurrences at each end.
    public const int LegacyKeepPerShape = 3;

    // Sanity cap: files larger than this are skipped rather than read (see ReadLines).
    private const long MaxFileBytes = 256L * 1024 * 1024;

    public const string AppSource = "app";
    public const string CliSource = "cli";

    private readonly string dataRoot;

    public LogExcerptReader(string dataRoot)
    {
        this.dataRoot = dataRoot;
    }

    // Every event line of the source across the window, including its one-day margins.
    public IReadOnlyList<string> ReadEvents(string source, DateTimeOffset fromUtc, DateTimeOffset toUtc)
    {
        // The window widens by a day on each side because file days are not tied to UTC; e.g.
        // 10:00Z on the 5th reads files dated the 4th through the 6th.
        var first = DateOnly.FromDateTime(fromUtc.UtcDateTime).AddDays(-1);
        var last = DateOnly.FromDateTime(toUtc.UtcDateTime).AddDays(1);
        var lines = new List<string>();
        foreach ((string path, _) in EventFiles(source).Where(f => f.Day >= first && f.Day <= last))
        {
            lines.AddRange(ReadLines(path));
        }
        return lines;
    }

    // The days the source's event files cover.
    public IReadOnlySet<DateOnly> EventDays(string source) =>
        EventFiles(source).Select(f => f.Day).ToHashSet();

    // Text-log entries at or after the window start (minus a one-day margin), restricted to days
    // the event files do not cover, collapsed, then capped. Files are ordered by day, then name,
    // so a day's continuation file follows its primary.
    public IReadOnlyList<string> ReadLegacy(string source, DateTimeOffset sinceUtc)
    {
        var first = DateOnly.FromDateTime(sinceUtc.UtcDateTime).AddDays(-1);
        var covered = EventDays(source);
        var entries = new List<LegacyEntry>();
        foreach ((string path, _) in LegacyFiles(source)
            .Where(f => f.Day >= first && !covered.Contains(f.Day)))
        {
            LegacyEntry? entry = null;
            foreach (string line in ReadLines(path))
            {
                // A file opening with a continuation line still starts an entry, so no line is
                // lost before the first header.
                if (entry is null || LegacyHeader().IsMatch(line))
                {
                    entry = new LegacyEntry(line);
                    entries.Add(entry);
                }
                // The header line itself is added here too, so every entry's Lines starts with its
                // header.
                entry.Lines.Add(line);   // continuation lines of a multi-line log event
            }
        }
        // Only event-free days are read here, so no day is counted from both kinds of file.
        return SelectLegacy(entries, LegacyMaxEntries).SelectMany(e => e.Lines).ToList();
    }

    // Text-log entries collapsed per normalized shape, then capped. An entry is kept when it is
    // among its shape's first or last LegacyKeepPerShape occurrences; the middle is dropped and
    // its last dropped entry becomes a repeated-N marker. Past the budget, warnings and errors
    // are kept first, then the most recent of the rest, in their original order.
    private static IEnumerable<LegacyEntry> SelectLegacy(List<LegacyEntry> entries, int budget)
    {
        var totals = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (LegacyEntry e in entries)
        {
            // Totals are counted first because whether an entry is a keeper depends on how many of
            // its shape come after it.
            totals[e.Shape] = totals.GetValueOrDefault(e.Shape) + 1;
        }
        var collapsed = new List<LegacyEntry>(entries.Count);
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (LegacyEntry e in entries)
        {
            int index = seen.GetValueOrDefault(e.Shape);
            seen[e.Shape] = index + 1;
            int total = totals[e.Shape];
            // With total at most 2 × LegacyKeepPerShape, every index passes this test and nothing
            // collapses.
            if (index < LegacyKeepPerShape || index >= total - LegacyKeepPerShape)
            {
                collapsed.Add(e);
            }
            else if (index == total - LegacyKeepPerShape - 1)
            {
                collapsed.Add(e.Marker(total - LegacyKeepPerShape * 2));
            }
        }
        if (collapsed.Count <= budget)
        {
            return collapsed;
        }
        var indexed = collapsed.Select((e, i) => (Entry: e, Order: i)).ToList();
        // Taking the newest important entries first means that if warnings and errors alone exceed
        // the budget, the oldest of them are dropped.
        var important = indexed.Where(x => x.Entry.IsImportant).OrderByDescending(x => x.Order).Take(budget).ToList();
        var recent = indexed.Where(x => !x.Entry.IsImportant).OrderByDescending(x => x.Order).Take(budget - important.Count);
        // Sorting by the saved order restores chronological output after the two selections.
        return important.Concat(recent).OrderBy(x => x.Order).Select(x => x.Entry);
    }

    internal IReadOnlyList<(string FullPath, DateOnly Day)> EventFiles(string source) =>
        Files(DataRootLayout.Events(dataRoot), EventFileName(), source);

    internal IReadOnlyList<(string FullPath, DateOnly Day)> LegacyFiles(string source) =>
        Files(DataRootLayout.Logs(dataRoot),
            source == CliSource ? CliTextLogName() : AppTextLogName(), source);

    private static IReadOnlyList<(string FullPath, DateOnly Day)> Files(
        string folder, Regex pattern, string source)
    {
        try
        {
            if (!Directory.Exists(folder))
            {
                return [];
            }
            var files = new List<(string, DateOnly, string)>();
            foreach (string full in Directory.EnumerateFiles(folder))
            {
                string name = Path.GetFileName(full);
                var match = pattern.Match(name);
                // An event file name carries its own source, which must match; text logs have no
                // source group and are told apart by name pattern alone.
                if (match.Success
                    && (!match.Groups["source"].Success || match.Groups["source"].Value == source)
                    && DateOnly.TryParseExact(match.Groups["day"].Value, "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                {
                    files.Add((full, day, name));
                }
            }
            return files
                .OrderBy(f => f.Item2).ThenBy(f => f.Item3.Length).ThenBy(f => f.Item3, StringComparer.Ordinal)
                .Select(f => (f.Item1, f.Item2))
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    private static IEnumerable<string> ReadLines(string path)
    {
        var lines = new List<string>();
        try
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.ReadWrite | FileShare.Delete
            };
            using FileStream stream = new FileStream(path, options);
            // Sanity cap against abnormally large files: skipped, not read.
            if (stream.Length > MaxFileBytes)
            {
                // An oversized file contributes nothing rather than a partial read.
                return lines;
            }
            using var reader = new StreamReader(stream, new UTF8Encoding(false));
            while (reader.ReadLine() is { } line)
            {
                lines.Add(line);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return lines;
    }

    // Optional rotation-sequence suffix `_NNN`.
    [GeneratedRegex(@"\A(?<source>app|cli)-(?<day>[0-9]{8})(?:_[0-9]{3})?\.jsonl\z", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex EventFileName();

    [GeneratedRegex(@"\Abirch-(?<day>[0-9]{8})(?:_[0-9]{3})?\.log\z", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex AppTextLogName();

    [GeneratedRegex(@"\Abirch-cli-(?<day>[0-9]{8})(?:_[0-9]{3})?\.log\z", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex CliTextLogName();

    // An entry header starts with a timestamp; a continuation line of a multi-line log event
    // lacks one.
    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}[ T][0-9]{2}[:.][0-9]{2}[:.][0-9]{2}", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex LegacyHeader();

    // The shape-key parts of an entry header: timestamp, up to 24 further characters, then the
    // bracketed three-letter level. A non-matching line keys on its whole text.
    [GeneratedRegex(@"^(?<header>[0-9]{4}-[0-9]{2}-[0-9]{2}[ T][0-9]{2}[:.][0-9]{2}[:.][0-9]{2}[^\[]{0,24}\[(?<lvl>[A-Z]{3})\] )", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex LegacyEntryHeader();

    // GUIDs, then all-lowercase-hex tokens of 7+ characters (so identifiers, which carry
    // mixed case or non-hex letters, survive), then digit runs.
    [GeneratedRegex(@"[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}|\b[0-9a-f]{7,64}\b|[0-9]+", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex ShapeNoise();

    private sealed class LegacyEntry
    {
        public List<string> Lines { get; } = [];

        public LegacyEntry(string headerLine)
        {
            Match header = LegacyEntryHeader().Match(headerLine);
            Header = header.Success ? header.Groups["header"].Value : string.Empty;
            // A line without a recognised header has an empty level, so it is never counted as
            // important.
            Level = header.Success ? header.Groups["lvl"].Value : string.Empty;
            string message = header.Success ? headerLine[header.Length..] : headerLine;
            Shape = Level + " "
                + ShapeNoise().Replace(message.Length > 160 ? message[..160] : message, "#");
        }

        private LegacyEntry(string header, string level, string shape, string line)
        {
            Header = header;
            Level = level;
            Shape = shape;
            Lines.Add(line);
        }

        public string Header { get; }
        public string Level { get; }
        public string Shape { get; }
        /// <summary>
        /// Marker entries copy the level, so a collapsed run of warnings still counts as important.
        /// </summary>
        public bool IsImportant => Level is "WRN" or "ERR" or "FTL";

        // A summary entry standing in for the hidden middle of a run of the same shape.
        public LegacyEntry Marker(int more) => new(Header, Level, Shape,
            Header + "… repeated " + more.ToString(CultureInfo.InvariantCulture) + "× more");
    }
}
