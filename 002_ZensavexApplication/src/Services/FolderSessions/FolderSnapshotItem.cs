using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>One entry of a folder session's snapshot.</summary>
/// <param name="RelativePath">The workspace path relative to the workspace, slash separated.</param>
/// <param name="GitPath">The same path escaped for Git.</param>
/// <param name="Key">The path's identity key.</param>
/// <param name="Type">The entry's kind.</param>
/// <param name="Size">The file's size in bytes; zero for anything that isn't a file.</param>
/// <param name="LastWriteUtc">UTC time of the entry's last write.</param>
/// <param name="LinkTarget">A symbolic link's stored target; otherwise null.</param>
/// <param name="UnsupportedReason">
/// Why the entry can't be brought back; otherwise null.
/// </param>
internal sealed record FolderSnapshotItem(
    string RelativePath,
    string GitPath,
    FolderPathKey Key,
    FolderObjectType Type,
    long Size,
    DateTime LastWriteUtc,
    string? LinkTarget,
    string? UnsupportedReason)
{
    /// <summary>
    /// Whether Zensavex can bring this entry back from Save state and whether a live drift on it is
    /// worth quoting.
    /// </summary>
    public bool IsTracked =>
        UnsupportedReason is null && this.Type is FolderObjectType.File
            or FolderObjectType.ExecutableFile or FolderObjectType.Symlink;
}
