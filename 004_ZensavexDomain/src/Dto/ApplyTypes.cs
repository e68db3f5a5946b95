using Zensavex.Domain.Validation;

namespace Zensavex.Domain.Dto;

// File-identity primitives and the anchored-write options bag.

/// <summary>
/// Identity of a folder entry: device, inode, size and last write time. Two records that
/// name the same <see cref="Device"/>/<see cref="Inode"/> with the same size and write time
/// are treated as the same file-tree node.
/// </summary>
public readonly record struct AnchoredIdentity(ulong Device, ulong Inode, long Size, DateTime LastWriteUtc)
{
    /// <summary>
    /// Size and write time are copied along with device and inode, so a rewrite in place of the
    /// same inode no longer matches.
    /// </summary>
    public static AnchoredIdentity Of(FolderEntryStat entry) =>
        new(entry.Device, entry.Inode, entry.Size, entry.LastWriteUtc);

    /// <summary>
    /// True when <paramref name="entry"/> exists and has the same filesystem identity.
    /// </summary>
    public bool Matches(FolderEntryStat entry) => entry.Exists && this == Of(entry);
};

/// <summary>
/// Replace precondition for an anchored write: either the target must not exist yet, or it
/// must still be the captured node.
/// </summary>
public sealed record AnchoredReplace(bool MustNotExist, AnchoredIdentity? Expected)
{
    /// <summary>A create: the target must not already exist.</summary>
    public static AnchoredReplace CreateNew { get; } = new(true, null);

    /// <summary>A replace of a known target: the target must still be the captured node, and exist.</summary>
    public static AnchoredReplace Existing(AnchoredIdentity expected) => new(false, expected);
};

/// <summary>
/// Options for an anchored file write: the replace precondition, an optional Unix mode, the
/// expected content SHA-256, and an optional temp name.
/// </summary>
public sealed record AnchoredWriteOptions(
    AnchoredReplace Replace,
    int? UnixMode,
    string? ExpectedContentSha256,
    string? TempName)
{
    /// <summary>
    /// Prefix for service-owned temporary names, generated as
    /// <c>.zensavex-apply-{applyId:N}-{opId}</c>. <c>IsTempName</c> here is the loose shape test.
    /// </summary>
    public const string TempNamePrefix = ".zensavex-apply-";

    /// <summary>
    /// The service-owned temp name for operation <paramref name="opId"/> of apply
    /// <paramref name="applyId"/>: <c>.zensavex-apply-{applyId:N}-{opId}</c>.
    /// </summary>
    public static string TempNameFor(Guid applyId, int opId)
    {
        // A negative opId is rejected because its minus sign would add an extra '-' to the name.
        // Example: applyId with N format gives 32 hex digits and no dashes, then opId 3 yields
        // ".zensavex-apply-<32 hex>-3".
        ArgumentOutOfRangeException.ThrowIfNegative(opId);
        // Invariant formatting keeps the digits of opId independent of the current culture.
        return FormattableString.Invariant($"{TempNamePrefix}{applyId:N}-{opId}");
    }

    /// <summary>
    /// Shape test for a service-owned temp name: the fixed prefix followed by one path
    /// component that passes the folder path rules. Deliberately stricter than
    /// "non-empty suffix": a traversal or path-shaped suffix is never a temp name,
    /// so staging writes into the parent can't be retargeted out of the worktree by naming a
    /// temp like "{prefix}../escaped.txt".
    /// </summary>
    public static bool IsTempName(string name) =>
        name is not null
        && name.Length > TempNamePrefix.Length
        && name.StartsWith(TempNamePrefix, StringComparison.Ordinal)
        && !name.Contains('/')
        && FolderPathRules.Validate(name, windowsLike: true) is null;
}
