using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Walks a session's workspace into its snapshot list - the integration layer over
/// <see cref="FolderTreeWalker"/>, which carries every walk invariant (never follow links or
/// junctions, claim a directory before looking inside, ascending or re-cased name order, cloud
/// placeholders without recall, same volume only, sorted case-collision groups, an exact
/// accounting of what it saw).
/// </summary>
/// <remarks>
/// A directory that held nothing is parked as an empty directory; a directory that only
/// held an unsupported entry is not empty. A handful of reasons are specific to the walk:
/// names never brought back from Save state, special files, junctions, other volumes, cloud
/// placeholders, and a name that can't be read back exactly.
/// </remarks>
internal sealed class FolderSnapshotWalk
{
    /// <summary>The reason the reserved Git names give.</summary>
    internal const string ReservedReason =
        "Files and folders named like .git are never brought back to the original folder.";

    /// <summary>The reason special files give.</summary>
    internal const string SpecialReason =
        "This is a special file (a pipe, a socket or a device), which can't be brought back.";

    /// <summary>The reason junctions give.</summary>
    internal const string JunctionReason =
        "This is a junction, which can't be brought back. Use a symbolic link with a relative target instead.";

    /// <summary>The reason an entry on another volume gives.</summary>
    internal const string OtherVolumeReason =
        "This folder is on another drive or volume, so Zensavex doesn't look inside it.";

    /// <summary>The reason a cloud placeholder gives.</summary>
    internal const string PlaceholderReason =
        "This file's content isn't on this computer, so Zensavex can't compare it.";

    /// <summary>The reason an unaccountable entry gives.</summary>
    private const string UnaccountedMessage =
        "The session's workspace holds an entry Zensavex can't account for.";

    /// <summary>The reason a name the storage can't record gives.</summary>
    private const string UnkeyableMessage =
        "A file in the session has a name Zensavex can't read back exactly. " +
        "Rename it to see the session's loose changes.";

    /// <summary>Creates the walk from the snapshot rows a full walk produced.</summary>
    /// <param name="items">All entries other than the directories.</param>
    /// <param name="directories">The directories the walk claimed.</param>
    /// <param name="emptyDirectories">Directories that held nothing, in path order.</param>
    /// <param name="collisions">Keys of entries in case-collision groups.</param>
    /// <param name="comparer">The comparer the walk's set membership uses.</param>
    internal FolderSnapshotWalk(
        IReadOnlyList<FolderSnapshotItem> items,
        IReadOnlyList<FolderSnapshotItem> directories,
        IReadOnlyList<FolderSnapshotItem> emptyDirectories,
        IReadOnlyList<FolderPathKey> collisions,
        FolderPathComparer comparer)
    {
        this.Items = items;
        this.DirectoryList = directories;
        this.EmptyDirectories = emptyDirectories;
        this.Collisions = collisions;
        // The set uses the context comparer, so membership follows its case rules rather than
        // ordinal string equality.
        this.Directories = new HashSet<FolderPathKey>(directories.Select(d => d.Key), comparer);
    }

    /// <summary>All entries other than the directories, in walk order.</summary>
    public IReadOnlyList<FolderSnapshotItem> Items { get; }

    /// <summary>The directories the walk claimed, in path order.</summary>
    public IReadOnlyList<FolderSnapshotItem> DirectoryList { get; }

    /// <summary>The directories the walk claimed.</summary>
    public IReadOnlySet<FolderPathKey> Directories { get; }

    /// <summary>Directories that held nothing, in path order.</summary>
    public IReadOnlyList<FolderSnapshotItem> EmptyDirectories { get; }

    /// <summary>Keys of entries that live in case-collision groups.</summary>
    public IReadOnlyList<FolderPathKey> Collisions { get; }

