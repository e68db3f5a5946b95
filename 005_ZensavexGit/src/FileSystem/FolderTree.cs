/*
 * Works inside one directory tree opened by descriptor, so that every read, probe, create, write,
 * rename and delete acts on the folder actually reached rather than on whatever a path string
 * later points at. Most public operations first call WalkTo, which opens each folder above the
 * last path component in turn. The operation then uses an *at system call on the parent descriptor
 * and the last name, and disposes the walk to close those folders. Writes and symlinks are staged
 * under a temporary name, checked against an AnchoredReplace, and renamed into place. Native error
 * numbers become AnchoredPathProblem values through Problem, with some cases mapped differently by
 * the callers. The root handle is shared by every walk and is closed only by Dispose.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Validation;
using Zensavex.Git.Native;

namespace Zensavex.Git.FileSystem;

/// <summary>
/// An open directory held by descriptor: every path below it is walked one component at a time
/// with <c>openat</c> and O_NOFOLLOW, so a link or a swapped folder on the way is refused rather
/// than followed, and every final action (create, write, rename, delete) happens relative to the
/// parent descriptor the walk ended on. Linux and macOS.
/// </summary>
internal sealed class FolderTree : IFolderTree
{
    /// <summary>
    /// These are the access-mode values of open(2), O_RDONLY and O_WRONLY, which callers combine
    /// with the flag constants from NoFollowNative.
    /// </summary>
    private const int ReadOnly = 0;
    private const int WriteOnly = 1;
    private const int DefaultFileMode = 0x1A4; // 0644
    private const int DefaultDirectoryMode = 0x1FF; // 0777, less the umask

    /// <summary>
    /// The owned descriptor of the root folder, opened once in Open. Every walk starts from it, so
    /// it must stay open for as long as the tree is used.
    /// </summary>
    private readonly SafeFileHandle _root;
    private readonly NativeFileAbi _abi;
    /// <summary>
    /// When set, this replaces the probed answer to whether the volume honours a no-replace rename
    /// in ProbeCapabilities.
    /// </summary>
    private readonly bool? _renameWithoutReplacingOverride;

    private FolderTree(string root, SafeFileHandle handle, NativeFileAbi abi, bool? renameWithoutReplacingOverride)
    {
        Root = root;
        _root = handle;
        _abi = abi;
        _renameWithoutReplacingOverride = renameWithoutReplacingOverride;
    }

    public string Root { get; }

    /// <summary>Opens the root itself without following a link at its last component.</summary>
    public static FolderTree Open(string root, NativeFileAbi abi, bool? renameWithoutReplacingOverride)
    {
        // Only the Unix descriptor API is used here, so any other ABI is refused before anything
        // is opened.
        if (abi is NativeFileAbi.Windows or NativeFileAbi.Unknown)
        {
            throw new AnchoredPathException(string.Empty, AnchoredPathProblem.Unsupported);
        }
        // O_DIRECTORY together with O_NOFOLLOW makes the open fail when the last component of the
        // root is a link or not a folder. Folders higher up the root path are still resolved
        // normally.
        int descriptor = NoFollowNative.Open(
            root, NoFollowNative.DirectoryFlag | NoFollowNative.NoFollow | NoFollowNative.CloseOnExec);
        if (descriptor < 0)
        {
            int error = Marshal.GetLastPInvokeError();
            // ENOENT means the root is gone. ELOOP or ENOTDIR means a link or a non-folder now
            // stands at the root path. Every other error goes through the general mapping in
            // Problem.
            throw new AnchoredPathException(string.Empty, error == NoFollowNative.ENoEntry
                ? AnchoredPathProblem.RootMissing
                : error == NoFollowNative.ELoop || error == NoFollowNative.ENotDirectory
                    ? AnchoredPathProblem.RootMoved
                    : Problem(error), error);
        }
        // The SafeFileHandle owns the descriptor, and Dispose closes it.
        return new FolderTree(root, new SafeFileHandle(descriptor, ownsHandle: true), abi, renameWithoutReplacingOverride);
    }

    public FolderEntryStat Inspect(string relativePath)
    {
        // An empty path means the root itself, which has no parent to walk to, so it is read with
        // fstat on the root descriptor.
        if (relativePath.Length == 0)
        {
            return FolderFileSystem.UnixEntry(NoFollowNative.Fstat(_root, _abi), () => string.Empty);
        }
        using Walk walk = WalkTo(relativePath);
        return InspectAt(walk, relativePath);
    }

    /// <summary>
    /// The check runs on the descriptor that was actually opened, so a swap after the open cannot
    /// make a different object pass.
    /// </summary>
    public Stream OpenRead(string relativePath, AnchoredIdentity? expected = null)
    {
        using Walk walk = WalkTo(relativePath);
        // With O_NONBLOCK, opening a FIFO returns at once instead of waiting for a writer, and the
        // kind check below then refuses it. ELOOP here means the last component is a link.
        int descriptor = NoFollowNative.OpenAt(
            walk.Fd, walk.Name, ReadOnly | NoFollowNative.NoFollow | NoFollowNative.CloseOnExec | NoFollowNative.NonBlock);
        if (descriptor < 0)
        {
            int error = Marshal.GetLastPInvokeError();
            throw new AnchoredPathException(relativePath, error == NoFollowNative.ELoop ? AnchoredPathProblem.NotAFile : Problem(error), error);
        }
        var handle = new SafeFileHandle(descriptor, ownsHandle: true);
        try
        {
            // The fstat is made on the open descriptor, not on the path, so the type and identity
            // checks apply to the object this stream will read.
            FolderEntryStat entry = FolderFileSystem.UnixEntry(NoFollowNative.Fstat(handle, _abi), () => string.Empty);
            if (entry.Kind is not (FolderObjectType.File or FolderObjectType.ExecutableFile))
            {
                throw new AnchoredPathException(relativePath, AnchoredPathProblem.NotAFile);
            }
            if (expected is { } identity && !identity.Matches(entry))
            {
                throw new AnchoredTargetChangedException(relativePath);
            }
            // On success the handle is owned by the returned FileStream. The catch below closes it
            // only when a check fails.
            return new FileStream(handle, FileAccess.Read);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Writes a probe file rather than reading permission bits, so that ACLs, read-only mounts and
    /// a full disk are all reflected in the answer.
    /// </summary>
    public AnchoredWritability ProbeWritable(string relativeDirectory)
    {
        SafeFileHandle? directory = null;
        Walk? walk = null;
        try
        {
            // The root is used directly here, and the finally block below takes care not to
            // dispose it.
            if (relativeDirectory.Length == 0)
            {
                directory = _root;
            }
            else
            {
                walk = WalkTo(relativeDirectory);
                directory = OpenDirectoryAt(walk.Fd, walk.Name, relativeDirectory);
            }
            return ProbeByWriting(directory);
        }
        catch (AnchoredPathException e) when (e.Problem is AnchoredPathProblem.Missing)
        {
            return AnchoredWritability.Missing;
        }
        finally
        {
            // The directory is closed before the walk, because it was opened relative to the
            // walk's parent descriptor.
            if (directory is not null && !ReferenceEquals(directory, _root))
            {
                directory.Dispose();
            }
            walk?.Dispose();
        }
    }

    /// <summary>
    /// A symlink is tried with the literal target "target". It may dangle; its only purpose is to
    /// learn whether the volume allows links, and it is removed at once.
    /// </summary>
    public FolderTreeCapabilities ProbeCapabilities()
    {
        int fd = NoFollowNative.Fd(_root);
        string link = ProbeName();
        bool symlinks = NoFollowNative.SymlinkAt("target", fd, link) == 0;
        if (symlinks)
        {
            NoFollowNative.UnlinkAt(fd, link, 0);
        }

        // Any non-null override wins, and in that case no rename probe files are created.
        bool renameWithoutReplacing = _renameWithoutReplacingOverride ?? ProbeRenameWithoutReplacing(fd);
        return new FolderTreeCapabilities(symlinks, renameWithoutReplacing);
    }

    /// <summary>Renames one new probe file onto another with the no-replace flag; EEXIST proves it is honoured.</summary>
    private static bool ProbeRenameWithoutReplacing(int fd)
    {
        string first = ProbeName();
        string second = ProbeName();
        try
        {
            if (!CreateEmpty(fd, first) || !CreateEmpty(fd, second))
            {
                return false;
            }
            // Success needs the rename to fail with EEXIST. A rename that went through, meaning
            // the flag was ignored, or any other error both count as unsupported.
            int result = NoFollowNative.RenameAtNoReplace(fd, first, fd, second);
            return result != 0 && Marshal.GetLastPInvokeError() == NoFollowNative.EExists;
        }
        finally
        {
            // Both probe names are unlinked whatever happened, and errors are ignored, since one
            // of them may already be gone or may never have been created.
            NoFollowNative.UnlinkAt(fd, first, 0);
            NoFollowNative.UnlinkAt(fd, second, 0);
        }
    }

    /// <summary>
    /// Uses the same walk and stat as Delete, but changes nothing apart from a transient probe file
    /// in the parent folder.
    /// </summary>
    public AnchoredWritability ProbeDeletable(string relativePath)
    {
        using Walk walk = WalkTo(relativePath);
        FolderEntryStat entry = InspectAt(walk, relativePath);
        if (!entry.Exists)
        {
            return AnchoredWritability.Missing;
        }
        // An immutable entry cannot be removed even from a writable folder, so the folder probe is
        // skipped.
        if (entry.IsImmutable)
        {
            return AnchoredWritability.NotWritable;
        }
        // Removing an entry needs write access to the folder holding it.
        return ProbeByWriting(walk.Parent);
    }

    /// <summary>
    /// Returns true when the folder is created, and false when a folder already stands at that
    /// name, which makes repeated calls harmless.
    /// </summary>
    public bool CreateDirectory(string relativePath, int? unixMode)
    {
        using Walk walk = WalkTo(relativePath);
        if (NoFollowNative.MkdirAt(walk.Fd, walk.Name, unixMode ?? DefaultDirectoryMode) != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            // EEXIST with a folder at the name counts as already done. EEXIST with a file or link
            // at the name is reported as NotADirectoryOnPath.
            if (error == NoFollowNative.EExists && InspectAt(walk, relativePath).Kind == FolderObjectType.Directory)
            {
                return false;
            }
            throw new AnchoredPathException(relativePath, error == NoFollowNative.EExists ? AnchoredPathProblem.NotADirectoryOnPath : Problem(error), error);
        }
        if (unixMode is int mode)
        {
            // mkdir takes the umask off; the asked-for mode is set on the new folder itself.
            using SafeFileHandle created = OpenDirectoryAt(walk.Fd, walk.Name, relativePath);
            NoFollowNative.Fchmod(NoFollowNative.Fd(created), mode);
        }
        return true;
    }

    /// <summary>
    /// Streams content into an exclusively created temp file in the target's folder, hashing it on
    /// the way. It then sets the mode, syncs the file to disk, and renames it over the target. The
    /// stat of the result is returned.
    /// </summary>
    public FolderEntryStat WriteFile(string relativePath, Stream content, AnchoredWriteOptions options)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(options);
        using Walk walk = WalkTo(relativePath);
        // Without a caller-chosen staging name, a fresh GUID-based temp name is used, so
        // concurrent writes do not collide.
        string temp = options.TempName ?? AnchoredWriteOptions.TempNameFor(Guid.NewGuid(), 0);
        CheckName(temp, relativePath);
        // This early check fails before any data is copied. FinishReplace checks again just before
        // the rename.
        CheckReplace(walk, relativePath, options.Replace);

        // Mode precedence: the caller's mode first, then the current mode of a regular file at the
        // target, then 0644. A link or folder at the target gives no mode.
        int mode = options.UnixMode ?? ExistingMode(walk, relativePath) ?? DefaultFileMode;
        // 0x180 is 0600, so only the owner can touch the staged file until Fchmod applies the
        // final mode. O_CREAT|O_EXCL with O_NOFOLLOW refuses any existing entry or link at the
        // temp name.
        int descriptor = NoFollowNative.OpenAt(
            walk.Fd, temp, WriteOnly | CreateExclusive | NoFollowNative.NoFollow | NoFollowNative.CloseOnExec, 0x180);
        if (descriptor < 0)
        {
            int error = Marshal.GetLastPInvokeError();
            throw new AnchoredPathException(relativePath, Problem(error), error);
        }
        bool renamed = false;
        try
        {
            using (var handle = new SafeFileHandle(descriptor, ownsHandle: true))
            using (var stream = new FileStream(handle, FileAccess.Write))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                // Each 80 KiB chunk is hashed and written in the same pass, so the content is read
                // only once.
                byte[] buffer = new byte[81920];
                int read;
                while ((read = content.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    stream.Write(buffer, 0, read);
                }
                string hash = Convert.ToHexStringLower(sha.GetHashAndReset());
                // The hex digests are compared without regard to case. On a mismatch the exception
                // leaves renamed false, and the finally block removes the temp file.
                if (options.ExpectedContentSha256 is { } expected
                    && !string.Equals(expected, hash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new AnchoredContentMismatchException(relativePath);
                }
                // The mode is set on the descriptor before the data is flushed to disk. The using
                // block then closes the file before the rename makes it visible.
                NoFollowNative.Fchmod(NoFollowNative.Fd(handle), mode);
                stream.Flush(flushToDisk: true);
            }
            // Any failure in the rename also leaves renamed false, so a staged file is never left
            // behind.
            FinishReplace(walk, temp, relativePath, options.Replace);
            renamed = true;
        }
        finally
        {
            if (!renamed)
            {
                NoFollowNative.UnlinkAt(walk.Fd, temp, 0);
            }
        }
        // The returned stat is taken by name after the rename, relative to the same parent
        // descriptor.
        return InspectAt(walk, relativePath);
    }

    /// <summary>
    /// Follows the same stage-then-rename path as WriteFile. The link is created under tempName and
    /// then moved onto the target.
    /// </summary>
    public FolderEntryStat CreateSymlink(string relativePath, string target, AnchoredReplace replace, string tempName)
    {
        ArgumentNullException.ThrowIfNull(replace);
        using Walk walk = WalkTo(relativePath);
        CheckName(tempName, relativePath);
        CheckReplace(walk, relativePath, replace);
        // The target text is stored as given. Nothing here resolves it or checks what it points
        // to.
        if (NoFollowNative.SymlinkAt(target, walk.Fd, tempName) != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            throw new AnchoredPathException(relativePath, Problem(error), error);
        }
        bool renamed = false;
        try
        {
            FinishReplace(walk, tempName, relativePath, replace);
            renamed = true;
        }
        finally
        {
            if (!renamed)
            {
                NoFollowNative.UnlinkAt(walk.Fd, tempName, 0);
            }
        }
        return InspectAt(walk, relativePath);
    }

    /// <summary>
    /// The entry is removed only when it still matches the expected identity. A folder is removed
    /// only when it is empty.
    /// </summary>
    public void Delete(string relativePath, AnchoredIdentity expected)
    {
        using Walk walk = WalkTo(relativePath);
        FolderEntryStat entry = InspectAt(walk, relativePath);
        if (!entry.Exists)
        {
            throw new AnchoredPathException(relativePath, AnchoredPathProblem.Missing);
        }
        if (!expected.Matches(entry))
        {
            throw new AnchoredTargetChangedException(relativePath);
        }
        // unlinkat needs AT_REMOVEDIR to remove a folder. Without it, a folder entry fails.
        int flags = entry.Kind == FolderObjectType.Directory ? NoFollowNative.AtRemoveDir : 0;
        if (NoFollowNative.UnlinkAt(walk.Fd, walk.Name, flags) != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            throw new AnchoredPathException(relativePath, error == NoFollowNative.ENotEmpty ? AnchoredPathProblem.NotEmpty : Problem(error), error);
        }
    }

    /// <summary>
    /// Always passes AT_REMOVEDIR, so a file at the path fails with ENOTDIR and is reported as
    /// NotADirectoryOnPath.
    /// </summary>
    public void DeleteEmptyDirectory(string relativePath)
    {
        using Walk walk = WalkTo(relativePath);
        if (NoFollowNative.UnlinkAt(walk.Fd, walk.Name, NoFollowNative.AtRemoveDir) != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            // rmdir on a non-empty folder may fail with either ENOTEMPTY or EEXIST, and both
            // become NotEmpty.
            throw new AnchoredPathException(
                relativePath,
                error == NoFollowNative.ENotEmpty || error == NoFollowNative.EExists
                    ? AnchoredPathProblem.NotEmpty
                    : error == NoFollowNative.ENotDirectory ? AnchoredPathProblem.NotADirectoryOnPath : Problem(error),
                error);
        }
    }

    public void RenameCaseOnly(string fromRelativePath, string toRelativePath, AnchoredIdentity expected)
    {
        // Example: "docs/Readme" to "docs/README" passes, since both slashes are at index 4, both
        // prefixes are "docs", and the names differ only in case. For a top-level name,
        // LastIndexOf gives -1, and Math.Max turns the prefix into the empty string.
        int fromSlash = fromRelativePath.LastIndexOf('/');
        int toSlash = toRelativePath.LastIndexOf('/');
        // Only the last name may change, and only in letter case.
        if (fromSlash != toSlash
            || !string.Equals(fromRelativePath[..Math.Max(fromSlash, 0)], toRelativePath[..Math.Max(toSlash, 0)], StringComparison.Ordinal)
            || !string.Equals(fromRelativePath, toRelativePath, StringComparison.OrdinalIgnoreCase))
        {
            throw new AnchoredPathException(toRelativePath, AnchoredPathProblem.InvalidName);
        }
        using Walk walk = WalkTo(fromRelativePath);
        // The new last name is taken from toRelativePath. It is checked on its own because WalkTo
        // only validated the old path.
        string toName = toRelativePath[(toSlash + 1)..];
        CheckName(toName, toRelativePath);
        FolderEntryStat entry = InspectAt(walk, fromRelativePath);
        if (!expected.Matches(entry))
        {
            throw new AnchoredTargetChangedException(fromRelativePath);
        }
        // Both ends of the rename use the same parent descriptor, so the entry stays in the folder
        // the walk reached.
        if (NoFollowNative.RenameAt(walk.Fd, walk.Name, walk.Fd, toName) != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            throw new AnchoredPathException(fromRelativePath, Problem(error), error);
        }
    }

    /// <summary>
    /// Changes only the execute bits, through fchmod on a descriptor opened without following
    /// links, after the same kind and identity checks as OpenRead.
    /// </summary>
    public void SetExecutable(string relativePath, bool executable, AnchoredIdentity expected)
    {
        using Walk walk = WalkTo(relativePath);
        // ELOOP here means the path ends in a link, which is refused as NotAFile rather than
        // changing its target.
        int descriptor = NoFollowNative.OpenAt(
            walk.Fd, walk.Name, ReadOnly | NoFollowNative.NoFollow | NoFollowNative.CloseOnExec | NoFollowNative.NonBlock);
        if (descriptor < 0)
        {
            int error = Marshal.GetLastPInvokeError();
            throw new AnchoredPathException(relativePath, error == NoFollowNative.ELoop ? AnchoredPathProblem.NotAFile : Problem(error), error);
        }
        using var handle = new SafeFileHandle(descriptor, ownsHandle: true);
        NoFollowNative.UnixStat stat = NoFollowNative.Fstat(handle, _abi);
        FolderEntryStat entry = FolderFileSystem.UnixEntry(stat, () => string.Empty);
        if (entry.Kind is not (FolderObjectType.File or FolderObjectType.ExecutableFile))
        {
            throw new AnchoredPathException(relativePath, AnchoredPathProblem.NotAFile);
        }
        if (!expected.Matches(entry))
        {
            throw new AnchoredTargetChangedException(relativePath);
        }
        // 0xFFF keeps the permission, setuid, setgid and sticky bits. Example: for 0644 (0x1A4),
        // 0x1A4 & 0x124 is 0x124, shifted right by 2 gives 0x49, so setting gives 0755. Clearing
        // with ~0x49 (0111) turns 0755 back into 0644.
        int mode = (int)(stat.Mode & 0xFFFu);
        // Execute is granted where read is, and taken away everywhere.
        int changed = executable ? mode | ((mode & 0x124) >> 2) : mode & ~0x49;
        if (NoFollowNative.Fchmod(NoFollowNative.Fd(handle), changed) != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            throw new AnchoredPathException(relativePath, Problem(error), error);
        }
    }

    /// <summary>
    /// Returns false when nothing is at the name, including when it vanishes between the stat and
    /// the unlink. Returns true when something was removed.
    /// </summary>
    public bool DeleteTempIfPresent(string relativeDirectory, string tempName)
    {
        // Only Zensavex's own staging names are ever removed this way.
        if (!AnchoredWriteOptions.IsTempName(tempName))
        {
            throw new AnchoredPathException(tempName, AnchoredPathProblem.InvalidName);
        }
        // An empty relativeDirectory means the root, so the path is then just tempName.
        string relativePath = relativeDirectory.Length == 0 ? tempName : relativeDirectory + "/" + tempName;
        using Walk walk = WalkTo(relativePath);
        FolderEntryStat entry = InspectAt(walk, relativePath);
        if (!entry.Exists)
        {
            return false;
        }
        // A folder left under a temp name is removed too, but only when it is empty.
        if (NoFollowNative.UnlinkAt(walk.Fd, walk.Name, entry.Kind == FolderObjectType.Directory ? NoFollowNative.AtRemoveDir : 0) != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            if (error == NoFollowNative.ENoEntry)
            {
                return false;
            }
            throw new AnchoredPathException(relativePath, Problem(error), error);
        }
        return true;
    }

    public void Dispose() => _root.Dispose();

    // ---- the walk ----

    private static int CreateExclusive => NoFollowNative.Mac ? 0x200 | 0x800 : 0x40 | 0x80;

    /// <summary>
    /// Opens every folder above the last component, each relative to the one before and none
    /// through a link; the result holds the parent's descriptor and the last name.
    /// </summary>
    private Walk WalkTo(string relativePath)
    {
        // StructuralReason returns null for an acceptable path. Anything else, along with a null
        // or empty path, is refused before any folder is opened.
        if (relativePath is null || relativePath.Length == 0 || FolderPathRules.StructuralReason(relativePath) is not null)
        {
            throw new AnchoredPathException(relativePath ?? string.Empty, AnchoredPathProblem.InvalidName);
        }
        string[] components = relativePath.Split('/');
        var opened = new List<SafeFileHandle>();
        try
        {
            // Starts from the root handle, which is not added to opened, so disposing the walk
            // never closes the root.
            SafeFileHandle parent = _root;
            for (int i = 0; i < components.Length - 1; i++)
            {
                SafeFileHandle next = OpenDirectoryAt(NoFollowNative.Fd(parent), components[i], relativePath);
                opened.Add(next);
                parent = next;
            }
            // For a single-component path, no folder is opened, and the walk's parent is the root
            // itself.
            return new Walk(parent, opened, components[^1]);
        }
        catch
        {
            // If a later component fails, the folders opened so far are closed before the
            // exception propagates.
            foreach (SafeFileHandle handle in opened)
            {
                handle.Dispose();
            }
            throw;
        }
    }

    private static SafeFileHandle OpenDirectoryAt(int parent, string name, string relativePath)
    {
        int descriptor = NoFollowNative.OpenAt(
            parent, name, NoFollowNative.DirectoryFlag | NoFollowNative.NoFollow | NoFollowNative.CloseOnExec);
        if (descriptor < 0)
        {
            int error = Marshal.GetLastPInvokeError();
            // ELOOP marks a link on the path. ENOTDIR is ambiguous and is settled with a stat of
            // the entry.
            AnchoredPathProblem problem = error == NoFollowNative.ELoop
                ? AnchoredPathProblem.LinkOnPath
                : error == NoFollowNative.ENotDirectory
                    ? LinkOrNotDirectory(parent, name)
                    : Problem(error);
            throw new AnchoredPathException(relativePath, problem, error);
        }
        return new SafeFileHandle(descriptor, ownsHandle: true);
    }

    /// <summary>O_DIRECTORY with O_NOFOLLOW reports a link as ENOTDIR on some systems; the entry tells which.</summary>
    private static AnchoredPathProblem LinkOrNotDirectory(int parent, string name)
    {
        NoFollowNative.UnixStat? stat = NoFollowNative.StatAt(parent, name, NoFollowNative.CurrentAbi);
        // 0xF000 masks the file-type bits, and 0xA000 is the symlink type.
        return stat is { } s && (s.Mode & 0xF000u) == 0xA000u
            ? AnchoredPathProblem.LinkOnPath
            : AnchoredPathProblem.NotADirectoryOnPath;
    }

    private FolderEntryStat InspectAt(Walk walk, string relativePath)
    {
        try
        {
            // StatAt returns null when the entry does not exist, and that is reported as an absent
            // entry rather than an error.
            if (NoFollowNative.StatAt(walk.Fd, walk.Name, _abi) is not { } stat)
            {
                return FolderEntryStat.Absent;
            }
            // The link text is read only if UnixEntry asks for it, that is, for a link entry.
            return FolderFileSystem.UnixEntry(stat, () => NoFollowNative.ReadLinkAt(walk.Fd, walk.Name));
        }
        catch (NoFollowViolationException violation)
        {
            throw new AnchoredPathException(relativePath, Problem(violation.Error), violation.Error);
        }
    }

    private int? ExistingMode(Walk walk, string relativePath)
    {
        FolderEntryStat entry = InspectAt(walk, relativePath);
        // Returning null lets WriteFile fall back to its default mode.
        return entry.Kind is FolderObjectType.File or FolderObjectType.ExecutableFile ? entry.UnixMode : null;
    }

    /// <summary>What is at the target now must be what the replace expects.</summary>
    private void CheckReplace(Walk walk, string relativePath, AnchoredReplace replace)
    {
        FolderEntryStat current = InspectAt(walk, relativePath);
        // MustNotExist rejects any existing entry. Otherwise an Expected identity, if given, must
        // match. With neither set, any current state passes.
        if (replace.MustNotExist ? current.Exists : replace.Expected is { } expected && !expected.Matches(current))
        {
            throw new AnchoredTargetChangedException(relativePath);
        }
    }

    /// <summary>
    /// Moves the staged entry into place: without replacing anything when the target must not
    /// exist, otherwise over the expected entry, checked once more just before the rename.
    /// </summary>
    private void FinishReplace(Walk walk, string temp, string relativePath, AnchoredReplace replace)
    {
        int result;
        if (replace.MustNotExist)
        {
            // renameat with the no-replace flag makes the absence check and the move a single
            // step, and fails with EEXIST when something appeared at the target.
            result = NoFollowNative.RenameAtNoReplace(walk.Fd, temp, walk.Fd, walk.Name);
            // EINVAL or ENOSYS mean the volume or kernel lacks the no-replace flag. Other errors
            // fall through to the shared handling below.
            if (result != 0 && Marshal.GetLastPInvokeError() is var e && (e == NoFollowNative.EInvalid || e == NoFollowNative.ENoSys))
            {
                // The volume has no no-replace rename; the entry is checked to be absent instead.
                CheckReplace(walk, relativePath, replace);
                result = NoFollowNative.RenameAt(walk.Fd, temp, walk.Fd, walk.Name);
            }
        }
        else
        {
            // The expected entry is checked again just before the rename, to narrow the window
            // since CheckReplace first ran.
            CheckReplace(walk, relativePath, replace);
            result = NoFollowNative.RenameAt(walk.Fd, temp, walk.Fd, walk.Name);
        }
        if (result != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            // EEXIST can only come from a no-replace rename, and it means something took the
            // target name after the checks.
            if (error == NoFollowNative.EExists)
            {
                throw new AnchoredTargetChangedException(relativePath);
            }
            throw new AnchoredPathException(relativePath, Problem(error), error);
        }
    }

    private static void CheckName(string name, string relativePath)
    {
        // A staging name must be a single path component, so it cannot place the temp entry
        // outside the walked parent folder.
        if (string.IsNullOrEmpty(name) || name.Contains('/') || FolderPathRules.StructuralReason(name) is not null)
        {
            throw new AnchoredPathException(relativePath, AnchoredPathProblem.InvalidName);
        }
    }

    /// <summary>Writes and removes one probe file in the folder.</summary>
    private static AnchoredWritability ProbeByWriting(SafeFileHandle directory)
    {
        int fd = NoFollowNative.Fd(directory);
        string probe = ProbeName();
        // The probe is created exclusively, with mode 0600, under a fresh GUID-based name.
        int descriptor = NoFollowNative.OpenAt(
            fd, probe, WriteOnly | CreateExclusive | NoFollowNative.NoFollow | NoFollowNative.CloseOnExec, 0x180);
        if (descriptor < 0)
        {
            int error = Marshal.GetLastPInvokeError();
            // Permission errors and a read-only file system mean not writable. ENOENT means the
            // folder itself has gone.
            if (NoFollowNative.IsAccessDeniedError(error) || error == NoFollowNative.EReadOnlyFs)
            {
                return AnchoredWritability.NotWritable;
            }
            if (error == NoFollowNative.ENoEntry)
            {
                return AnchoredWritability.Missing;
            }
            throw new AnchoredPathException(string.Empty, Problem(error), error);
        }
        try
        {
            using var handle = new SafeFileHandle(descriptor, ownsHandle: true);
            using var stream = new FileStream(handle, FileAccess.Write);
            // A single byte is written because create alone can succeed on a full disk.
            stream.WriteByte(0);
            stream.Flush();
            return AnchoredWritability.Writable;
        }
        catch (IOException)
        {
            // A full disk refuses the byte even where the create succeeded.
            return AnchoredWritability.NotWritable;
        }
        finally
        {
            // The probe is unlinked in every outcome, including the success path, leaving the
            // folder as it was.
            NoFollowNative.UnlinkAt(fd, probe, 0);
        }
    }

    private static bool CreateEmpty(int fd, string name)
    {
        int descriptor = NoFollowNative.OpenAt(
            fd, name, WriteOnly | CreateExclusive | NoFollowNative.NoFollow | NoFollowNative.CloseOnExec, 0x180);
        if (descriptor < 0)
        {
            return false;
        }
        // Only the name has to exist, so the descriptor is closed at once.
        new SafeFileHandle(descriptor, ownsHandle: true).Dispose();
        return true;
    }

    /// <summary>
    /// Probe names share the staging-name format, so DeleteTempIfPresent accepts them as temp
    /// names.
    /// </summary>
    private static string ProbeName() => AnchoredWriteOptions.TempNameFor(Guid.NewGuid(), 0);

    /// <summary>
    /// This is the general errno mapping. Callers check specific errors such as ELOOP, EEXIST or
    /// ENOTDIR first whenever those need a different meaning.
    /// </summary>
    private static AnchoredPathProblem Problem(int error)
    {
        if (error == NoFollowNative.ENoEntry)
        {
            return AnchoredPathProblem.Missing;
        }
        if (NoFollowNative.IsAccessDeniedError(error))
        {
            return AnchoredPathProblem.AccessDenied;
        }
        if (error == NoFollowNative.ELoop)
        {
            return AnchoredPathProblem.LinkOnPath;
        }
        if (error == NoFollowNative.ENotDirectory)
        {
            return AnchoredPathProblem.NotADirectoryOnPath;
        }
        if (error == NoFollowNative.ENotEmpty)
        {
            return AnchoredPathProblem.NotEmpty;
        }
        // Any error not listed above is reported as IoFailure, with the raw error number kept on
        // the exception.
        return AnchoredPathProblem.IoFailure;
    }

    /// <summary>The folders a walk opened (closed with it) and the name it ended on.</summary>
    private sealed class Walk(SafeFileHandle parent, List<SafeFileHandle> opened, string name) : IDisposable
    {
        /// <summary>
        /// This is either the root handle or the last folder in opened. Callers use it for
        /// operations on the entry's parent folder.
        /// </summary>
        public SafeFileHandle Parent { get; } = parent;

        public int Fd => NoFollowNative.Fd(Parent);

        public string Name { get; } = name;

        public void Dispose()
        {
            // Folders are closed from deepest to shallowest, the reverse of the order they were
            // opened in. The root, never in the list, stays open.
            for (int i = opened.Count - 1; i >= 0; i--)
            {
                opened[i].Dispose();
            }
        }
    }
}
