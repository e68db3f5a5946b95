using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Zensavex.Git.Native;

/// <summary>
/// The no-follow native layer: opens, stats, renames and removes entries by descriptor,
/// relative to an open directory and never through a symbolic link, on Linux and macOS.
/// Every failure carries the operating system's error number (errno).
/// </summary>
/// <remarks>
/// The Windows members (handle-relative opens, junctions, POSIX-semantics replace) are not
/// built in this version and raise <see cref="PlatformNotSupportedException"/>.
/// </remarks>
internal static class NoFollowNative
{
    public static readonly bool Mac = OperatingSystem.IsMacOS();

    private static readonly bool LinuxArm =
        OperatingSystem.IsLinux() && RuntimeInformation.ProcessArchitecture is Architecture.Arm64 or Architecture.Arm;

    private static readonly bool MacArm64 = Mac && RuntimeInformation.ProcessArchitecture == Architecture.Arm64;

    // open(2) flags. Linux on Arm numbers O_DIRECTORY and O_NOFOLLOW differently from x86.
    public static readonly int DirectoryFlag = Mac ? 0x100000 : LinuxArm ? 0x4000 : 0x10000;
    public static readonly int NoFollow = Mac ? 0x100 : LinuxArm ? 0x8000 : 0x20000;
    public static readonly int CloseOnExec = Mac ? 0x1000000 : 0x80000;
    public static readonly int NonBlock = Mac ? 0x4 : 0x800;

    // Windows access rights, for the Windows-only members.
    public const uint GenericRead = 0x80000000u;
    public const uint Synchronize = 0x00100000u;

    /// <summary>The stat layout of the running platform.</summary>
    public static NativeFileAbi CurrentAbi { get; } = NativeFileAbiDetection.Detect();

    private const int ENOENT = 2;
    private const int EPERM = 1;
    private const int EACCES = 13;
    private const int EEXIST = 17;
    private const int ENOTDIR = 20;
    private const int EINVAL = 22;

    [DllImport("libc", SetLastError = true, EntryPoint = "open")]
    private static extern int open_(string path, int flags);

    [DllImport("libc", SetLastError = true, EntryPoint = "openat")]
    private static extern int openat_(int dirfd, string path, int flags);

    [DllImport("libc", SetLastError = true, EntryPoint = "openat")]
    private static extern int openat_mode(int dirfd, string path, int flags, int mode);

    /// <summary>
    /// On macOS Arm64 the variadic mode goes on the stack, so five filler register arguments are
    /// passed first, the same way ConflictGitProcess passes fcntl's argument.
    /// </summary>
    [DllImport("libc", SetLastError = true, EntryPoint = "openat")]
    private static extern int openat_macArm64(int dirfd, string path, int flags, nint p3, nint p4, nint p5, nint p6, nint p7, int mode);

    [DllImport("libc", SetLastError = true, EntryPoint = "fcntl")]
    private static extern int fcntl_buffer(int fd, int command, byte[] buffer);

    [DllImport("libc", SetLastError = true, EntryPoint = "fcntl")]
    private static extern int fcntl_buffer_macArm64(int fd, int command, nint p2, nint p3, nint p4, nint p5, nint p6, nint p7, byte[] buffer);

    [DllImport("libc", SetLastError = true, EntryPoint = "readlink")]
    private static extern nint readlink_(string path, byte[] buffer, nuint size);

    [DllImport("libc", SetLastError = true, EntryPoint = "fchmod")]
    private static extern int fchmod_(int fd, int mode);

    [DllImport("libc", SetLastError = true, EntryPoint = "renameat")]
    private static extern int renameat_(int fromDirectory, string from, int toDirectory, string to);

    [DllImport("libc", SetLastError = true, EntryPoint = "unlinkat")]
    private static extern int unlinkat_(int directory, string name, int flags);

    [DllImport("libc", SetLastError = true, EntryPoint = "unlink")]
    private static extern int unlink_(string path);

