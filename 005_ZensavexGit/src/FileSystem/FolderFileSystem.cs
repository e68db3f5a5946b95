/*
 * Provides path canonicalisation, no-follow metadata reads, no-follow file opening, file
 * replacement and directory-link management for absolute working-tree paths. Each public entry
 * first checks and trims its path through PrepareFullPath, then picks a platform branch from
 * either the resolved _abi or OperatingSystem.IsWindows. Native failures arrive as
 * NoFollowViolationException and are mapped to FileNotFoundException, UnauthorizedAccessException
 * or IOException. Containment resolution has two strategies: Unix walks components one by one
 * through Lstat, while Windows repeatedly canonicalises the longest existing ancestor. Both stop
 * after MaxLinkHops links.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Git.Native;
using static Zensavex.Git.Native.NoFollowNative;

namespace Zensavex.Git.FileSystem;

/// <summary>
/// Filesystem access for a working-tree folder, performed without following symbolic links or reparse points, so that a crafted
/// link cannot redirect the access. Platform details are left to <see cref="NoFollowNative"/>.
/// </summary>
public sealed class FolderFileSystem : IFolderFileSystem
{
    /// <summary>
    /// Buffer size for copy streams, 1 &lt;&lt; 20 = 1,048,576 bytes.
    /// </summary>
    private const int CopyBufferSize = 1 << 20;
    /// <summary>
    /// Link limit shared by ResolveAsTheKernelDoes (more than 32 links throws) and
    /// ResolveLexicallyFirst (33 ResolveOnce rounds).
    /// </summary>
    private const int MaxLinkHops = 32;
    /// <summary>
    /// UnixEntry tests this flag together with SystemImmutable against the raw Unix flags to set
    /// the immutable field.
    /// </summary>
    private const uint UserImmutable = 0x2u;
    private const uint SystemImmutable = 0x20000u;
    /// <summary>
    /// UnixEntry tests this against the raw Unix flags for the entry's last field, which
    /// WindowsEntry fills from the offline and recall attributes.
    /// </summary>
    private const uint Dataless = 0x40000000u;
    /// <summary>
    /// Attribute bits with no named FileAttributes member, cast so WindowsEntry can test them
    /// beside FileAttributes.Offline.
    /// </summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// <summary>
    /// Chooses Windows or Unix metadata decoding in Lstat and is passed to FolderTree; when
    /// Unknown, both Lstat and OpenTree throw before touching the filesystem.
    /// </summary>
    private readonly NativeFileAbi _abi;

    /// <summary>Creates a folder filesystem for the file ABI of the running platform.</summary>
    public FolderFileSystem()
        : this(CurrentAbi)
    {
    }

    /// <summary>Creates a folder filesystem with the file abi already resolved.</summary>
    internal FolderFileSystem(NativeFileAbi abi)
    {
        _abi = abi;
    }

    /// <summary>
    /// Passed unchanged to FolderTree.Open and not read anywhere else in this class.
    /// </summary>
    internal bool? RenameWithoutReplacingOverride { get; init; }

    /// <inheritdoc />
    public string Canonicalize(string path)
    {
        var full = PrepareFullPath(path);
        try
        {
            return CanonicalizeCore(full);
        }
        catch (NoFollowViolationException violation)
        {
            throw Translate(violation);
        }
    }

    /// <inheritdoc />
    public FolderEntryStat Lstat(string fullPath)
    {
        var full = PrepareFullPath(fullPath);
        // The layout is checked before the try, so an unknown ABI surfaces as the UnknownLayout
        // exception rather than a translated native error.
        if (_abi == NativeFileAbi.Unknown) throw UnknownLayout();
        try
        {
            return _abi == NativeFileAbi.Windows ? LstatWindows(full) : LstatUnix(full);
        }
        catch (NoFollowViolationException violation)
        {
            throw Translate(violation);
        }
    }

    /// <inheritdoc />
    public Stream OpenForCopy(string fullPath)
    {
        // The returned FileStream wraps the native handle read-only, buffered with CopyBufferSize.
        var full = PrepareFullPath(fullPath);
        try
        {
            // Opened with O_NOFOLLOW, so a link put where the file was is refused, never read through.
            return new FileStream(_abi == NativeFileAbi.Windows
                ? NoFollowNative.OpenWindows(Path.GetFullPath(full), directory: false)
                : NoFollowNative.Own(NoFollowNative.Open(full, NoFollowNative.NoFollow | NoFollowNative.CloseOnExec)),
                FileAccess.Read, CopyBufferSize);
        }
        catch (NoFollowViolationException violation)
        {
            throw Translate(violation);
        }
    }

    /// <inheritdoc />
    public void ReplaceFile(string sourcePath, string targetPath)
    {
        var source = PrepareFullPath(sourcePath);
        var target = PrepareFullPath(targetPath);

        if (OperatingSystem.IsWindows())
        {
            try
            {
                var sourceFull = Path.GetFullPath(source);
                var targetFull = Path.GetFullPath(target);
                // A false result falls through to File.Move below, so Windows gets a second,
                // ordinary attempt; other platforms only ever use File.Move.
                if (NoFollowNative.TryReplaceWithPosixSemantics(sourceFull, targetFull)) return;
            }
            catch (NoFollowViolationException e)
            {
                throw TranslateReplace(e);
            }
        }

        File.Move(source, target, overwrite: true);
    }

    private static Exception TranslateReplace(NoFollowViolationException violation)
    {
        if (NoFollowNative.IsNotFoundError(violation.Error))
        {
            return new FileNotFoundException("The file to move does not exist.", violation);
        }

        if (NoFollowNative.IsAccessDeniedError(violation.Error))
        {
            return new UnauthorizedAccessException("Access to the path was denied.", violation);
        }

        // Maps a native code into a Win32-style HRESULT, e.g. Error 32 gives 0x80070000 | 0x20 =
        // 0x80070020; when Error is 0 the exception's own HResult is kept.
        var code = violation.Error == 0 ? violation.HResult : unchecked((int)0x80070000) | (violation.Error & 0xFFFF);
        return new IOException("Zensavex could not replace a file.", code);
    }

    /// <inheritdoc />
    public string ResolveForContainment(string fullPath)
    {
        var full = PrepareFullPath(fullPath);
        // Windows resolves by canonicalising existing ancestors; other platforms walk the path
        // component by component, the way the kernel does.
        return OperatingSystem.IsWindows() ? ResolveLexicallyFirst(full) : ResolveAsTheKernelDoes(full);
    }

    /// <summary>
    /// Resolves component by component the way <c>realpath(3)</c> does, following symbolic links; the part of the path
    /// that does not exist yet is appended without resolution.
    /// </summary>
    private string ResolveAsTheKernelDoes(string path)
    {
        var root = Path.GetPathRoot(path) ?? throw Unresolvable();
        var rootCanonical = CanonicalizeOrThrow(root);
        var location = rootCanonical;
        var pending = new Stack<string>();
        // Only the part after the root is split, so the walk starts at the canonical root; for
        // "/a/b" the components are "a" and "b".
        PushComponents(pending, path[root.Length..]);

        int hops = 0;
        while (pending.Count > 0)
        {
            var name = pending.Pop();
            // "a/./b" names the same path as "a/b"
            if (name is "" or ".") continue;
            if (name == "..")
            {
                // At the root GetDirectoryName returns null and location stays put, so "/.."
                // resolves to "/".
                var parent = Path.GetDirectoryName(location);
                if (parent is not null) location = parent;
                continue;
            }

            // following is built from the directory that holds the link, so a relative link target
            // pushed below resolves against that directory, as a kernel lookup would.
            var following = Path.Combine(location, name);
            var entry = Lstat(following);
            switch (entry.Kind)
            {
                case FolderObjectType.Symlink:
                    if (++hops > MaxLinkHops) throw TooManyLinks();
                    if (string.IsNullOrEmpty(entry.LinkTarget)) throw Unresolvable();
                    PushComponents(pending, entry.LinkTarget);
                    // An absolute target restarts from the canonical root; the leading "" that
                    // Split gives for "/x" is skipped at the top of the loop.
                    if (Path.IsPathRooted(entry.LinkTarget)) location = rootCanonical;
                    continue;
                default:
                    // The first missing component ends the walk, and the remaining components are
                    // appended lexically without further link checks.
                    if (!entry.Exists)
                        return BuildNotYetExisting(name, pending, location);
                    location = following;
                    continue;
            }
        }

        // A final canonicalisation of the fully walked location also normalises any prefix that
        // Lstat alone did not resolve.
        return CanonicalizeOrThrow(location);
    }

    /// <summary>
    /// Pushes the components of a path so that the first component is popped first.
    /// </summary>
    private static void PushComponents(Stack<string> pending, string path)
    {
        // Splitting only on '/' fits the Unix-only caller; for "a/../b" the stack becomes a, .., b
        // from the top, so "a" is handled first.
        var parts = path.Split('/');
        for (var i = parts.Length - 1; i >= 0; i--) pending.Push(parts[i]);
    }

    private static string CanonicalizeOrThrow(string full)
    {
        try
        {
            return CanonicalizeCore(full);
        }
        catch (NoFollowViolationException violation)
        {
            throw Translate(violation);
        }
    }

    /// <summary>
    /// Resolves on Windows by canonicalising the longest existing ancestor of the path, following links one hop at a time.
    /// </summary>
    private string ResolveLexicallyFirst(string path)
    {
        var location = Path.GetFullPath(path);
        // hop runs from 0 to MaxLinkHops inclusive, giving 33 rounds; each round either finishes
        // or follows exactly one link.
        for (var hop = 0; hop <= MaxLinkHops; hop++)
        {
            var relinked = ResolveOnce(location, out var rejoined);
            if (relinked is not null) return relinked;
            // A null result guarantees ResolveOnce has set the out value, so the null-forgiving
            // operator holds.
            location = rejoined!;
        }

        throw TooManyLinks();
    }

    /// <summary>Builds the path of an entry that does not exist yet below an existing location, so the guard protects where the create will land.</summary>
    private static string BuildNotYetExisting(string name, Stack<string> pending, string rejoinedPath)
    {
        // Everything below the first missing component is appended unchecked; only ".." is applied lexically.
        var startFromHere = rejoinedPath;
        // The missing component starts the tail, so a later ".." can cancel it before anything
        // climbs above the existing location.
        var tail = new List<string> { name };
        while (pending.Count > 0)
        {
            var component = pending.Pop();
            switch (component)
            {
                case "":
                case ".":
                    continue;
                case "..":
                    // A ".." with an empty tail moves the existing base up instead; e.g. location
                    // "/w", missing "new", then "..", ".." yields tail [] and base "/", which is
                    // then canonicalised.
                    if (tail.Count > 0) tail.RemoveAt(tail.Count - 1);
                    else startFromHere = Path.GetDirectoryName(startFromHere) ?? startFromHere;
                    continue;
                default:
                    tail.Add(component);
                    continue;
            }
        }

        if (tail.Count == 0)
        {
            return CanonicalizeOrThrow(startFromHere);
        }

        var parent = CanonicalizeOrThrow(startFromHere);
        // Only the existing base is canonicalised; tail names are joined as given, e.g. base "/w"
        // with tail [new, y] gives "/w/new/y".
        return Path.Combine([parent, .. tail]);
    }

    private static IOException TooManyLinks()
        => new("A path passes through too many links to resolve.");

    /// <summary>
    /// Canonicalises the longest existing ancestor of a path, or follows the first link met on the way up to it.
    /// Returns the resolved path, or <c>null</c> with the path to continue from in <paramref name="relinked"/>.
    /// </summary>
    private string? ResolveOnce(string path, out string? relinked)
    {
        var tail = new Stack<string>();
        var located = path;
        while (true)
        {
            // Each round first tries the whole remaining path, so the loop stops at the deepest
            // ancestor that resolves.
            if (TryCanonicalize(located, out var canonical))
            {
                relinked = null;
                // A Stack enumerates from the most recently pushed item, and the names were pushed
                // going upward, so Append restores root-to-leaf order: for C:\a\b\c with only C:\a
                // present, c then b are pushed and "C:\a\b\c" is produced.
                return Append(canonical, tail);
            }

            var entry = Lstat(located);

            if (entry.Kind is FolderObjectType.Symlink or FolderObjectType.Junction)
            {
                var target = entry.LinkTarget;
                if (target is not null)
                {
                    var into = Path.GetDirectoryName(located) ?? throw Unresolvable();
                    // A relative target is joined to the canonical directory holding the link; the
                    // public Canonicalize is used, so its errors arrive already translated.
                    var resolved = Path.IsPathRooted(target) ? target : Path.Combine(Canonicalize(into), target);
                    // The popped tail is re-attached below the link target, and the caller runs
                    // another round on the result.
                    relinked = Append(Path.GetFullPath(resolved), tail);
                    return null;
                }
            }
            // An existing entry that could not be canonicalised and was not followed as a link
            // cannot be resolved further.
            if (entry.Exists)
            {
                throw Unresolvable();
            }

            var parent = Path.GetDirectoryName(located);
            // Reaching a root that does not canonicalise means nothing along the path exists.
            if (parent is null) throw Unresolvable();
            tail.Push(Path.GetFileName(located));
            located = parent;
        }
    }

    private static IOException Unresolvable()
        => new("A path could not be resolved.");

    /// <summary>
    /// The choice here depends on the running OS, not on _abi; the Unix branch passes the path
    /// through MapProtectedAlias before real-path resolution.
    /// </summary>
    private static string CanonicalizeCore(string full)
        => OperatingSystem.IsWindows()
            ? NoFollowNative.FinalPath(Path.GetFullPath(full))
            : NoFollowNative.ResolveRealPath(NoFollowNative.MapProtectedAlias(full));

    /// <summary>Canonicalises a path, returning <c>false</c> when it does not exist.</summary>
    private static bool TryCanonicalize(string full, out string canonical)
    {
        try
        {
            canonical = CanonicalizeCore(full);
            return true;
        }
        catch (NoFollowViolationException violation) when (IsNotFoundError(violation.Error))
        {
            canonical = string.Empty;
            return false;
        }
        catch (NoFollowViolationException violation)
        {
            throw Translate(violation);
        }
    }

    /// <inheritdoc />
    public IFolderTree OpenTree(string canonicalRoot)
    {
        var root = PrepareFullPath(canonicalRoot);
        if (_abi == NativeFileAbi.Unknown) throw UnknownLayout();
        return FolderTree.Open(root, _abi, RenameWithoutReplacingOverride);
    }

    /// <inheritdoc />
    public void CreateDirectoryLink(string linkPath, string targetPath)
    {
        var link = PrepareFullPath(linkPath);
        var target = PrepareFullPath(targetPath);

        try
        {
            if (OperatingSystem.IsWindows())
            {
                NoFollowNative.CreateJunction(Path.GetFullPath(link), Path.GetFullPath(target));
            }
            else
            {
                // Note the argument order, target then link; both are already fully qualified by
                // PrepareFullPath.
                NoFollowNative.CreateSymlink(target, link);
            }
        }
        catch (NoFollowViolationException violation)
        {
            throw TranslateLink(violation, "Zensavex could not make the link.");
        }
    }

    /// <inheritdoc />
    public bool RemoveDirectoryLink(string linkPath)
    {
        var link = PrepareFullPath(linkPath);

        // Lstat runs before removal, so a missing entry reports false and a real file or directory
        // is never unlinked.
        var entry = Lstat(link);
        if (!entry.Exists) return false;

        if (entry.Kind is not (FolderObjectType.Symlink or FolderObjectType.Junction))
        {
            throw new IOException("That entry is not a link, so Zensavex leaves it as it is.");
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // IsDirectoryLink is passed so the native call can pick the right removal for a
                // directory or a file link.
                NoFollowNative.RemoveWindowsLink(Path.GetFullPath(link), entry.IsDirectoryLink);
            }
            else
            {
                NoFollowNative.Unlink(link);
            }
        }
        catch (NoFollowViolationException violation) when (NoFollowNative.IsNotFoundError(violation.Error))
        {
            return false;
        }
        catch (NoFollowViolationException violation)
        {
            throw TranslateLink(violation, "Zensavex could not remove the link.");
        }

        return true;
    }

    private static Exception TranslateLink(NoFollowViolationException violation, string message)
    {
        // Access-denied is tested before already-exists, and any other error gets the caller's
        // message.
        if (NoFollowNative.IsAccessDeniedError(violation.Error))
        {
            return new UnauthorizedAccessException("Access to the path was denied.", violation);
        }

        if (NoFollowNative.IsExistsError(violation.Error))
        {
            return new IOException("Something is already where the link would go.", violation);
        }

        return new IOException(message, violation);
    }

    private FolderEntryStat LstatUnix(string path)
    {
        // A null record means nothing exists at the path, which becomes FolderEntryStat.Absent
        // rather than an exception.
        if (NoFollowNative.Lstat(path, _abi) is not { } stat)
        {
            return FolderEntryStat.Absent;
        }

        // The link target is read lazily, so ReadLinkTarget runs only when UnixEntry finds a
        // symbolic link.
        return UnixEntry(stat, () => ReadLinkTarget(path));
    }

    /// <summary>
    /// Translates one raw Unix no-follow metadata record into the entry Zensavex compares.
    /// </summary>
    /// <remarks>
    /// Free of I/O apart from the link target callback, so it can be exercised directly.
    /// </remarks>
    internal static FolderEntryStat UnixEntry(NoFollowNative.UnixStat stat, Func<string> linkTarget)
    {
        // isLink also decides the read-only field: links are never read-only, while other entries
        // are read-only when mode bit 0x80 is clear.
        var kind = UnixKind(stat.Mode);
        var isLink = kind == FolderObjectType.Symlink;

        // Directories report size 0 and the mode keeps only its low 12 bits; in the flags test, +
        // binds tighter than &, so both immutable flags are checked as one mask.
        return new FolderEntryStat(
            kind,
            kind == FolderObjectType.Directory ? 0 : stat.Size,
            FromUnixTime(stat.ModifiedSeconds, stat.ModifiedNanoseconds),
            (int)(stat.Mode & 0xFFFu),
            stat.Device,
            stat.Inode,
            IsDirectoryLink: false,
            isLink ? linkTarget() : null,
            !isLink && (stat.Mode & 0x80u) == 0,
            (stat.Flags & UserImmutable + SystemImmutable) != 0,
            (stat.Flags & Dataless) != 0)
        {
            // Saturates a 64-bit link count to the field's 32 bits.
            LinkCount = (uint)Math.Min(stat.Links, uint.MaxValue)
        };
    }

    /// <summary>Classifies a Unix file mode.</summary>
    /// <remarks>
    /// Only a regular file (executable or not), a directory, and a symbolic link are told apart; anything else is
    /// <see cref="FolderObjectType.Other"/>.
    /// </remarks>
    internal static FolderObjectType UnixKind(uint mode)
    {
        // Only the bits under 0xF000 pick the kind; within 0x8000, bit 0x40 separates
        // ExecutableFile from File, e.g. mode 0x81ED gives ExecutableFile.
        return (mode & 0xF000u) switch
        {
            0x8000u
                => (mode & 0x40u) != 0
                    ? FolderObjectType.ExecutableFile
                    : FolderObjectType.File,
            0x4000u => FolderObjectType.Directory,
            0xA000u => FolderObjectType.Symlink,
            _ => FolderObjectType.Other,
        };
    }

    private static FolderEntryStat LstatWindows(string path)
    {
        if (GetWindowsEntry(Path.GetFullPath(path)) is not { } entry)
        {
            return FolderEntryStat.Absent;
        }

        // Windows records carry no device or inode here, so both are passed as 0.
        return WindowsEntry(entry.Attributes, entry.Size, entry.LastWriteUtc, entry.ReparseTag, 0, 0, path);
    }

    /// <summary>
    /// Translates one raw Windows no-follow entry into the entry Zensavex compares.
    /// </summary>
    internal static FolderEntryStat WindowsEntry(
        FileAttributes attributes,
        long size,
        DateTime lastWriteUtc,
        uint reparseTag,
        ulong device,
        ulong inode,
        string fullPath)
    {
        var isDirectory = (attributes & FileAttributes.Directory) != 0;
        var kind = KindForReparseTag(reparseTag, isDirectory);

        bool isLink;
        switch (kind)
        {
            case FolderObjectType.Symlink:
            case FolderObjectType.Junction:
                isLink = true;
                break;
            default:
                isLink = false;
                break;
        }
        // Directories and links report size 0, there is no Unix mode, and immutability is always
        // false on this path.
        return new FolderEntryStat(
            kind,
            isDirectory || isLink ? 0 : size,
            lastWriteUtc,
            UnixMode: null,
            device,
            inode,
            isLink && (kind == FolderObjectType.Junction || isDirectory),
            isLink ? WindowsLinkTarget(fullPath, isDirectory) : null,
            (attributes & FileAttributes.ReadOnly) != 0,
            IsImmutable: false,
            (attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0);
    }

    /// <summary>
    /// Reads the kind of entry a reparse tag names, the one question the ordinary metadata does not answer.
    /// </summary>
    internal static FolderObjectType KindForReparseTag(uint tag, bool isDirectory)
    {
        var fromAttributes = isDirectory ? FolderObjectType.Directory : FolderObjectType.File;
        // Tag 0 means no reparse point, so the attributes alone decide.
        if (tag == 0) return fromAttributes;

        // IO_REPARSE_TAG_MOUNT_POINT
        if (tag == 0xA0000003u)
            return FolderObjectType.Junction;
        // IO_REPARSE_TAG_SYMLINK
        if (tag == 0xA000000Cu)
            return FolderObjectType.Symlink;
        // Any other name surrogate may redirect the path, so it is not treated as a plain entry.
        if ((tag & 0x20000000u) != 0)
            return FolderObjectType.Other;
        // A tag that is not a surrogate is accepted as a plain file or directory only when
        // IsDataOnlyReparseTag says so; any other tag becomes Other.
        if (!IsDataOnlyReparseTag(tag))
            return FolderObjectType.Other;
        return fromAttributes;
    }

private static string? WindowsLinkTarget(string path, bool isDirectory)
{
    try
    {
        return isDirectory
            ? new DirectoryInfo(path).LinkTarget
            : new FileInfo(path).LinkTarget;
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
        // Both failure kinds become a single IOException carrying the original HResult.
        throw new IOException("Zensavex could not read where a link points.", e.HResult);
    }
}

    private static string PrepareFullPath(string path)
    {
        // null or empty is rejected first, then embedded NUL, then any path that is not fully
        // qualified.
        ArgumentException.ThrowIfNullOrEmpty(path);
        if (path.Contains('\0')) throw new ArgumentException("A path must not contain a NUL character.", nameof(path));
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("The path must be absolute.", nameof(path));
        var p = path;
        while (true)
        {
            // Trailing separators are removed repeatedly, e.g. "/a/b//" becomes "/a/b/" and then
            // "/a/b"; a bare root is left unchanged, which ends the loop.
            var trimmed = Path.TrimEndingDirectorySeparator(p);
            if (trimmed.Length == p.Length) return p;
            p = trimmed;
        }
    }

    private static string Append(string root, Stack<string> tail)
        => tail.Count == 0 ? root : Path.Combine([root, .. tail]);

    private static DateTime FromUnixTime(long seconds, long nanoseconds)
    {
        // Seconds outside DateTime's range saturate to MinValue or MaxValue, so AddTicks never
        // sees them.
        if (seconds < -62135596800L) return DateTime.MinValue;
        if (seconds >= 253402300799L) return DateTime.MaxValue;
        // Nanoseconds are truncated to 100 ns ticks, e.g. 1 s and 250 ns gives 10,000,000 + 2
        // ticks after the epoch.
        return DateTime.UnixEpoch.AddTicks((seconds * TimeSpan.TicksPerSecond) + (nanoseconds / 100));
    }

    private static Exception Translate(NoFollowViolationException violation)
    {
        if (IsNotFoundError(violation.Error))
        {
            return new FileNotFoundException("The path does not exist.", violation);
        }

        if (IsAccessDeniedError(violation.Error))
        {
            return new UnauthorizedAccessException("Access to the path was denied.", violation);
        }

        // Errors other than not-found and access-denied are returned unchanged; they are still
        // IOExceptions and keep their native code.
        return violation;
    }
}
