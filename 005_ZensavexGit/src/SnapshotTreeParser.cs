using System.Globalization;
using System.Text;
using Zensavex.Domain.Dto;

namespace Zensavex.Git;

/// <summary>
/// Parses `git ls-tree` records: one per selected entry, mode / object type / object name /
/// size (`-` for trees), then a tab and the name taken verbatim to the record's end.
/// </summary>
public static class SnapshotTreeParser
{
    /// <summary>
    /// Unlike the raw diff parser, this throws on any malformed record instead of skipping it.
    /// </summary>
    public static IReadOnlyList<SnapshotTreeEntry> Parse(byte[]? stdout)
    {
        if (stdout is null || stdout.Length == 0)
        {
            return [];
        }

        // Every record ends with a terminator, so a missing one at the end says this listing
        // is not the whole selection.
        if (stdout[^1] != 0)
        {
            throw new FormatException("The tree listing stopped in the middle of a record.");
        }

        // Splitting on the final NUL leaves one empty field after it, which the loop bound
        // excludes.
        var fields = Encoding.UTF8.GetString(stdout).Split('\0');
        var list = new List<SnapshotTreeEntry>(fields.Length - 1);
        for (var i = 0; i < fields.Length - 1; i++)
        {
            var record = fields[i];

            // The header carries no tabs of its own, so the first tab starts the name.
            var tab = record.IndexOf('\t');
            if (tab < 0)
            {
                throw new FormatException("A tree listing record has no path.");
            }

            // Runs of spaces collapse, because ls-tree pads the size column to align it.
            var header = record[..tab].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (header.Length != 4)
            {
                throw new FormatException("A tree listing record does not have its four fields.");
            }

            var mode = header[0];
            if (mode.Length != 6 || mode.Any(c => c is < '0' or > '7'))
            {
                throw new FormatException("A tree listing record has a malformed mode.");
            }

            var objectType = header[1];
            if (objectType is not ("blob" or "tree" or "commit"))
            {
                throw new FormatException("A tree listing record has an unknown object type.");
            }

            if (!RawDiffParser.IsObjectId(header[2]))
            {
                throw new FormatException("A tree listing record has a malformed object id.");
            }

            // The object size in bytes, `-` for entries that have none.
            long? objectSize = null;
            if (header[3] != "-")
            {
                // NumberStyles.None rejects signs and spaces, e.g. "-5" or " 12".
                if (!long.TryParse(header[3], NumberStyles.None, CultureInfo.InvariantCulture, out var parsedSize))
                {
                    throw new FormatException("A tree listing record has a malformed size.");
                }

                objectSize = parsedSize;
            }

            var path = record[(tab + 1)..];
            if (path.Length == 0)
            {
                throw new FormatException("A tree listing record has an empty path.");
            }

            list.Add(new SnapshotTreeEntry(path, mode, header[2], objectSize));
        }

        return list;
    }
}