    [DllImport("libc", SetLastError = true, EntryPoint = "symlink")]
    private static extern int symlink_(string target, string linkPath);

    [DllImport("libc", SetLastError = true, EntryPoint = "realpath")]
    private static extern nint realpath_(string path, nint resolved);

    [DllImport("libc", EntryPoint = "free")]
    private static extern void free_(nint pointer);

    [DllImport("libc", SetLastError = true, EntryPoint = "lstat")]
    private static extern int lstat_(string path, byte[] buffer);

    [DllImport("libc", SetLastError = true, EntryPoint = "fstat")]
    private static extern int fstat_(int fd, byte[] buffer);

    /// <summary>macOS on Intel keeps the 64-bit-inode stat under a suffixed name.</summary>
    [DllImport("libc", SetLastError = true, EntryPoint = "lstat$INODE64")]
    private static extern int lstat_inode64(string path, byte[] buffer);

    [DllImport("libc", SetLastError = true, EntryPoint = "fstat$INODE64")]
    private static extern int fstat_inode64(int fd, byte[] buffer);

    [DllImport("libc", SetLastError = true, EntryPoint = "fstatat")]
    private static extern int fstatat_(int directory, string name, byte[] buffer, int flags);

    [DllImport("libc", SetLastError = true, EntryPoint = "fstatat$INODE64")]
    private static extern int fstatat_inode64(int directory, string name, byte[] buffer, int flags);

    [DllImport("libc", SetLastError = true, EntryPoint = "readlinkat")]
    private static extern nint readlinkat_(int directory, string name, byte[] buffer, nuint size);

    [DllImport("libc", SetLastError = true, EntryPoint = "mkdirat")]
    private static extern int mkdirat_(int directory, string name, int mode);

    [DllImport("libc", SetLastError = true, EntryPoint = "symlinkat")]
    private static extern int symlinkat_(string target, int directory, string name);

    [DllImport("libc", SetLastError = true, EntryPoint = "renameat2")]
    private static extern int renameat2_(int fromDirectory, string from, int toDirectory, string to, uint flags);

    [DllImport("libc", SetLastError = true, EntryPoint = "renameatx_np")]
    private static extern int renameatx_np_(int fromDirectory, string from, int toDirectory, string to, uint flags);

    // errno values that differ between Linux and macOS.
    public static int ELoop => Mac ? 62 : 40;
    public static int ENotEmpty => Mac ? 66 : 39;
    public static int ENoSys => Mac ? 78 : 38;
    public const int EReadOnlyFs = 30;
    public const int ENotDirectory = ENOTDIR;
    public const int ENoEntry = ENOENT;
    public const int EExists = EEXIST;
    public const int EInvalid = EINVAL;

    /// <summary>fstatat's flag that reports a link itself.</summary>
    public static int AtSymlinkNoFollow => Mac ? 0x20 : 0x100;

    /// <summary>unlinkat's flag that removes a directory.</summary>
    public static int AtRemoveDir => Mac ? 0x80 : 0x200;

    /// <summary>The metadata of a name in an open directory, a link never followed; null when nothing is there.</summary>
    public static UnixStat? StatAt(int directory, string name, NativeFileAbi abi)
    {
        byte[] buffer = new byte[256];
        int result = abi == NativeFileAbi.MacOS && RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? fstatat_inode64(directory, name, buffer, AtSymlinkNoFollow)
            : fstatat_(directory, name, buffer, AtSymlinkNoFollow);
        if (result != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            if (error is ENOENT)
            {
                return null;
            }
            throw Violation(error, "The entry's metadata could not be read.");
        }
        return Decode(buffer, abi);
    }

