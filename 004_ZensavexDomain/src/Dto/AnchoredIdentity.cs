namespace Zensavex.Domain.Dto;

/// <summary>
/// The file an anchored write expects to find at a path: what lets a write refuse
/// one that appeared or moved after its caller read the file, instead of silently
/// replacing it.
/// </summary>
/// <remarks>
/// It is the volume, the inode, the size and the write time a folder entry reports by
/// its own path, so checking it costs no file read. A file's name is no longer a claim
/// about the file at it: on NTFS the name is what changed — anything can take over a
/// file's path with a rename.
/// </remarks>
public readonly record struct AnchoredIdentity(
    ulong Device,
    ulong Inode,
    long Size,
    DateTime LastWriteUtc)
{
    /// <summary>The identity the folder entry names right now.</summary>
    public static AnchoredIdentity Of(FolderEntryStat entry) =>
        new(entry.Device, entry.Inode, entry.Size, entry.LastWriteUtc);

    /// <summary>Whether the folder entry names the same file this identity does.</summary>
    public bool Matches(FolderEntryStat entry) => entry.Exists && this == Of(entry);
}

/// <summary>What an anchored write expects to find at its path.</summary>
/// <remarks>
/// At least one expectation holds any time the write runs, so no write is at some point
/// free to satisfy "is there a file here?" both ways. <see cref="CreateNew"/> expects
/// <em>nothing</em> there — the filesystem swaps that file in only if the entry still
/// does not exist when it renames, so of any number of writers and the files created in
/// the same moment behind them's back, exactly one gets through.
/// </remarks>
public sealed record AnchoredReplace(bool MustNotExist, AnchoredIdentity? Expected)
{
    /// <summary>Expects nothing to exist at the path — a first write.</summary>
    public static AnchoredReplace CreateNew { get; } = new(MustNotExist: true, Expected: null);

    /// <summary>Expects the folder entry to still name <paramref name="expected"/>.</summary>
    public static AnchoredReplace Existing(AnchoredIdentity expected) =>
        new(MustNotExist: false, Expected: expected);
}
