using Zensavex.Domain.Dto;

namespace Zensavex.Git;

/// <summary>
/// Parser for `git status --porcelain=v2 -z`.
///
/// Format per record (NUL-terminated):
/// - Ordinary:   `1 XY sub mH mI mW hH hI path`
/// - Rename/copy: `2 XY sub mH mI mW hH hI RXX NNN path` followed by a second NUL record `origPath`
/// - Unmerged:   `u XY sub m1 m2 m3 mW h1 h2 h3 path`
/// - Untracked:   `? path`
/// - Ignored:    `! path` (skipped)
/// - Header:     `# <key> <value...>` (skipped)
/// </summary>
public static class StatusPorcelainV2Parser
{
    /// <summary>
    /// Expects -z output. Rename records take two tokens, and records of unknown kinds, including
    /// '!' ignored entries, are dropped.
    /// </summary>
    public static IReadOnlyList<WorktreeFileStatus> Parse(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return [];
        }

        var records = new List<WorktreeFileStatus>();
        var tokens = raw.Split('\0');
        for (var i = 0; i < tokens.Length; i++)
        {
            var record = tokens[i];
            // These are lone line endings left between NULs when the output was written with
            // trailing newlines.
            if (record.Length == 0 || record == "\n" || record == "\r\n")
            {
                continue;
            }

            if (record[0] == '#')
            {
                // Header lines name no file.
                continue;
            }

            if (record.StartsWith("1 ", StringComparison.Ordinal))
            {
                if (ParseOrdinary(record) is { } ordinary)
                {
                    records.Add(ordinary);
                }
            }
            else if (record.StartsWith("2 ", StringComparison.Ordinal))
            {
                // Rename/copy: the original path is the next \0-separated token and is
                // consumed here, so the outer loop does not re-parse it as a standalone record.
                var originalPath = i + 1 < tokens.Length ? tokens[++i] : null;
                if (ParseRenameOrCopy(record, originalPath) is { } renamed)
                {
                    records.Add(renamed);
                }
            }
            else if (record.StartsWith("u ", StringComparison.Ordinal))
            {
                if (ParseUnmerged(record) is { } unmerged)
                {
                    records.Add(unmerged);
                }
            }
            else if (record.StartsWith("? ", StringComparison.Ordinal))
            {
                records.Add(ParseUntracked(record));
            }
        }

        return records;
    }

    private static WorktreeFileStatus? ParseOrdinary(string record)
    {
        // Format: 1 <XY> <sub> <mH> <mI> <mW> <hH> <hI> <path>
        // Split on the first 8 spaces; the path is the rest and may contain spaces.
        var parts = record.Split(' ', 9, StringSplitOptions.None);
        if (parts.Length < 9)
        {
            // A truncated header is a producer contract breach. Drop it rather than
            // synthesising an empty-path row the UI cannot act on.
            return null;
        }

        var xy = parts[1];
        if (xy.Length < 2)
        {
            return null;
        }

        return new WorktreeFileStatus(
            Path: parts[8],
            OriginalPath: null,
            IndexStatus: DecodeChar(xy[0]),
            WorktreeStatus: DecodeChar(xy[1]),
            IsUntracked: false,
            IsUnmerged: false);
    }

    private static WorktreeFileStatus? ParseRenameOrCopy(string record, string? originalPath)
    {
        // Format: 2 <XY> <sub> <mH> <mI> <mW> <hH> <hI> <Xscore> <path>\0<origPath>
        // Split on the first 9 spaces so `<Xscore>` and the new `<path>` land in their own
        // slots even when the new path contains spaces.
        var parts = record.Split(' ', 10, StringSplitOptions.None);
        if (parts.Length < 10)
        {
            return null;
        }

        var xy = parts[1];
        if (xy.Length < 2)
        {
            return null;
        }

        return new WorktreeFileStatus(
            Path: parts[9],
            OriginalPath: string.IsNullOrEmpty(originalPath) ? null : originalPath,
            IndexStatus: DecodeChar(xy[0]),
            WorktreeStatus: DecodeChar(xy[1]),
            IsUntracked: false,
            IsUnmerged: false);
    }

    private static WorktreeFileStatus? ParseUnmerged(string record)
    {
        // Format: u <XY> <sub> <m1> <m2> <m3> <mW> <h1> <h2> <h3> <path>
        // Split on the first 10 spaces; path is the rest.
        var parts = record.Split(' ', 11, StringSplitOptions.None);
        if (parts.Length < 11)
        {
            return null;
        }

        return new WorktreeFileStatus(
            Path: parts[10],
            OriginalPath: null,
            IndexStatus: FileStatusCode.Unmerged,
            WorktreeStatus: FileStatusCode.Unmerged,
            IsUntracked: false,
            IsUnmerged: true);
    }

    private static WorktreeFileStatus ParseUntracked(string record)
    {
        // Format: ? <path>
        var path = record.Length >= 2 ? record[2..] : string.Empty;
        return new WorktreeFileStatus(
            Path: path,
            OriginalPath: null,
            IndexStatus: FileStatusCode.Untracked,
            WorktreeStatus: FileStatusCode.Untracked,
            IsUntracked: true,
            IsUnmerged: false);
    }

    /// <summary>
    /// Any letter outside this set, including '.', 'T' (type change) and '?', reads as Unmodified.
    /// </summary>
    private static FileStatusCode DecodeChar(char c) => c switch
    {
        'M' => FileStatusCode.Modified,
        'A' => FileStatusCode.Added,
        'D' => FileStatusCode.Deleted,
        'R' => FileStatusCode.Renamed,
        'C' => FileStatusCode.Copied,
        'U' => FileStatusCode.Unmerged,
        _ => FileStatusCode.Unmodified,
    };
}