    /// <summary>Where a link in an open directory points, byte for byte as stored.</summary>
    public static string ReadLinkAt(int directory, string name)
    {
        byte[] buffer = new byte[4096];
        nint count = readlinkat_(directory, name, buffer, (nuint)buffer.Length);
        if (count < 0)
        {
            throw Violation(Marshal.GetLastPInvokeError(), "The link could not be read.");
        }
        return System.Text.Encoding.UTF8.GetString(buffer, 0, (int)count);
    }

    /// <summary>Where a link points, byte for byte as stored.</summary>
    public static string ReadLinkTarget(string path)
    {
        byte[] buffer = new byte[4096];
        nint count = readlink_(path, buffer, (nuint)buffer.Length);
        if (count < 0)
        {
            throw Violation(Marshal.GetLastPInvokeError(), "The link could not be read.");
        }
        return System.Text.Encoding.UTF8.GetString(buffer, 0, (int)count);
    }

    public static int MkdirAt(int directory, string name, int mode) => mkdirat_(directory, name, mode);

    public static int SymlinkAt(string target, int directory, string name) => symlinkat_(target, directory, name);

    /// <summary>
    /// A rename that fails with EEXIST instead of replacing what is at the target
    /// (RENAME_NOREPLACE on Linux, RENAME_EXCL on macOS); -1 with errno set on failure.
    /// </summary>
    public static int RenameAtNoReplace(int fromDirectory, string from, int toDirectory, string to)
    {
        try
        {
            return Mac
                ? renameatx_np_(fromDirectory, from, toDirectory, to, 0x4)
                : renameat2_(fromDirectory, from, toDirectory, to, 0x1);
        }
        catch (EntryPointNotFoundException)
        {
            Marshal.SetLastPInvokeError(ENoSys);
            return -1;
        }
    }

    /// <summary>Opens an absolute path; the raw descriptor, or -1 with errno set.</summary>
    public static int Open(string path, int flags) => open_(path, flags);

    /// <summary>Opens a name relative to an open directory; -1 with errno set on failure.</summary>
    public static int OpenAt(int directory, string name, int flags) => openat_(directory, name, flags);

    /// <summary>As <see cref="OpenAt(int, string, int)"/>, with the mode a created file gets.</summary>
    public static int OpenAt(int directory, string name, int flags, int mode) =>
        MacArm64 ? openat_macArm64(directory, name, flags, 0, 0, 0, 0, 0, mode) : openat_mode(directory, name, flags, mode);

    /// <summary>Takes ownership of a descriptor; a failed open (negative) raises its errno.</summary>
    public static SafeFileHandle Own(int descriptor)
    {
        if (descriptor < 0)
        {
            throw Violation(Marshal.GetLastPInvokeError(), "The entry could not be opened without following a link.");
        }
        return new SafeFileHandle(descriptor, ownsHandle: true);
    }

    public static int Fd(SafeFileHandle handle) => handle.DangerousGetHandle().ToInt32();

    /// <summary>fcntl with a buffer argument (macOS F_GETPATH is 50).</summary>
    public static int FcntlPath(int fd, int command, byte[] buffer) =>
        MacArm64 ? fcntl_buffer_macArm64(fd, command, 0, 0, 0, 0, 0, 0, buffer) : fcntl_buffer(fd, command, buffer);

    public static nint ReadLink(string path, byte[] buffer, nuint size) => readlink_(path, buffer, size);

    public static int Fchmod(int fd, int mode) => fchmod_(fd, mode);

    public static int RenameAt(int fromDirectory, string from, int toDirectory, string to) =>
        renameat_(fromDirectory, from, toDirectory, to);

    public static int UnlinkAt(int directory, string name, int flags) => unlinkat_(directory, name, flags);

    /// <summary>Only a regular file passes; a device, fifo, socket or directory is refused.</summary>
    public static void CheckUnixRegular(SafeFileHandle handle)
    {
        UnixStat stat = Fstat(handle, CurrentAbi);
        if ((stat.Mode & 0xF000u) != 0x8000u)
        {
            throw Violation(EINVAL, "The entry is not a regular file.");
        }
    }

