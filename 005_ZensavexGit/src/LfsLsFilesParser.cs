using Zensavex.Domain.Dto;

namespace Zensavex.Git;

/// <summary>
/// Parses `git lfs ls-files` output; the rules for each row are in the remarks.
/// </summary>
public static class LfsLsFilesParser
{
    /// <summary>
    /// Parses <c>--long --all</c> output into tracked file rows.
    /// </summary>
    /// <remarks>
    /// Format is <c>oid status path</c>. <c>-</c> means only the pointer is present; <c>*</c> means
    /// the object is held locally. Both are still listed. Blank and qualifier-only lines are skipped
    /// so malformed stdout cannot create an empty row.
    /// </remarks>
    public static IReadOnlyList<LfsTrackedFile> Parse(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return [];
        }

        var list = new List<LfsTrackedFile>();
        foreach (var raw in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = raw.TrimEnd('\r');
            if (trimmed.Length == 0)
            {
                continue;
            }

            // oid is \S+; status is the next non-space token; path is everything else (so
            // paths with spaces survive intact). Anything not matching is skipped safely.
            var firstSpace = trimmed.IndexOf(' ');
            // A line that starts with a space, or has none, has no oid and is dropped.
            if (firstSpace <= 0)
            {
                continue;
            }

            var oid = trimmed[..firstSpace];
            var rest = trimmed[(firstSpace + 1)..].TrimStart();
            // Fewer than two characters means there is a status but no path.
            if (rest.Length < 2)
            {
                continue;
            }

            // Exactly one status char, then any separating spaces before the path.
            var status = rest[0];
            var path = rest[1..].TrimStart();
            if (path.Length > 0)
            {
                list.Add(new LfsTrackedFile(oid, status, path));
            }
        }

        return list;
    }
}
