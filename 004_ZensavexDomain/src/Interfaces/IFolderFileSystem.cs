using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// System.IO behind a seam, because everything above it is engine logic that
/// should be testable without touching a disk.
/// </summary>
public interface IFolderFileSystem
{
    /// <summary>
    /// Canonicalize and Lstat take full paths. Anchored work goes through OpenTree instead.
    /// </summary>
    string Canonicalize(string path);
    /// <summary>
    /// An lstat-style query reports on the link itself, not on its target.
    /// </summary>
    FolderEntryStat Lstat(string fullPath);
    Stream OpenForCopy(string fullPath);

    /// <summary>
    /// Same-folder replace: the target either keeps its name and wins, or
    /// keeps its content alongside the source's — never a half-built file.
    /// </summary>
    void ReplaceFile(string sourcePath, string targetPath);

    /// <summary>
    /// Deepest canonical form of a path that still exists. Everything below it
    /// is new; everything above it is already recorded.
    /// </summary>
    string ResolveForContainment(string fullPath);

    /// <summary>
    /// Opens a capture root anchored. Every path walk and final action tested
    /// in v005 (ADR 0098) becomes a method on the handle; the engine stops
    /// walking these roots by string.
    /// </summary>
    IFolderTree OpenTree(string canonicalRoot);

    /// <summary>
    /// Links rather than moves: git's index keeps the path as it is, so at
    /// promotion the capture's link and the repository's real directory cover
    /// the same files, each naming its own index, and every exit undoes the
    /// same three things (git#RepositoryLayoutSession).
    /// </summary>
    void CreateDirectoryLink(string linkPath, string targetPath);

    /// <summary>
    /// Returns a bool, so the caller learns whether a link was actually there to remove.
    /// </summary>
    bool RemoveDirectoryLink(string linkPath);
}
