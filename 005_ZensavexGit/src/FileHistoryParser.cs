using System.Globalization;
using System.Text;
using Zensavex.Domain.Dto;

namespace Zensavex.Git;

/// <summary>
/// Parses `git log --name-status -z` output with NUL-terminated records.
/// 
/// <para>Each record carries five unit-separator fields (sha, short sha,
/// ISO date, author, subject) terminated by a NUL byte, followed by a
/// NUL-terminated status record and one or two NUL-terminated path records.
/// Records are NUL-delimited so a path containing newlines or
/// shell metacharacters never desynchronizes the parser.</para>
/// 
/// <para>Renames and copies (status starting with <c>R</c> or <c>C</c>) carry two
/// paths; the pre-image path is recorded in <see cref="FileHistoryEntry.OldPath"/>.</para>
/// </summary>
public static class FileHistoryParser
{
    /// <summary>Format string passed to `git log`.</summary>
    public const string Format = "--format=%H\u001F%h\u001F%cI\u001F%an\u001F%s";

    private const char UnitSeparator = '\u001F';

    /// <summary>
    /// Parse the captured stdout bytes of `git log` for a single file.
    /// Returns an empty list for `null`/empty input.
    /// </summary>
    public static IReadOnlyList<FileHistoryEntry> Parse(byte[]? stdout)
    {
        if (stdout is null || stdout.Length == 0)
            return Array.Empty<FileHistoryEntry>();

        var records = SplitOnNul(stdout);
        var entries = new List<FileHistoryEntry>();

        var i = 0;
        while (i < records.Count)
        {
            var header = records[i++];
            // Empty records appear between entries because git emits extra NUL separators; they
            // are skipped rather than counted as a header.
            if (header.Length == 0) continue;

            // Header is 5 unit-separator fields.
            var fields = header.Split(UnitSeparator, StringSplitOptions.None);
            if (fields.Length < 5) continue;

            // Next record is the status, followed by one or two path records.
            if (i >= records.Count) break;
            // Git places a newline before the status after the format line, so leading line breaks
            // are removed.
            var statusLine = records[i++].TrimStart('\n', '\r');
            if (statusLine.Length == 0) continue;

            // Rename/copy: two path records. Old path first, new path last.
            var pathCount = statusLine[0] is 'R' or 'C' ? 2 : 1;
            // A truncated final entry stops the parse instead of reading past the records.
            if (i + pathCount > records.Count) break;
            var oldPath = records[i];
            var pathToUse = records[i + pathCount - 1];
            i += pathCount;

            var shaFull = fields[0];
            var shaShort = fields[1];
            var isoDate = fields[2];
            var author = fields[3];
            // A subject that itself contains U+001F is split into extra fields, so they are joined
            // back together.
            var subject = string.Join(UnitSeparator, fields.Skip(4));

            if (pathToUse.Length == 0) continue;
            // %cI is strict ISO 8601 with an offset; a record whose date does not parse is
            // skipped, but its path records have already been consumed.
            if (!DateTimeOffset.TryParse(isoDate, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var dateTime)) continue;

            entries.Add(new FileHistoryEntry(
                Sha: shaFull,
                ShortSha: shaShort,
                Subject: subject,
                At: dateTime,
                Author: author,
                PathAtCommit: pathToUse,
                ChangeStatus: statusLine,
                PreviousPath: pathCount == 2 && oldPath.Length > 0 ? oldPath : null));
        }

        return entries;
    }

    private static List<string> SplitOnNul(byte[] bytes)
    {
        var result = new List<string>();
        var start = 0;
        for (var i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] != 0x00) continue;
            // Decodes each segment on its own, so a multi-byte UTF-8 character is never cut,
            // because NUL never appears inside one.
            result.Add(Encoding.UTF8.GetString(bytes, start, i - start));
            start = i + 1;
        }
        // Keeps a final segment that lacks a closing NUL.
        if (start < bytes.Length)
            result.Add(Encoding.UTF8.GetString(bytes, start, bytes.Length - start));
        return result;
    }
}
