using System.IO.Compression;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>
/// Caps on what one archive may ask to unpack (tar‑bomb guard). Only numbers.
/// </summary>
public sealed record SkillArchiveLimits(int MaxEntries = 2000, long MaxUncompressedBytes = 52428800);

/// <summary>
/// What one extraction did. <c>Ok=false</c> carries the reason; nothing here
/// throws for a bad archive, so the caller never keeps a half‑unpacked folder
/// as if it were a package.
/// </summary>
public sealed record SkillArchiveResult(bool Ok, string? Error, int Files);

/// <summary>
/// Pulls one package folder out of a GitHub codeload archive.
/// </summary>
/// <remarks>
/// The archive is untrusted network bytes, so the checks are what matter:
///  • exactly one top folder (codeload is <c>&lt;repo&gt;‑&lt;ref&gt;/</c>) and it
///    must hold the wanted folder — refused outright otherwise;
///  • the wanted folder is a prefix, never a substring, and only relative
///    segments are accepted (<c>..</c>, an absolute root or a drive letter is a
///    refusal, not an arithmetic fix‑up);
///  • a symbolic link is refused — it is the classic way to write outside the
///    destination;
///  • entry and byte counts stop at the configured caps (a tar bomb);
///  • the destination must not exist yet; an existing one is refused.
/// Every written path is resolved against the destination root and re‑checked,
/// so no spelling of a name can land outside it.
/// </remarks>
public static class SkillArchiveExtractor
{
    /// <summary>
    /// These are the Unix st_mode type and permission bits as zip tools store them.
    /// </summary>
    private const int UnixFileTypeMask = 0xF000;
    private const int UnixSymlink = 0xA000;
    private const int UnixAnyExecute = 0x1 | 0x8 | 0x40;