    /// <summary>The metadata of an open descriptor.</summary>
    public static UnixStat Fstat(SafeFileHandle handle, NativeFileAbi abi)
    {
        byte[] buffer = new byte[256];
        int result = abi == NativeFileAbi.MacOS && RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? fstat_inode64(Fd(handle), buffer)
            : fstat_(Fd(handle), buffer);
        if (result != 0)
        {
            throw Violation(Marshal.GetLastPInvokeError(), "The entry's metadata could not be read.");
        }
        return Decode(buffer, abi);
    }

    /// <summary>
    /// The metadata of the entry itself, a link never followed; null when nothing is there.
    /// </summary>
    public static UnixStat? Lstat(string path, NativeFileAbi abi)
    {
        if (abi is NativeFileAbi.Unknown or NativeFileAbi.Windows)
        {
            throw UnknownLayout();
        }
        byte[] buffer = new byte[256];
        int result = abi == NativeFileAbi.MacOS && RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? lstat_inode64(path, buffer)
            : lstat_(path, buffer);
        if (result != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            if (error is ENOENT or ENOTDIR)
            {
                return null;
            }
            throw Violation(error, "The entry's metadata could not be read.");
        }
        return Decode(buffer, abi);
    }

    /// <summary>Reads the fields of one raw stat record at the offsets of its layout.</summary>
    internal static UnixStat Decode(ReadOnlySpan<byte> raw, NativeFileAbi abi)
    {
        return abi switch
        {
            NativeFileAbi.LinuxX64 => new UnixStat(
                Mode: U32(raw, 24),
                Size: I64(raw, 48),
                ModifiedSeconds: I64(raw, 88),
                ModifiedNanoseconds: I64(raw, 96),
                Device: U64(raw, 0),
                Inode: U64(raw, 8),
                Flags: 0,
                Links: U64(raw, 16)),
            NativeFileAbi.LinuxArm64 => new UnixStat(
                Mode: U32(raw, 16),
                Size: I64(raw, 48),
                ModifiedSeconds: I64(raw, 88),
                ModifiedNanoseconds: I64(raw, 96),
                Device: U64(raw, 0),
                Inode: U64(raw, 8),
                Flags: 0,
                Links: U32(raw, 20)),
            NativeFileAbi.MacOS => new UnixStat(
                Mode: BinaryPrimitives.ReadUInt16LittleEndian(raw[4..]),
                Size: I64(raw, 96),
                ModifiedSeconds: I64(raw, 48),
                ModifiedNanoseconds: I64(raw, 56),
                Device: (uint)BinaryPrimitives.ReadInt32LittleEndian(raw[0..]),
                Inode: U64(raw, 8),
                Flags: U32(raw, 116),
                Links: BinaryPrimitives.ReadUInt16LittleEndian(raw[6..])),
            _ => throw UnknownLayout(),
        };

        static uint U32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);
        static ulong U64(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt64LittleEndian(b[at..]);
        static long I64(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadInt64LittleEndian(b[at..]);
    }

    /// <summary>realpath(3): every link resolved, the result absolute and canonical.</summary>
    public static string ResolveRealPath(string path)
    {
        nint resolved = realpath_(path, 0);
        if (resolved == 0)
        {
            throw Violation(Marshal.GetLastPInvokeError(), "The path could not be resolved.");
        }
        try
        {
            return Marshal.PtrToStringUTF8(resolved)!;
        }
        finally
        {
            free_(resolved);
        }
    }

    /// <summary>The canonical form of a repository root, for the no-follow walk to start from.</summary>
    public static string CanonicalRoot(string root) =>
        OperatingSystem.IsWindows() ? FinalPath(Path.GetFullPath(root)) : ResolveRealPath(MapProtectedAlias(root));

    /// <summary>
    /// macOS reaches the data volume also through <c>/System/Volumes/Data</c>, a firmlink alias
    /// of the root; a path given that way is mapped back to the root's form.
    /// </summary>
    public static string MapProtectedAlias(string path)
    {
        const string dataVolume = "/System/Volumes/Data";
        if (Mac && path.StartsWith(dataVolume + "/", StringComparison.Ordinal))
        {
            return path[dataVolume.Length..];
        }
        return path;
    }

    public static void CreateSymlink(string target, string linkPath)
    {
        if (symlink_(target, linkPath) != 0)
        {
            throw Violation(Marshal.GetLastPInvokeError(), "The link could not be made.");
        }
    }

    public static void Unlink(string path)
    {
        if (unlink_(path) != 0)
        {
            throw Violation(Marshal.GetLastPInvokeError(), "The link could not be removed.");
        }
    }

    public static bool IsNotFoundError(int error) =>
        OperatingSystem.IsWindows() ? error is 2 or 3 : error is ENOENT or ENOTDIR;

    public static bool IsAccessDeniedError(int error) =>
        OperatingSystem.IsWindows() ? error == 5 : error is EACCES or EPERM;

    public static bool IsExistsError(int error) =>
        OperatingSystem.IsWindows() ? error is 80 or 183 : error == EEXIST;

    public static PlatformNotSupportedException UnknownLayout() =>
        new("Zensavex does not know this platform's file metadata layout.");

    private static NoFollowViolationException Violation(int error, string message) =>
        new(error, message, null);

    /// <summary>
    /// Reparse tags that only say where a file's data lives (deduplication, HSM, cloud files,
    /// compression): the entry is still the file it looks like.
    /// </summary>
    public static bool IsDataOnlyReparseTag(uint tag) =>
        tag is 0x80000013u // DEDUP
            or 0xC0000004u // HSM
            or 0x80000006u // HSM2
            or 0x80000007u // SIS
            or 0x80000008u // WIM
            or 0x80000009u // CSV
            or 0x80000012u // DFSR
            or 0x80000015u // FILE_PLACEHOLDER
            or 0x80000017u // WOF
        || (tag & 0xFFFF0FFFu) == 0x9000001Au; // CLOUD and CLOUD_1..F

    // ---- Windows (not built in this version) ----

    public struct FileInformation
    {
        public uint Attributes;
    }

    public sealed record WindowsEntry(FileAttributes Attributes, long Size, DateTime LastWriteUtc, uint ReparseTag);

    private static PlatformNotSupportedException WindowsNotBuilt() =>
        new("The no-follow file layer is not built for Windows in this version.");

    public static SafeFileHandle OpenWindows(string path, bool directory) => throw WindowsNotBuilt();

    public static SafeFileHandle OpenWindowsRelative(
        SafeFileHandle parent, string name, bool? directory, uint access, bool create, bool shareDelete) => throw WindowsNotBuilt();

    public static bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation information) => throw WindowsNotBuilt();

    public static void RenameWindowsRelative(SafeFileHandle handle, SafeFileHandle parent, string name) => throw WindowsNotBuilt();

    public static void DeleteWindowsRelative(SafeFileHandle parent, string name) => throw WindowsNotBuilt();

    public static string FinalPath(string path) => throw WindowsNotBuilt();

    public static bool TryReplaceWithPosixSemantics(string source, string target) => throw WindowsNotBuilt();

    public static void CreateJunction(string linkPath, string targetPath) => throw WindowsNotBuilt();

    public static void RemoveWindowsLink(string linkPath, bool isDirectoryLink) => throw WindowsNotBuilt();

    public static WindowsEntry? GetWindowsEntry(string fullPath) => throw WindowsNotBuilt();

    /// <summary>One raw Unix stat record, in the fields Zensavex compares.</summary>
    public readonly record struct UnixStat(
        uint Mode,
        long Size,
        long ModifiedSeconds,
        long ModifiedNanoseconds,
        ulong Device,
        ulong Inode,
        uint Flags,
        ulong Links);
}
