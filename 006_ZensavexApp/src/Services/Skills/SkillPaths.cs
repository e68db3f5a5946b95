using Zensavex.Application.Services;

namespace Zensavex.App.Services.Skills;

/// <summary>
/// Path rules shared by skill discovery, the MCP reader and the git layout probe: one comparer for
/// the platform's file system, a canonical form with links resolved, a segment-aware "is under",
/// and a link read that never throws.
/// </summary>
internal static class SkillPaths
{
    private const int MaxLinkDepth = 40;

    /// <summary>Ignores case where the file system usually does (Windows, macOS).</summary>
    public static StringComparer Comparer => RepositoryHelpers.PathComparer;

    /// <summary>
    /// The full path with every link along it resolved and no trailing separator, so two spellings
    /// of one folder compare equal. A part that can't be resolved is kept as written.
    /// </summary>
    public static string Canonicalize(string path) => Canonicalize(path, 0);

    private static string Canonicalize(string path, int depth)
    {
        string full;
        try
        {
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception)
        {
            return path;
        }

        var root = Path.GetPathRoot(full) ?? string.Empty;
        var current = root;
        var parts = full[root.Length..].Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var next = Path.Combine(current, part);
            if (depth < MaxLinkDepth && TryReadLink(next) is { } target)
            {
                // A relative target is relative to the folder that holds the link.
                var absolute = Path.IsPathRooted(target) ? target : Path.Combine(current, target);
                next = Canonicalize(absolute, depth + 1);
            }
            current = next;
        }

        return Path.TrimEndingDirectorySeparator(current);
    }

    /// <summary>
    /// <c>true</c> when <paramref name="path"/> is <paramref name="folder"/> itself or anything under it
    /// (<c>skills-archive</c> is not under <c>skills</c>).
    /// </summary>
    public static bool IsUnder(string path, string folder) => SkillRemovalPolicy.IsUnder(path, folder);

    /// <summary>The link's target as stored, or <c>null</c> when the entry is no link or can't be read.</summary>
    public static string? TryReadLink(string path)
    {
        try
        {
            return new FileInfo(path).LinkTarget;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
