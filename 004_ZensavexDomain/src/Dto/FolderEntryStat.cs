/*
 * Carries what a stat call learned about one filesystem entry, with Absent standing for a missing
 * entry and Exists telling the two apart by Kind alone.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Dto;

/// <summary>
/// What stat learns about one filesystem entry.
/// </summary>
public readonly record struct FolderEntryStat(
    FolderObjectType Kind,
    long Size,
    DateTime LastWriteUtc,
    int? UnixMode,
    ulong Device,
    ulong Inode,
    bool IsDirectoryLink,
    string? LinkTarget,
    bool IsReadOnly,
    bool IsImmutable,
    bool IsCloudPlaceholder)
{
    public uint LinkCount { get; init; }

    /// <summary>
    /// Kind None is what makes Exists false; LinkCount is not a positional field, so it stays 0
    /// here.
    /// </summary>
    public static FolderEntryStat Absent => new(
        FolderObjectType.None, 0, default, default, 0, 0,
        false, null, false, false, false);

    public bool Exists => Kind != FolderObjectType.None;
}