    /// <summary>
    /// Builds the snapshot by walking the session's workspace once; repository roots and the
    /// context's exclusions are excluded from the walk, so they never enter the snapshot.
    /// </summary>
    /// <param name="fileSystem">The filesystem port.</param>
    /// <param name="context">The context fixed at creation.</param>
    /// <param name="cancellationToken">The operation's cancellation token.</param>
    /// <returns>The snapshot walk.</returns>
    /// <exception cref="OperationCanceledException">
    /// The token was cancelled; no snapshot is left behind.
    /// </exception>
    public static FolderSnapshotWalk Of(
        IFolderFileSystem fileSystem, FolderSnapshotContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(context);

        // Only repository roots go into this set, not the context exclusions, so the Excluded case
        // below can tell a nested repository from a plain exclusion.
        var exclusions = new HashSet<FolderPathKey>(
            context.RepositoryRoots.Select(r => r.Root), context.WorkspaceComparer);
        var options = new FolderWalkOptions(
            context.Location.WorkTree,
            [.. exclusions, .. context.Exclusions],
            context.WorkspaceComparer,
            context.Comparer);
        var items = new List<FolderSnapshotItem>();
        var directories = new List<FolderSnapshotItem>();
        var empty = new List<FolderSnapshotItem>();
        var collisions = new List<FolderPathKey>();
        var open = new Stack<OpenFolder>();
        foreach (FolderWalkEntry entry in FolderTreeWalker.Walk(fileSystem, options, cancellationToken))
        {
            if (entry.Kind == FolderWalkEntryKind.CaseCollision)
            {
                // Collision entries carry no row of their own; a colliding path that can't be
                // turned into a key is dropped from the collision list rather than failing the
                // walk.
                foreach (string path in entry.CollidingPaths ?? [])
                {
                    if (FolderPathKey.TryFrom(
                        path, out FolderPathKey key, out _))
                    {
                        collisions.Add(key);
                    }
                }

                // Collision markers skip Close and MarkHolding, so they never close a folder or
                // make one count as non-empty.
                continue;
            }

            // Closing before handling the entry relies on the walker's claim-before-contents
            // order: every open folder the next path is not under has already seen all its
            // contents, so its Holds flag is final.
            Close(open, entry.RelativePath, empty);
            switch (entry.Kind)
            {
                case FolderWalkEntryKind.Directory:
                    // Marking the parent before pushing matters: after the push, MarkHolding would
                    // flag the new folder instead of the one containing it.
                    MarkHolding(open);
                    FolderSnapshotItem folder = Item(entry, FolderObjectType.Directory, null);
                    directories.Add(folder);
                    open.Push(new OpenFolder(folder));
                    break;
                case FolderWalkEntryKind.File:
                    MarkHolding(open);
                    items.Add(Item(entry, entry.Stat.Kind, null));
                    break;
                case FolderWalkEntryKind.Link:
                    MarkHolding(open);
                    // A link entry whose stat kind isn't SymbolicLink is treated as a junction and
                    // keeps that reported kind with the junction reason, so IsTracked is false for
                    // it.
                    items.Add(entry.Stat.Kind == FolderObjectType.Symlink
                        ? Item(entry, FolderObjectType.Symlink, null)
                        : Item(entry, entry.Stat.Kind, JunctionReason));
                    break;
                // Context exclusions other than repository roots leave the parent looking empty if
                // nothing else is inside, so it is parked as an empty directory.
                case FolderWalkEntryKind.Excluded:
                    // A nested repository root keeps its parent non-empty.
                    if (exclusions.Contains(entry.Key))
                    {
                        MarkHolding(open);
                    }

                    break;
                case FolderWalkEntryKind.ReservedGitEntry:
                    MarkHolding(open);
                    items.Add(Item(entry, KindOf(entry.Stat.Kind), ReservedReason));
                    break;
                case FolderWalkEntryKind.Special:
                    MarkHolding(open);
                    items.Add(Item(entry, FolderObjectType.Other, SpecialReason));
                    break;
                case FolderWalkEntryKind.OtherVolume:
                    MarkHolding(open);
                    items.Add(Item(entry, FolderObjectType.Directory, OtherVolumeReason));
                    break;
                case FolderWalkEntryKind.CloudPlaceholder:
                    MarkHolding(open);
                    items.Add(Item(entry, KindOf(entry.Stat.Kind), PlaceholderReason));
                    break;
                case FolderWalkEntryKind.NameNotPortable:
                    // The root's own name can't be replaced by a row, so an unreadable root name
                    // fails the whole walk rather than producing a snapshot without it.
                    if (entry.Key.IsRoot)
                    {
                        throw new InvalidOperationException(UnkeyableMessage);
                    }

                    MarkHolding(open);
                    items.Add(Item(
                        entry,
                        KindOf(LstatKind(fileSystem, entry.FullPath)),
                        entry.Detail ?? UnkeyableMessage));
                    break;
                default:
                    throw new InvalidOperationException(UnaccountedMessage);
            }
        }

        // Whatever is still open closes at the end of the walk.
        Close(open, null, empty);
        return new FolderSnapshotWalk(items, directories, empty, collisions, context.Comparer);
    }

