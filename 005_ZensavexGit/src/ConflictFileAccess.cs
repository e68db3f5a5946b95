/*
 * Opens files inside a repository by walking a chain of directory handles from the volume root,
 * opening each component relative to the previous handle, and reading, checking or replacing a
 * single named file through the last handle. OpenRepository builds the root chain; on Windows it
 * also keeps a handle on the repository's .git entry. OpenFile creates a child instance that
 * borrows the repository's last directory handle and opens only the intermediate components of the
 * relative path. Read, ValidateExisting and Replace all resolve the final name against Parent.
 * Each failure, including a NoFollowViolationException, surfaces as the same
 * InvalidOperationException built by Unsafe.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Zensavex.Git.Native;
using Microsoft.Win32.SafeHandles;

namespace Zensavex.Git;

/// <summary>
/// Provides repository-confined file access without following symbolic links.
/// </summary>
internal sealed class ConflictFileAccess : IDisposable
{
    private const uint DirectoryAccess = 0x00100081u;
    private const uint WriteAccess = 0x40110080u;

    /// <summary>
    /// Root joined with the relative path, for example "/repo" and "src/a.txt" give
    /// "/repo/src/a.txt"; for a repository instance it is the root itself.
    /// </summary>
    private readonly string _fullPath;
    /// <summary>
    /// Last path segment, such as "a.txt"; it is empty for a repository instance, which makes
    /// OpenExistingCore refuse to open anything.
    /// </summary>
    private readonly string _name;
    /// <summary>
    /// The expected location of Parent, which ValidateParentLocation compares with the path the
    /// operating system reports for that handle.
    /// </summary>
    private readonly string _directoryPath;
    /// <summary>
    /// The repository's directory handle, shared with a file instance and never disposed by it, so
    /// the repository instance must stay undisposed while its files are in use.
    /// </summary>
    private readonly SafeFileHandle? _borrowedParent;
    /// <summary>
    /// Held only on Windows and released in Dispose.
    /// </summary>
    private SafeFileHandle? _repositoryMarker;

    /// <summary>
    /// The most recently opened owned directory, or the borrowed repository handle when no
    /// intermediate directory was opened; with neither, every operation fails through Unsafe.
    /// </summary>
    private SafeFileHandle Parent => _directories.Count > 0 ? _directories[^1] : _borrowedParent
        ?? throw Unsafe();

    public string DirectoryPath => _directoryPath;

    /// <summary>
    /// Only meaningful on the Unix branches, where handles wrap integer descriptors.
    /// </summary>
    public int DirectoryDescriptor => NoFollowNative.Fd(Parent);

    public static ConflictFileAccess OpenRepository(string root)
    {
        // The repository-only constructor ignores the relative path, so null is never read.
        ConflictFileAccess repository = new(root, null!, repositoryOnly: true);

        try
        {
            if (OperatingSystem.IsWindows())
            {
                repository._repositoryMarker = NoFollowNative.OpenWindowsRelative(
                    repository.Parent, ".git", null,
                    DirectoryAccess,
                    false, false);

                if (!NoFollowNative.GetFileInformationByHandle(repository._repositoryMarker,
                        out NoFollowNative.FileInformation information))
                {
                    throw Unsafe(Marshal.GetLastPInvokeError());
                }
                // When this attribute bit is set on the opened entry, .git is reopened with the
                // directory option, and the first handle is replaced.
                if ((information.Attributes & 0x10u) != 0)
                {
                    SafeFileHandle main = NoFollowNative.OpenWindowsRelative(
                        repository.Parent, ".git", true,
                        DirectoryAccess, false, false);
                    repository._repositoryMarker.Dispose();
                    repository._repositoryMarker = main;
                }
            }

            return repository;
        }
        catch (NoFollowViolationException exception)
        {
            // Disposing before rethrowing releases the already opened directory chain.
            repository.Dispose();
            throw Unsafe(exception.Error);
        }
        catch
        {
            repository.Dispose();
            throw;
        }
    }

    public ConflictFileAccess OpenFile(string relativePath) => new(this, relativePath);

    /// <summary>
    /// Rejects any path that is rooted, empty, or uses a backslash, colon or NUL, and any '/'
    /// segment that is empty, "." or "..", or equals ".git" in any case. For example "src/a.txt"
    /// passes, while "src//a.txt" and "x/.GIT/config" fail. On Windows it also rejects segments
    /// ending in a dot or space or containing characters reserved in Windows file names.
    /// </summary>
    public static void ValidateRelativePath(string path)
    {
        if (string.IsNullOrEmpty(path) ||
            Path.IsPathRooted(path) ||
            path.Contains('\\') ||
            path.Contains(':') ||
            path.Contains('\0') ||
            path.Split('/').Any(p => p.Length == 0 ||
                                     p is "." or ".." ||
                                     p.Equals(".git", StringComparison.OrdinalIgnoreCase) ||
                                     (OperatingSystem.IsWindows() &&
                                      (p.EndsWith('.') || p.EndsWith(' ') ||
                                       p.IndexOfAny(['<', '>', '"', '|', '?', '*']) >= 0))))
        {
            throw Unsafe(0);
        }
    }

    /// <summary>
    /// Directory handles owned by this instance, in order from outermost to innermost; Parent reads
    /// the last one, so each handle is opened relative to the one before it.
    /// </summary>
    private readonly List<SafeFileHandle> _directories = [];

    public ConflictFileAccess(string root, string relativePath)
        : this(root, relativePath, false)
    {
    }

    /// <summary>
    /// For root "/repo" and "src/a.txt", the code opens "/", then "repo" and "src" one by one. In
    /// repository-only mode the chain ends at the root itself, and the "." that GetRelativePath
    /// returns when the root is the volume root is skipped.
    /// </summary>
    private ConflictFileAccess(string root, string relativePath, bool repositoryOnly)
    {
        if (!repositoryOnly)
        {
            ValidateRelativePath(relativePath);
        }

        _fullPath = repositoryOnly ? root : Path.Combine(root, relativePath);
        _name = repositoryOnly ? string.Empty : relativePath.Split('/')[^1];
        _directoryPath = repositoryOnly ? root : Path.GetDirectoryName(_fullPath)!;

        try
        {
            string volumeRoot = Path.GetPathRoot(root) ?? throw Unsafe(0);
            string[] relativeDirectories = Path.GetRelativePath(volumeRoot, _directoryPath)
                .Split(Path.DirectorySeparatorChar);
            if (OperatingSystem.IsWindows())
            {
                // UNC roots are refused outright.
                if (volumeRoot.StartsWith(@"\\", StringComparison.Ordinal)) throw Unsafe(0);
                _directories.Add(NoFollowNative.OpenWindows(volumeRoot, true));
                foreach (string component in relativeDirectories.Where(p => p != "."))
                {
                    _directories.Add(NoFollowNative.OpenWindowsRelative(
                        Parent,
                        component,
                        true,
                        DirectoryAccess,
                        false,
                        false));
                }
                return;
            }

            // Platforms other than Windows, macOS and Linux are refused.
            if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()) throw Unsafe(0);

            _directories.Add(NoFollowNative.Own(NoFollowNative.Open(
                volumeRoot,
                NoFollowNative.DirectoryFlag | NoFollowNative.NoFollow |
                NoFollowNative.CloseOnExec)));

            foreach (string component in relativeDirectories.Where(p => p != "."))
            {
                _directories.Add(NoFollowNative.Own(NoFollowNative.OpenAt(
                    NoFollowNative.Fd(Parent), component,
                    NoFollowNative.DirectoryFlag | NoFollowNative.NoFollow |
                    NoFollowNative.CloseOnExec)));
            }
        }
        catch (NoFollowViolationException exception)
        {
            // A partly built chain is released before the error propagates.
            Dispose();
            throw Unsafe(exception.Error);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private ConflictFileAccess(ConflictFileAccess repository, string relativePath)
    {
        ValidateRelativePath(relativePath);
        _fullPath = Path.Combine(repository.DirectoryPath, relativePath);
        _directoryPath = Path.GetDirectoryName(_fullPath)!;
        string[] components = relativePath.Split('/');
        _name = components[^1];
        // Borrowing happens before the loop so the first component opens relative to the
        // repository directory.
        _borrowedParent = repository.Parent;

        try
        {
            // Every component except the last is opened as a directory; the last becomes _name and
            // is opened only by the later operations.
            foreach (string component in components[..^1])
            {
                if (OperatingSystem.IsWindows())
                {
                    _directories.Add(NoFollowNative.OpenWindowsRelative(
                        Parent, component, true,
                        DirectoryAccess, false, false));
                }
                else
                {
                    _directories.Add(NoFollowNative.Own(NoFollowNative.OpenAt(
                        NoFollowNative.Fd(Parent), component,
                        NoFollowNative.DirectoryFlag | NoFollowNative.NoFollow |
                        NoFollowNative.CloseOnExec)));
                }
            }
        }
        catch (NoFollowViolationException exception)
        {
            Dispose();
            throw Unsafe(exception.Error);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads at most maximumBytes in chunks of at most 8192 bytes; with a limit of 10000 it reads
    /// 8192 and then at most 1808 bytes. A limit of 0 returns an empty array. When OpenExisting
    /// returns null, Read returns null despite its non-nullable return type.
    /// </summary>
    public byte[] Read(int maximumBytes = int.MaxValue)
    {
        using SafeFileHandle? file = OpenExisting();
        if (file is null) return null!;
        using FileStream stream = new(file, FileAccess.Read);
        using MemoryStream memory = new();
        byte[] buffer = new byte[Math.Min(8192, maximumBytes)];
        while (memory.Length < maximumBytes)
        {
            int count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length,
                maximumBytes - memory.Length));
            if (count == 0) break;
            memory.Write(buffer, 0, count);
        }
        return memory.ToArray();
    }

    /// <summary>
    /// Opening and immediately closing the file runs every check in OpenExistingCore without
    /// reading content.
    /// </summary>
    public void ValidateExisting()
    {
        using SafeFileHandle? file = OpenExisting();
    }

    private SafeFileHandle? OpenExisting()
    {
        try { return OpenExistingCore(); }
        catch (NoFollowViolationException exception) { throw Unsafe(exception.Error); }
    }

    private SafeFileHandle? OpenExistingCore()
    {
        if (_name.Length == 0) throw Unsafe(0);
        // Before the name is opened, the code confirms that the directory handle still sits at the
        // expected path.
        ValidateParentLocation();
        if (OperatingSystem.IsWindows())
        {
            return NoFollowNative.OpenWindowsRelative(
                Parent,
                _name,
                false,
                NoFollowNative.GenericRead | NoFollowNative.Synchronize,
                false,
                true);
        }

        int descriptor = NoFollowNative.OpenAt(
            NoFollowNative.Fd(Parent), _name,
            NoFollowNative.NoFollow | NoFollowNative.CloseOnExec | NoFollowNative.NonBlock);
        // One specific error code means the file is absent and yields null; every other error
        // throws.
        if (descriptor < 0)
        {
            int error = Marshal.GetLastPInvokeError();
            if (error == 2) return null;
            throw Unsafe(error);
        }
        SafeFileHandle handle = NoFollowNative.Own(descriptor);
        // The handle is closed if the regular-file check fails, so a rejected file does not leak a
        // descriptor.
        try { NoFollowNative.CheckUnixRegular(handle); }
        catch { handle.Dispose(); throw; }
        return handle;
    }

    /// <summary>
    /// Asks the operating system for the current path of the Parent handle and requires an exact
    /// ordinal match with _directoryPath. macOS uses fcntl and reads up to the first NUL; Linux
    /// reads the /proc/self/fd link and treats a result that fills the whole 4096-byte buffer as an
    /// error. Windows skips this check.
    /// </summary>
    private void ValidateParentLocation()
    {
        if (OperatingSystem.IsWindows())
            return;

        byte[] buffer = new byte[4096];
        int count;
        if (NoFollowNative.Mac)
        {
            if (NoFollowNative.FcntlPath(NoFollowNative.Fd(Parent), 50, buffer) != 0)
                throw Unsafe(Marshal.GetLastPInvokeError());

            count = Array.IndexOf(buffer, (byte)0);
            if (count < 0) throw Unsafe(0);
        }
        else
        {
            count = (int)NoFollowNative.ReadLink(
                $"/proc/self/fd/{NoFollowNative.Fd(Parent)}",
                buffer,
                (nuint)buffer.Length);
            if (count < 0 || count == buffer.Length)
                throw Unsafe(Marshal.GetLastPInvokeError());
        }

        if (!string.Equals(Encoding.UTF8.GetString(buffer, 0, count), _directoryPath,
            StringComparison.Ordinal))
        {
            throw Unsafe(0);
        }
    }

    public void Replace(byte[] content, bool executable)
    {
        ValidateExisting();
        // A fresh random name in the same directory as the target, so the later rename stays
        // within one directory.
        string temporary = $".zensavex-resolve-{Guid.NewGuid():N}";
        bool replaced = false;
        bool createdTemporary = false;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using SafeFileHandle handle = NoFollowNative.OpenWindowsRelative(
                    Parent, temporary, false,
                    WriteAccess,
                    true, false);
                // Set only after creation succeeds, so the finally block never deletes a file it
                // did not create.
                createdTemporary = true;
                using FileStream stream = new(handle, FileAccess.Write);
                stream.Write(content);
                stream.Flush(true);
                // The target is checked again immediately before the rename, after the content has
                // been written and flushed.
                ValidateExisting();
                NoFollowNative.RenameWindowsRelative(handle, Parent, _name);
            }
            else
            {
                int flags = 1 | (NoFollowNative.Mac ? 2560 : 192) |
                            NoFollowNative.NoFollow | NoFollowNative.CloseOnExec;
                using (SafeFileHandle handle = NoFollowNative.Own(NoFollowNative.OpenAt(
                    NoFollowNative.Fd(Parent), temporary, flags, 384)))
                {
                    createdTemporary = true;
                    using FileStream stream = new(handle, FileAccess.Write);
                    stream.Write(content);
                    // The executable flag selects between two permission modes; only this Unix
                    // branch applies it.
                    if (NoFollowNative.Fchmod(NoFollowNative.Fd(handle), executable ? 493 : 420) != 0)
                        throw Unsafe(Marshal.GetLastPInvokeError());
                    stream.Flush(true);
                }
                // The temporary file's handle is closed before the check and rename on this
                // branch.
                ValidateExisting();
                if (NoFollowNative.RenameAt(
                        NoFollowNative.Fd(Parent), temporary,
                        NoFollowNative.Fd(Parent), _name) != 0)
                {
                    throw Unsafe(Marshal.GetLastPInvokeError());
                }
            }
            replaced = true;
        }
        catch (NoFollowViolationException exception)
        {
            throw Unsafe(exception.Error);
        }
        finally
        {
            // Whatever fails after creation, the leftover temporary file is removed; after a
            // successful rename nothing is deleted.
            if (!replaced && createdTemporary)
            {
                if (OperatingSystem.IsWindows()) NoFollowNative.DeleteWindowsRelative(Parent, temporary);
                else NoFollowNative.UnlinkAt(NoFollowNative.Fd(Parent), temporary, 0);
            }
        }
    }

    public static string CanonicalRoot(string root)
    {
        try { return NoFollowNative.CanonicalRoot(root); }
        catch (NoFollowViolationException exception) { throw Unsafe(exception.Error); }
    }

    /// <summary>
    /// Error 0 produces an exception with no inner exception; any other code is wrapped in a
    /// Win32Exception.
    /// </summary>
    private static InvalidOperationException Unsafe(int error = 0)
        => new("This conflict cannot be edited safely. Resolve it with Git, then refresh.",
            error == 0 ? null : new Win32Exception(error));

    public void Dispose()
    {
        _repositoryMarker?.Dispose();
        // Handles are closed from innermost to outermost, and clearing the list makes a repeated
        // Dispose leave the directory list untouched.
        for (int i = _directories.Count - 1; i >= 0; i--) _directories[i].Dispose();
        _directories.Clear();
    }
}