    /// <summary>Extracts <paramref name="folderInRepo"/> into <paramref name="destination"/>.</summary>
    public static SkillArchiveResult ExtractFolder(Stream zip, string folderInRepo, string destination, SkillArchiveLimits limits)
    {
        ArgumentNullException.ThrowIfNull(zip);
        ArgumentNullException.ThrowIfNull(folderInRepo);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        ArgumentNullException.ThrowIfNull(limits);

        var wanted = NormaliseFolder(folderInRepo);
        if (wanted is null)
        {
            return Fail($"The folder path '{folderInRepo}' is not a plain relative path.");
        }

        // The destination is made absolute once, and every later containment check compares
        // against this exact string.
        var destinationRoot = Path.GetFullPath(destination);
        // A file at the destination counts as existing too, so nothing already on disk is ever
        // merged into or replaced.
        if (Directory.Exists(destinationRoot) || File.Exists(destinationRoot))
        {
            return Fail("The destination already exists.");
        }

        // A bad stream is a refusal, not a throw.
        ZipArchive archive;
        try
        {
            // leaveOpen keeps the caller's stream alive after the archive is disposed; the caller
            // still owns it.
            archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException or ArgumentException)
        {
            return Fail($"The archive could not be read: {ex.Message}");
        }

        List<(ZipArchiveEntry Entry, string Relative)> files;
        using (archive)
        {
            var limited = Plan(archive, wanted, limits);
            if (limited.Error is not null)
            {
                return Fail(limited.Error);
            }

            files = limited.Files;
            try
            {
                // The directory is created only after the plan passes, so a refused archive leaves
                // nothing on disk.
                Directory.CreateDirectory(destinationRoot);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Fail($"The destination could not be created: {ex.Message}");
            }

            try
            {
                // Directories are written first, even the empty ones, so the
                // tree is final before a single body byte lands.
                var refused = Write(files, limited.Directories, destinationRoot, limits);
                if (refused is not null)
                {
                    // "Never kept as if it were done" includes the folder itself.
                    SkillArchiveExtractor.TryDelete(destinationRoot);
                    return Fail(refused);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
            {
                SkillArchiveExtractor.TryDelete(destinationRoot);
                return Fail($"Extracting the archive failed: {ex.Message}");
            }
        }

        // The count covers files only; directories created on the way are not included.
        return new SkillArchiveResult(true, null, files.Count);
    }

    /// <summary>
    /// Walks the entry list once, producing what to unpack and refusing what may not be: an
    /// absolute or unsafe name, a symlink, more entries than allowed, more bytes than declared,
    /// or a folder that was never seen. This is the whole of the validation; writing then only
    /// acts on a plan that has already passed it.
    /// </summary>
    private static ArchivePlan Plan(ZipArchive archive, string folder, SkillArchiveLimits limits)
    {
        var files = new List<(ZipArchiveEntry Entry, string Relative)>();
        var directories = new List<string>();
        ArchivePlan Refuse(string error) => new(error, files, directories);

        string? top = null;
        var foundFolder = false;
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName;
            // An empty first segment is an absolute path.
            var slash = name.IndexOf('/');
            var head = slash < 0 ? name : name[..slash];
            if (head.Length == 0)
            {
                return Refuse($"The archive holds an absolute path: '{name}'.");
            }

            // The first entry fixes the top folder, and every later entry must share it exactly,
            // case included.
            top ??= head;
            if (!string.Equals(head, top, StringComparison.Ordinal))
            {
                return Refuse("The archive does not have a single top folder.");
            }

            // The trailing slash keeps the match to whole segments, so "skills/x" does not also
            // take "skills/xy/...".
            var prefix = folder.Length == 0 ? $"{top}/" : $"{top}/{folder}/";
            if (!name.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            foundFolder = true;
            // Example: with top "repo-main" and folder "skills/x", the entry
            // "repo-main/skills/x/bin/run" gives relative "bin/run"; the folder's own entry gives
            // an empty relative and is skipped.
            var relative = name[prefix.Length..];
            if (relative.Length == 0)
            {
                continue;
            }

            var directory = relative.EndsWith('/');
            var stem = directory ? relative[..^1] : relative;
            var unsafeReason = UnsafeReason(stem);
            if (unsafeReason is not null)
            {
                return Refuse($"The archive entry '{name}' {unsafeReason}.");
            }

            // A symlink is the classic way to write outside a destination; codeload
            // never ships one. Only the symlink type code is refused.
            var unixMode = (entry.ExternalAttributes >> 16) & 0xFFFF;
            if ((unixMode & UnixFileTypeMask) == UnixSymlink)
            {
                return Refuse($"The archive entry '{name}' is a symbolic link.");
            }

            if (directory)
            {
                directories.Add(relative[..^1]);
                continue;
            }

            files.Add((entry, relative));
            // Directories do not count toward MaxEntries; only file entries do, and the refusal
            // comes on the first file past the cap.
            if (files.Count > limits.MaxEntries)
            {
                return Refuse($"The folder holds more than {limits.MaxEntries} files.");
            }

            // Measure on the decompressed side: a tar bomb declares small
            // compressed sizes, and the declared length is all there is to
            // test before a single byte is read.
            if (entry.Length > limits.MaxUncompressedBytes)
            {
                return Refuse($"The folder unpacks to more than {limits.MaxUncompressedBytes} bytes.");
            }
        }

        // No entries at all leaves top unset, which is reported apart from a missing folder.
        if (top is null)
        {
            return Refuse("The archive is empty.");
        }

        if (!foundFolder)
        {
            return Refuse($"The folder '{folder}' is not in the archive.");
        }

        // A folder that holds only directories is refused as empty, even though it was found.
        return files.Count == 0 ? Refuse($"The folder '{folder}' holds no files.") : new ArchivePlan(null, files, directories);
    }

    // Declared lengths can lie, so the bytes actually written are counted
    // against the cap as well.
    private static string? Write(List<(ZipArchiveEntry Entry, string Relative)> files, List<string> directories, string destinationRoot, SkillArchiveLimits limits)
    {
        foreach (var directory in directories)
        {
            var full = Resolve(destinationRoot, directory);
            if (full is null)
            {
                return $"The archive entry '{directory}/' escapes the destination.";
            }

            Directory.CreateDirectory(full);
        }

        long total = 0;
        var buffer = new byte[81_920];
        foreach (var (entry, relative) in files)
        {
            var full = Resolve(destinationRoot, relative);
            if (full is null)
            {
                return $"The archive entry '{relative}' escapes the destination.";
            }

            // A file may sit in a folder that had no directory entry of its own, so its parent is
            // created here too.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            using (var body = entry.Open())
            using (var output = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                int read;
                while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The total is counted over the whole folder, not per file, and is checked
                    // before the chunk is written, so the file that crosses the cap never gets
                    // those bytes.
                    total += read;
                    if (total > limits.MaxUncompressedBytes)
                    {
                        return $"The folder unpacks to more than {limits.MaxUncompressedBytes} bytes.";
                    }

                    output.Write(buffer, 0, read);
                }
            }

            // An entry marked executable stays executable, so an installed
            // command can run.
            if (!OperatingSystem.IsWindows() && (((entry.ExternalAttributes >> 16) & 0xFFFF) & UnixAnyExecute) != 0)
            {
                File.SetUnixFileMode(full, File.GetUnixFileMode(full) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
        }

        return null;
    }

    // "lib" and "lib/" are the same folder; anything that is not segments of
    // a relative path is refused rather than reinterpreted.
    private static string? NormaliseFolder(string folderInRepo)
    {
        // Outer spaces and slashes are dropped, so "/lib/" and "lib" give "lib"; an all-slash or
        // blank input means the whole top folder.
        var trimmed = folderInRepo.Trim().Trim('/');
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        return UnsafeReason(trimmed) is not null ? null : trimmed;
    }

    // Why one relative name may not be written or entered — null when it is safe. Empty names and
    // '\' are rejected alongside '..': otherwise "dir//file" collapses in Path.GetFullPath to a
    // sibling path that passes the containment check. Lists reasons so the refusal is precise.
    private static string? UnsafeReason(string relative)
    {
        if (relative.Length == 0)
        {
            return "has an empty name";
        }

        if (relative.Contains('\\'))
        {
            return "has a backslash in its name";
        }

        if (relative.Contains('\0'))
        {
            return "has a NUL in its name";
        }

        // An absolute path on either platform's rules (and the case a bare
        // leading '/' really is).
        if (relative.StartsWith('/') || Path.IsPathRooted(relative))
        {
            return "is an absolute path";
        }

        // A leading, trailing or doubled slash gives an empty segment and is refused here.
        foreach (var segment in relative.Split('/'))
        {
            if (segment.Length == 0)
            {
                return "has an empty path segment";
            }

            if (segment is "." or "..")
            {
                return "has a '.' or '..' segment";
            }

            // ':' is a drive‑letter prefix on Windows or an NTFS stream name.
            if (segment.Contains(':'))
            {
                return "has a drive letter or ':' in its name";
            }
        }

        return null;
    }

    // Containment is re‑checked after the combine, not trusted: a name we did
    // not mean to write is refused rather than wrapped.
    private static string? Resolve(string root, string relative)
    {
        // Forward slashes from the archive become the platform separator before GetFullPath
        // collapses the path.
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var rootWithSeparator = Path.EndsInDirectorySeparator(root)
            ? root
            : $"{root}{Path.DirectorySeparatorChar}";
        // Comparing against the root plus a separator stops a sibling such as "dest-evil" from
        // matching "dest". The root itself never matches, so an empty relative cannot resolve.
        return full.StartsWith(rootWithSeparator, StringComparison.Ordinal) ? full : null;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleanup is best‑effort; the refusal is what the caller reports.
        }
    }

    /// <summary>
    /// Files is always 0 on failure, even when some were already written and then deleted.
    /// </summary>
    private static SkillArchiveResult Fail(string error) => new(Ok: false, error, Files: 0);

    // Pure intent: what to unpack, and the one reason not to.
    private sealed record ArchivePlan(
        string? Error,
        List<(ZipArchiveEntry Entry, string Relative)> Files,
        List<string> Directories);
}
