using System.Globalization;
using System.Text;
using Zensavex.Domain.Dto;

namespace Zensavex.Git;

/// <summary>
/// Parser for `git diff --raw -z`.
///
/// Each record splits into a header and one or two paths. The header holds exactly five
/// space-separated fields -- both modes, both object ids, and a status letter that may carry
/// a score -- and the paths follow as their own NUL-separated fields, every path byte taken
/// verbatim. An object id is all zeros when that side does not exist.
/// </summary>
public static class RawDiffParser
{
    /// <summary>
    /// Statuses accepted in a two-sided record; X and other letters are rejected as unknown.
    /// </summary>
    private const string KnownStatuses = "ADMRTCU";

    public static IReadOnlyList<ChangedPath> Parse(byte[]? stdout)
    {
        if (stdout is null || stdout.Length == 0)
        {
            return [];
        }

        // Every record ends with a terminator, so a missing one at the end says this listing
        // is not the whole difference.
        if (stdout[^1] != 0)
        {
            throw new FormatException("The raw diff stopped in the middle of a record.");
        }

        // Paths are decoded as UTF-8, so bytes that are not valid UTF-8 become replacement
        // characters.
        var fields = Encoding.UTF8.GetString(stdout).Split('\0');
        // A trailing NUL terminates the stream, so splitting leaves one empty field that is not a
        // record. An embedded empty record mid-stream is a parse error, not something to skip.
        var count = fields.Length - 1;
        var records = new List<ChangedPath>();
        var index = 0;

        while (index < count)
        {
            var header = fields[index++];
            if (header.Length < 2 || header[0] != ':')
            {
                throw new FormatException("A raw diff record does not start with a ':' header.");
            }

            if (header[1] == ':')
            {
                // More than one parent has its own record shape entirely (`::` leads instead), so a
                // second colon means the two-sided case was not asked for and there is nothing here
                // this can use.
                throw new FormatException("A combined diff (more than one parent) is not a two-sided raw diff.");
            }

            var detail = header[1..].Split(' ');
            if (detail.Length != 5 || detail[4].Length == 0)
            {
                throw new FormatException("A raw diff header does not have its five fields.");
            }

            // The status letter leads the fifth field; a score may follow it.
            var status = detail[4][0];
            var renamed = status == 'C' || status == 'R';

            // Renames and copies carry two paths; every other status carries one.
            var paths = 1 + (renamed ? 1 : 0);
            if (index + paths > count)
            {
                throw new FormatException("The raw diff stopped before a record's paths.");
            }

            var first = fields[index++];
            // The status is checked only after its paths are consumed, but an unknown status
            // throws anyway, so the read position never matters afterward.
            var second = renamed ? fields[index++] : null;
            if (!KnownStatuses.Contains(status))
            {
                throw new FormatException("A raw diff record has an unknown status.");
            }

            var oldMode = Mode(detail[0]);
            var newMode = Mode(detail[1]);
            var oldObject = ObjectId(detail[2]);
            var newObject = ObjectId(detail[3]);
            var score = Score(detail[4], status);

            if (first.Length == 0 || second is { Length: 0 })
            {
                throw new FormatException("A raw diff record has an empty path.");
            }

            // For a rename or copy the source path comes first and the destination second.
            records.Add(second is null
                ? new ChangedPath(status, first, null, score, oldMode, newMode, oldObject, newObject)
                : new ChangedPath(status, second, first, score, oldMode, newMode, oldObject, newObject));
        }

        return records;
    }

    private static string Mode(string field)
    {
        // Exactly six octal digits, e.g. 100644; 000000 is accepted for a side that is absent.
        if (field.Length != 6 || field.Any(c => c is < '0' or > '7'))
        {
            throw new FormatException("A raw diff record has a malformed mode.");
        }

        return field;
    }

    private static string? ObjectId(string field)
    {
        if (!IsObjectId(field))
        {
            throw new FormatException("A raw diff record has a malformed object id.");
        }

        // Git's own spelling of the side that does not exist, not a zero hash named by accident.
        return field.All(c => c == '0') ? null : field;
    }

    private static int? Score(string statusField, char status)
    {
        var digits = statusField[1..];
        if (digits.Length == 0)
        {
            // For example, "R086" gives 86, "M" gives null, and "M100" passes the check but is
            // dropped.
            return null;
        }

        // A decimal percentage, at most three digits (`100`). No sign, no fraction, no exponent:
        // a float would read `1e1` as ten.
        if (digits.Length > 3 || digits.Any(c => c is < '0' or > '9'))
        {
            throw new FormatException("A raw diff record has a malformed score.");
        }

        // Only renames and copies keep their similarity score; any other status drops its digits.
        return (status == 'C' || status == 'R')
            ? int.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// A hex name of one of the two hash sizes Git ships. Lowercase only: git prints object names
    /// in lowercase, and a spelling this does not allow becomes an unreadable listing, never a
    /// wrong tree.
    /// </summary>
    internal static bool IsObjectId(string value)
        => value.Length is 40 or 64
           && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
