namespace Zensavex.Application.Services.FolderSessions;

using Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// Picks the heaviest directories from a walk's directory sizes. Candidates are taken by
/// total bytes, heaviest first. A candidate nested under an existing pick adds no row of its
/// own; it replaces that pick when it reaches <see cref="DefaultRefinement"/> of the pick's
/// bytes, so a heavy parent is never swapped for a small child.
/// </summary>
internal static class FolderLargestDirectories
{
    /// <summary>The default number of picks.</summary>
    public const int DefaultCount = 15;

    /// <summary>The descent guard: fraction of the pick's bytes a nested directory must
    /// reach to replace it.</summary>
    public const double DefaultRefinement = 0.8;

    /// <summary>
    /// The picker over one snapshot's sizes: the heaviest by total bytes, refined, length
    /// capped, ordered heaviest first.
    /// </summary>
    public static IReadOnlyList<FolderDirectorySize> Select(
        IEnumerable<FolderDirectorySize> directories,
        int count = DefaultCount,
        double refinement = DefaultRefinement)
    {
        // Entries with an empty relative path (the walk's root) or zero bytes are dropped, so the
        // root never competes with its own children.
        var ranked = directories
            .Where(d => d.RelativePath.Length > 0 && d.TotalBytes > 0)
            .OrderByDescending(d => d.TotalBytes)
            .ThenBy(d => d.RelativePath, StringComparer.Ordinal)
            .ToList();
        var picked = new List<FolderDirectorySize>();
        foreach (var candidate in ranked)
        {
            // Nested under an existing pick: descend into it rather than add another row for
            // one tree — and only when it is at least the guard's fraction of the pick.
            var above = picked.FindIndex(s => IsUnder(candidate.RelativePath, s.RelativePath));
            if (above >= 0)
            {
                // Example: a pick of 1000 bytes is replaced by a nested 800-byte directory at the
                // default 0.8, but not by a 799-byte one.
                if (candidate.TotalBytes >= picked[above].TotalBytes * refinement)
                    picked[above] = candidate;
            }
            else if (picked.Count < count)
            {
                // The cap applies only to new rows; a replacement keeps the count unchanged, so
                // ranked candidates past the cap can still refine an existing pick.
                picked.Add(candidate);
            }
        }
        // Replacements can lower a pick's bytes below later picks, so the list is re-sorted with
        // the same ordinal tie-break as the ranking.
        return picked
            .OrderByDescending(d => d.TotalBytes)
            .ThenBy(d => d.RelativePath, StringComparer.Ordinal)
            .ToList();
    }

    // Slash separators — the stored key form, independent of the host's separator.
    private static bool IsUnder(string path, string ancestor) =>
        path.Length > ancestor.Length
        && path[ancestor.Length] == '/'
        && path.StartsWith(ancestor, StringComparison.Ordinal);
}
