using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Path resolution and file access for folder sessions; the links a caller sees are not followed
/// unless a method says so.
/// </summary>
public interface IFolderFileSystem
{
    /// <summary>Resolves <paramref name="path"/> through every symlink and platform alias it can,
    /// returning an absolute canonical path. Throws <see cref="System.IO.DirectoryNotFoundException"/>
    /// when the path does not exist — a line root that has gone away is a findable condition the
    /// caller turns into <b>RootMissing</b>, not an error to recover from.</summary>
    string Canonicalize(string path);

    /// <summary>Metadata for <paramref name="fullPath"/> as-is, links not followed.</summary>
    FolderEntryStat Lstat(string fullPath);

    /// <summary>Open an inspected non-link FILE for reading. Opening may follow the final component on a
    /// link that appeared since the inspection — the caller checks <see cref="FolderEntryStat.ObjectType"/>
    /// before calling and must re-check the returned identity, which is how such a substitution is caught.</summary>
    System.IO.Stream OpenForCopy(string fullPath);

    /// <summary>Atomically replace <paramref name="targetPath"/> with <paramref name="sourcePath"/>.</summary>
    void ReplaceFile(string sourcePath, string targetPath);

    /// <summary>Resolves <paramref name="fullPath"/> through the symlinks of its EXISTING components only (the final
    /// component may be absent or be a dangling link) and return the absolute result with the not-yet-existing
    /// remainder normalised back on. The login side's outage resolver (ADR-0129): a destination that does not
    /// exist yet, or whose provisioner has not been started, must still be able to match an ancestor of the recorded allowlist
    /// by its resolved identity — the resolved prefix identifies the place exactly as well as the fully-resolved
    /// path would, and it stays stable when the only thing moving underfoot is the provisioner creating it. Never
    /// throws for a missing tail; an unresolvable tail is returned unresolved rather than refused, because the
    /// caller's only question is "which root is this under?".</summary>
    string ResolveForContainment(string fullPath);

    /// <summary>
    /// Opens a held anchor on <paramref name="canonicalRoot"/> without re-selecting its anchor, so the root the pipeline enumerates is
    /// the same directory it is observing once the root has been replaced.
    /// </summary>
    IFolderTree OpenTree(string canonicalRoot);
}
