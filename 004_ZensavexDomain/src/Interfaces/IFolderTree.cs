using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// An open directory tree with every walk and write anchored inside it (ADR 0098).
/// Dispose closes the handle; the path the caller opened need not still exist.
/// </summary>
public interface IFolderTree : IDisposable
{
    /// <summary>
    /// The canonical directory this handle anchors — the caller's open path after
    /// identity, not necessarily byte-for-byte the same string they passed in.
    /// </summary>
    string Root { get; }

    /// <summary>
    /// Inspects an entry by a path relative to Root, never by an absolute string.
    /// </summary>
    FolderEntryStat Inspect(string relativePath);

    /// <summary>
    /// Opens a file anchored in this tree, never through a caller string. When
    /// <paramref name="expected"/> is supplied, the open resolves to that exact
    /// file or fails — a link or a swapped parent where the reviewed file once
    /// stood cannot satisfy it (ADR 0095).
    /// </summary>
    Stream OpenRead(string relativePath, AnchoredIdentity? expected = null);

    /// <summary>
    /// Probes by actually writing, so the result reflects mounts, accounts and disk space, not mode
    /// bits.
    /// </summary>
    AnchoredWritability ProbeWritable(string relativeDirectory);

    /// <summary>
    /// Call this before ProbeDeletable, whose answer only means something when the capabilities
    /// allow it.
    /// </summary>
    FolderTreeCapabilities ProbeCapabilities();

    /// <summary>
    /// Only meaningful when the tree's capabilities say so.
    /// </summary>
    AnchoredWritability ProbeDeletable(string relativePath);

    /// <summary>
    /// The bool reports whether a directory was created. A null unixMode leaves the mode at its
    /// default.
    /// </summary>
    bool CreateDirectory(string relativePath, int? unixMode);

    /// <summary>
    /// Returns the stat of the written file, so callers can record its identity without a second
    /// inspect.
    /// </summary>
    FolderEntryStat WriteFile(string relativePath, Stream content, AnchoredWriteOptions options);

    /// <summary>
    /// tempName names a staging entry. DeleteTempIfPresent removes a leftover one with the same
    /// name.
    /// </summary>
    FolderEntryStat CreateSymlink(string relativePath, string target, AnchoredReplace replace, string tempName);

    /// <summary>
    /// Delete needs the expected identity, so a swapped entry at the same path is not removed.
    /// </summary>
    void Delete(string relativePath, AnchoredIdentity expected);

    /// <summary>
    /// Refuses a directory with contents. NotEmpty is the problem kind for that case.
    /// </summary>
    void DeleteEmptyDirectory(string relativePath);

    /// <summary>
    /// Takes the expected identity, like Delete, so only the reviewed file is renamed.
    /// </summary>
    void RenameCaseOnly(string fromRelativePath, string toRelativePath, AnchoredIdentity expected);

    /// <summary>
    /// Changes the execute bit only on the entry that matches the expected identity.
    /// </summary>
    void SetExecutable(string relativePath, bool executable, AnchoredIdentity expected);

    /// <summary>
    /// Returns whether a leftover temp entry was found and removed.
    /// </summary>
    bool DeleteTempIfPresent(string relativeDirectory, string tempName);
}