    /// <summary>
    /// The drift-check signature over exactly this walk's facts: the baseline id, every
    /// item's path, kind, size, last-write time, link target and reason, the claimed
    /// directories, the empty directories and the case-collision paths, hashed in walk order.
    /// The UTF-8 strings are hashed once per chunk rather than copied whole onto a heap that
    /// already holds the snapshot.
    /// </summary>
    /// <param name="context">The context that produced the walk.</param>
    /// <returns>The lowercase hex signature.</returns>
    public string Signature(FolderSnapshotContext context)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        var text = new System.Text.StringBuilder();
        void Flush()
        {
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(text.ToString()));
            text.Clear();
        }

        // Every field is followed by a NUL and every record ends with a newline, so adjacent
        // values can't run together into the same text; for example path "a" size 12 stays
        // distinct from path "a1" size 2.
        text.Append("baseline\0").Append(context.BaselineCommit.Value).Append('\n');
        foreach (FolderSnapshotItem item in this.Items)
        {
            // A null LinkTarget or reason appends nothing, so null and an empty string hash alike.
            text.Append("i\0").Append(item.RelativePath).Append('\0')
                .Append((int)item.Type).Append('\0').Append(item.Size).Append('\0')
                .Append(item.LastWriteUtc.Ticks).Append('\0').Append(item.LinkTarget).Append('\0')
                .Append(item.UnsupportedReason).Append('\n');
            // Text is flushed once it passes 64 KiB, so the builder holds about one chunk plus one
            // record rather than the whole snapshot's text.
            if (text.Length > Chunk)
            {
                Flush();
            }
        }

        foreach (FolderSnapshotItem folder in this.DirectoryList)
        {
            text.Append("d\0").Append(folder.RelativePath).Append('\n');
            if (text.Length > Chunk)
            {
                Flush();
            }
        }

        // Empty-directory and collision lines are not checked against the chunk size; they wait
        // for the final flush.
        foreach (FolderSnapshotItem folder in this.EmptyDirectories)
        {
            text.Append("e\0").Append(folder.RelativePath).Append('\n');
        }

        foreach (FolderPathKey collision in this.Collisions)
        {
            text.Append("c\0").Append(collision.Value).Append('\n');
        }

        // The final flush also sends any text left under the chunk size, and for an empty walk
        // that is just the baseline line.
        Flush();
        // SHA-256 gives 32 bytes, so the result is always 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>The bytes of text hashed per chunk.</summary>
    private const int Chunk = 64 * 1024;

    /// <summary>Builds a snapshot row from a walked entry and an object type.</summary>
    /// <param name="entry">The walked entry.</param>
    /// <param name="type">The row's object type.</param>
    /// <param name="unsupportedReason">The reason the row can't be tracked; otherwise null.</param>
    /// <returns>The snapshot row.</returns>
    private static FolderSnapshotItem Item(
        FolderWalkEntry entry, FolderObjectType type, string? unsupportedReason) =>
        new(
            entry.RelativePath,
            FolderSnapshotContext.GitPathOf(entry.RelativePath),
            entry.Key,
            type,
            type is FolderObjectType.File or FolderObjectType.ExecutableFile ? entry.Stat.Size : 0,
            entry.Stat.LastWriteUtc,
            type is FolderObjectType.Symlink or FolderObjectType.Junction
                ? entry.Stat.LinkTarget
                : null,
            unsupportedReason);

    /// <summary>Maps an unclassified kind to one a snapshot row can carry.</summary>
    /// <param name="kind">The reported kind.</param>
    /// <returns>The row's kind.</returns>
    private static FolderObjectType KindOf(FolderObjectType kind) =>
        kind == FolderObjectType.Other ? FolderObjectType.Other : kind;

    /// <summary>Lstats a path for the kind a name-failure row reports, or Other if it can't be.</summary>
    /// <param name="fileSystem">The filesystem port.</param>
    /// <param name="fullPath">The path's full path.</param>
    /// <returns>The kind, or Other when the entry can't be described.</returns>
    private static FolderObjectType LstatKind(IFolderFileSystem fileSystem, string fullPath)
    {
        try
        {
            return fileSystem.Lstat(fullPath).Kind;
        }
        catch (Exception caught) when (caught is IOException or
            UnauthorizedAccessException or ArgumentException)
        {
            return FolderObjectType.Other;
        }
    }

    /// <summary>Marks the folder on top of the open stack as holding something.</summary>
    /// <param name="open">The open directories, outermost first below the top.</param>
    private static void MarkHolding(Stack<OpenFolder> open)
    {
        // At the workspace root nothing is open yet, so top-level entries mark nothing.
        if (open.Count > 0)
        {
            open.Peek().Holds = true;
        }
    }

    /// <summary>Closes the open folders the next path stops being inside of.</summary>
    /// <param name="open">The open directories, outermost first below the top.</param>
    /// <param name="nextRelativePath">The next entry's path; null at the end of the walk.</param>
    /// <param name="empty">The empty directories, in path order.</param>
    private static void Close(Stack<OpenFolder> open, string? nextRelativePath, List<FolderSnapshotItem> empty)
    {
        // The trailing slash keeps a sibling such as "ab" from counting as inside "a"; the
        // comparison is ordinal because relative paths are exact walk output.
        while (open.Count > 0 &&
            (nextRelativePath is null ||
             !nextRelativePath.StartsWith(
                 open.Peek().Folder.RelativePath + "/", StringComparison.Ordinal)))
        {
            OpenFolder folder = open.Pop();
            // A folder holding only a subfolder is not empty, since pushing the subfolder marked
            // it first; a folder holding only an empty subfolder therefore isn't parked, only the
            // innermost one is.
            if (!folder.Holds)
            {
                empty.Add(folder.Folder);
            }
        }
    }

    /// <summary>One open directory, waiting to learn whether anything is inside of it.</summary>
    private sealed class OpenFolder
    {
        public OpenFolder(FolderSnapshotItem folder) => this.Folder = folder;

        /// <summary>The directory's row.</summary>
        public FolderSnapshotItem Folder { get; }

        /// <summary>Whether anything came out inside this directory.</summary>
        public bool Holds { get; set; }
    }
}
