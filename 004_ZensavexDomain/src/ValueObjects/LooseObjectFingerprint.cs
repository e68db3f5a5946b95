/*
 * Immutable record of a filesystem object's type, size, hash, mode and link target; Absent is the
 * None-typed placeholder.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.ValueObjects;

public sealed record LooseObjectFingerprint(
    FolderObjectType Type,
    long Size,
    string? Sha256,
    int? UnixMode,
    string? LinkTarget)
{
    public static readonly LooseObjectFingerprint Absent = new(
        FolderObjectType.None, 0, null, null, null);

    public bool IsAbsent => Type == FolderObjectType.None;
}
