/*
 * Identifies a folder change by its owner (repository id plus root) and path, and records that
 * change's before and after type, mode, blob and size, plus its conflict and apply state. The
 * key's comparer matches repository ids exactly and hands root and path matching to the supplied
 * FolderPathComparer.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Dto;

public readonly record struct FolderChangeKey(FolderChangeOwner Owner, FolderPathKey Path) {
    /// <summary>
    /// Compares repository ids exactly, and owner roots and paths with the given
    /// path comparer.
    /// </summary>
    public static IEqualityComparer<FolderChangeKey> Comparer(FolderPathComparer paths) => new KeyComparer(paths);

    /// <summary>
    /// Both parts must match, so equal roots under different repository ids are different owners.
    /// </summary>
    internal static bool SameOwner(FolderChangeOwner a, FolderChangeOwner b, FolderPathComparer paths)
        => a.RepositoryId == b.RepositoryId && paths.Equals(a.Root, b.Root);

    private sealed class KeyComparer(FolderPathComparer paths)
        : IEqualityComparer<FolderChangeKey> {
        public bool Equals(FolderChangeKey x, FolderChangeKey y)
            => SameOwner(x.Owner, y.Owner, paths) && paths.Equals(x.Path, y.Path);

        /// <summary>
        /// Root and path are hashed through the same comparer that Equals uses, so keys it treats
        /// as equal get equal hashes in dictionaries and sets.
        /// </summary>
        public int GetHashCode(FolderChangeKey key)
            => HashCode.Combine(
                key.Owner.RepositoryId,
                paths.GetHashCode(key.Owner.Root),
                paths.GetHashCode(key.Path));
    }
}

/// <summary>
/// Default record equality compares every field with default comparers, so group changes by
/// location with FolderChangeKey.Comparer instead.
/// </summary>
public sealed record FolderChange(
    FolderChangeKey Key,
    FolderTransferMode Transfer,
    string RelativePath,
    string OwnerRelativePath,
    string? OriginalRelativePath,
    string? OriginalOwnerRelativePath,
    FolderChangeKind Kind,
    FolderObjectType OldType,
    FolderObjectType NewType,
    string? OldMode,
    string? NewMode,
    string? OldBlobId,
    string? NewBlobId,
    long? OldSize,
    long? NewSize,
    int? Similarity,
    bool IsCaseOnlyRename,
    bool IsUntracked,
    FolderPathKey? DependsOn,
    FolderChangeConflict Conflict,
    string? ConflictReason,
    bool CanForce,
    FolderChangeApplyState Apply,
    string? UnsupportedReason) {
    /// <summary>
    /// A change is selectable exactly when no reason marks it as unsupported.
    /// </summary>
    public bool IsSelectable => UnsupportedReason is null;
}
