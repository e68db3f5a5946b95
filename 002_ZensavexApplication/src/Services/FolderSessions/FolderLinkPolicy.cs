namespace Zensavex.Application.Services.FolderSessions;

using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;

/// <summary>
/// Decides whether a symbolic link found in a session source is recreated. A link is
/// recreated only when its relative target stays inside the session root — by its path
/// components, by its full path, and after the file system resolves the path for containment.
/// Absolute targets and targets that cannot be represented are refused.
/// </summary>
internal static class FolderLinkPolicy
{
    // Both slashes separate path components on Windows; '/' elsewhere.
    private static readonly char[] TargetSeparators = OperatingSystem.IsWindows() ? ['/', '\\'] : ['/'];

    // Absolute links and rooted targets are refused outright.
    public static FolderLinkVerdict Classify(
        IFolderFileSystem fileSystem,
        string canonicalRoot,
        string linkFullPath,
        FolderObjectType kind,
        string target,
        FolderPathComparer sourceComparer)
    {
        // The link kind alone decides this case, before the target text is inspected.
        if (kind == FolderObjectType.Symlink && target.StartsWith('/'))
            return FolderLinkVerdict.Absolute;
        // A null character or the replacement character means the target cannot be written back as
        // a faithful path.
        if (string.IsNullOrEmpty(target) || target.Contains('\0') || target.Contains('\uFFFD'))
            return FolderLinkVerdict.NotRepresentable;
        if (Path.IsPathRooted(target))
            return FolderLinkVerdict.Absolute;

        // A relative target resolves from the link's own directory, so depth counts from there
        // rather than from the root.
        var parent = Path.GetDirectoryName(linkFullPath);
        if (parent is null || DepthBelow(canonicalRoot, parent) is not { } depth)
            return FolderLinkVerdict.NotRepresentable;

        // Syntactic: the target stays inside the session tree when its component walk never
        // rises above the root.
        if (!StaysUnderRoot(depth, target))
            return FolderLinkVerdict.EscapesRoot;

        var comparer = StringComparer.FromComparison(sourceComparer.Comparison);
        // Combine-then-GetFullPath catches escapes that the component walk treats differently, for
        // example separators the host would normalise.
        var recreated = Path.Combine(parent, target);
        string resolved;
        try { resolved = Path.GetFullPath(recreated); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return FolderLinkVerdict.NotRepresentable;
        }
        // The lexical resolution must stay under the root before the file system is asked to
        // resolve anything.
        if (!FolderSessionLayout.IsSameOrUnder(resolved, canonicalRoot, comparer))
            return FolderLinkVerdict.EscapesRoot;

        // Resolved through the file system: the containment check is repeated on the path
        // the file system reports.
        string actual;
        // This final check uses the file system's own resolution, so a component that is itself a
        // link out of the tree is refused here even when both string checks passed.
        try { actual = fileSystem.ResolveForContainment(recreated); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Any failure to resolve refuses the link rather than recreating it unchecked.
            return FolderLinkVerdict.NotRepresentable;
        }
        return FolderSessionLayout.IsSameOrUnder(actual, canonicalRoot, comparer)
            ? FolderLinkVerdict.Recreate
            : FolderLinkVerdict.EscapesRoot;
    }

    // Depth of a directory below the session root; null when it is outside the tree.
    private static int? DepthBelow(string canonicalRoot, string parent)
    {
        var relative = Path.GetRelativePath(canonicalRoot, parent);
        // Example: the link's directory is the root itself, so the target may not rise at all;
        // "../x" then escapes.
        if (relative == ".")
            return 0;
        // A rooted result means the two paths share no common base (for example on different
        // drives).
        if (Path.IsPathRooted(relative))
            return null;
        var depth = 0;
        foreach (var c in relative.Split(TargetSeparators))
        {
            switch (c)
            {
                case "" or ".":
                    break;
                case "..":
                    // Any "..", even one that a later name would cancel, puts the directory
                    // outside the tree.
                    return null;
                default:
                    depth++;
                    break;
            }
        }
        return depth;
    }

    // Component walk from a starting depth: separators split, "." is dropped, ".." rises.
    private static bool StaysUnderRoot(int depth, string target)
    {
        foreach (var c in target.Split(TargetSeparators))
        {
            switch (c)
            {
                case "" or ".":
                    break;
                case "..":
                    // Example: from depth 1, "../../a" first rises to 0, then below the root, so
                    // the link is refused even though it names a file later.
                    if (--depth < 0)
                        return false;
                    break;
                default:
                    depth++;
                    break;
            }
        }
        return true;
    }
}
