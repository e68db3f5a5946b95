using System;
using System.IO;

namespace Zensavex.App.Services;

/// <summary>
/// True when a workspace path is a live checkout, vs. a directory whose
/// contents something removed.
///
/// Git can still register a worktree in <c>.git/worktrees/&lt;name&gt;</c>
/// after it is deleted from disk. The checkout then shows up as an
/// <i>empty directory</i> or a missing path, but
/// <c>git worktree list --porcelain</c> still names it.
///
/// A live linked worktree has a <c>.git</c> <i>file</i> (not a directory)
/// whose <c>gitdir:</c> line points at its metadata directory. If that
/// directory is gone, the checkout is treated as not usable. This type only
/// answers the question; it deletes nothing.
/// </summary>
public static class CheckoutLiveness
{
    /// <summary>
    /// True for a path that is a live checkout: an existing directory that
    /// isn't a provably-broken linked worktree. A path it cannot establish
    /// either way is trusted, so a momentarily unreadable filesystem never
    /// drops a workspace.
    /// </summary>
    public static bool IsUsable(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Only a path that is a directory gets past this switch. A missing path or a plain file
        // fails, and an unreadable one passes.
        switch (Probe(path))
        {
            case Entry.Missing:
            case Entry.File:
                return false;

            case Entry.Unknown:
                return true;
        }

        var gitfile = Path.Combine(path, ".git");

        // When Probe reports File, the code goes on to read the .git file as a linked worktree
        // pointer.
        switch (Probe(gitfile))
        {
            // A main checkout carries a `.git` directory; an unreadable
            // `.git` entry is trusted.
            case Entry.Directory:
            case Entry.Unknown:
                return true;

            case Entry.Missing:
                return false;
        }

        string? gitdir;
        try
        {
            gitdir = ReadGitdirTarget(gitfile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The `.git` file itself is unreadable; give it the benefit of
            // the doubt rather than dropping a workspace on a transient error.
            return true;
        }

        // A .git file without a gitdir: first line is not proven broken, so it is trusted.
        if (gitdir is null)
            return true;

        // `gitdir:` lines may be relative to the checkout they sit in.
        var target = Path.IsPathRooted(gitdir)
            ? gitdir
            : Path.GetFullPath(Path.Combine(path, gitdir));

        // The target is the registration's own metadata directory; when it
        // is gone the worktree is stale.
        return Probe(target) != Entry.Missing;
    }

    private enum Entry { Missing, File, Directory, Unknown }

    private static Entry Probe(string path)
    {
        try
        {
            // Directory and file are told apart only by the Directory attribute. GetAttributes
            // throws when the path is absent.
            return (File.GetAttributes(path) & FileAttributes.Directory) == 0
                ? Entry.File
                : Entry.Directory;
        }
        catch (FileNotFoundException)
        {
            return Entry.Missing;
        }
        catch (DirectoryNotFoundException)
        {
            return Entry.Missing;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // An unreadable or malformed path is not proof of absence.
            return Entry.Unknown;
        }
    }

    /// <summary>
    /// The <c>gitdir:</c> target from a linked worktree's <c>.git</c> file,
    /// or null when the file is not that shape.
    /// </summary>
    private static string? ReadGitdirTarget(string gitfile)
    {
        using var reader = new StreamReader(gitfile);
        var first = reader.ReadLine();
        // Only the first line is read; anything after it is ignored.
        if (first is null || !first.StartsWith("gitdir:", StringComparison.Ordinal))
            return null;

        var target = first["gitdir:".Length..].Trim();
        return target.Length > 0 ? target : null;
    }
}
