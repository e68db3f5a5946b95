/*
 * Inspects, reads, probes, writes, links, deletes and renames entries beneath one directory tree.
 * Delete, RenameCaseOnly and SetExecutable each require the AnchoredIdentity the caller expects,
 * while OpenRead takes one only optionally. The tree is IDisposable, so callers dispose it when
 * done to release the held anchor.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces;

/// <summary>A held anchor on one root directory; every path is relative to <see cref="Root"/>.</summary>
public interface IFolderTree : IDisposable
{
    string Root { get; }

    FolderEntryStat Inspect(string relativePath);

    System.IO.Stream OpenRead(string relativePath, AnchoredIdentity? expected = null);

    /// <summary>
    /// The result uses AnchoredWritability, so a missing directory is reported as Missing, distinct
    /// from NotWritable.
    /// </summary>
    AnchoredWritability ProbeWritable(string relativeDirectory);

    FolderTreeCapabilities ProbeCapabilities();

    AnchoredWritability ProbeDeletable(string relativePath);

    bool CreateDirectory(string relativePath, int? unixMode);

    FolderEntryStat WriteFile(string relativePath, System.IO.Stream content, AnchoredWriteOptions options);

    FolderEntryStat CreateSymlink(string relativePath, string target, AnchoredReplace replace, string tempName);

    void Delete(string relativePath, AnchoredIdentity expected);

    void DeleteEmptyDirectory(string relativePath);

    void RenameCaseOnly(string fromRelativePath, string toRelativePath, AnchoredIdentity expected);

    void SetExecutable(string relativePath, bool executable, AnchoredIdentity expected);

    bool DeleteTempIfPresent(string relativeDirectory, string tempName);
}
