using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Unicode;
using Zensavex.Application.Services;

namespace Zensavex.App.Services.Skills;

/// <summary>
/// Reads under a skill's directory for the file panel. Nothing here writes, follows a link, or
/// runs anything.
/// </summary>
/// <remarks>
/// <para>
/// Both operations run on the thread pool with <c>Task.Run</c>.
/// </para>
/// </remarks>
public sealed class SkillFolderReader : ISkillFolderReader
{
    internal const int DefaultMaxDepth = 8;
    internal const int DefaultMaxEntries = 500;

    /// <summary>
    /// Entries examined before the walk stops looking. Without it a skill holding 10,000 nested
    /// directories would still enumerate all of them while <see cref="DefaultMaxEntries"/> only
    /// silently forgot most rows.
    /// </summary>
    internal const int DefaultMaxCounted = 20_000;

    internal const int MaxPreviewBytes = 64 * 1024;
    private const int SniffBytes = 8 * 1024;

    // The cloud recall flags are repeated here rather than taken from another layer.
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
    private const FileAttributes CloudAttributes = FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess;

    /// <summary>
    /// Directories the walk lists but never descends. Everything else is shown as generic
    /// content too, because <c>references/</c>, <c>examples/</c> etc. are plausible content
    /// directories and a closed allow-list would blind the panel to them.
    /// </summary>
    private static readonly HashSet<string> SkippedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", ".venv", "__pycache__"
    };

    private static readonly EnumerationOptions ChildrenOnly = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false,
        MatchType = MatchType.Simple,
    };

    private static readonly SkillFolderListing UnreadableListing = new([], 0, false, true);

    private readonly int _maxDepth;
    private readonly int _maxEntries;
    private readonly int _maxCounted;

    public SkillFolderReader()
        : this(DefaultMaxDepth, DefaultMaxEntries, DefaultMaxCounted)
    {
    }

    /// <remarks>Bounds are parameters so the tests can reach them cheaply.</remarks>
    internal SkillFolderReader(int maxDepth, int maxEntries, int maxCounted)
    {
        _maxDepth = maxDepth;
        _maxEntries = maxEntries;
        _maxCounted = maxCounted;
    }

    public Task<SkillFolderListing> ListAsync(string skillDirectory, CancellationToken ct = default)
        => Task.Run(() => List(skillDirectory, ct), ct);

    public Task<SkillFilePreview> ReadAsync(string skillDirectory, string relativePath, CancellationToken ct = default)
        => Task.Run(() => Read(skillDirectory, relativePath, ct), ct);

    private SkillFolderListing List(string skillDirectory, CancellationToken ct)
    {
        try
        {
            var root = new DirectoryInfo(Path.GetFullPath(skillDirectory));

            List<FileSystemInfo> first;
            try
            {
                // One past the counting cap, so a root with more children than the walk may count
                // still materialises a bounded list.
                first = ReadChildren(root, _maxCounted + 1, isRoot: true, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A root that cannot be listed is reported as unreadable. A directory below it is
                // reported as a plain directory row.
                return UnreadableListing;
            }

            var walk = new Walk(_maxEntries, _maxCounted);
            var pending = new Queue<(DirectoryInfo Info, string Relative, int Depth)>();
            // Root children sit at depth 1. Directories whose depth is below the limit are queued,
            // which makes the walk breadth-first.
            if (!AddChildren(walk, pending, first, parentRelativePath: null, depth: 1, ct))
            {
                return walk.ToListing();
            }

            while (pending.Count > 0)
            {
                var (info, relative, depth) = pending.Dequeue();

                List<FileSystemInfo> children;
                try
                {
                    // One past the remaining budget, so a huge subdirectory materialises only
                    // as many entries as the walk can still count.
                    children = ReadChildren(info, walk.Room + 1, isRoot: false, ct);
                }
                catch (DirectoryNotFoundException)
                {
                    // Gone between listing the parent and reading it: omit, do not error.
                    continue;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A subdirectory that cannot be read still shows as a directory row, and it
                    // uses one slot of the counting budget.
                    if (!walk.Add(new SkillFileEntry(relative, SkillFileKind.Directory, null)))
                    {
                        break;
                    }
                    continue;
                }

                if (!AddChildren(walk, pending, children, relative, depth + 1, ct))
                {
                    break;
                }
            }

            return walk.ToListing();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation from this token escapes. Any other OperationCanceledException
            // falls through to the unreadable listing.
            throw;
        }
        catch (Exception)
        {
            return UnreadableListing;
        }
    }

    private bool AddChildren(
        Walk walk,
        Queue<(DirectoryInfo Info, string Relative, int Depth)> pending,
        List<FileSystemInfo> children,
        string? parentRelativePath,
        int depth,
        CancellationToken ct)
    {
        foreach (var child in children)
        {
            ct.ThrowIfCancellationRequested();

            var relative = parentRelativePath is null ? child.Name : parentRelativePath + "/" + child.Name;

            SkillFileEntry entry;
            if (IsLink(child))
            {
                entry = new SkillFileEntry(relative, ClassifyLink(child), null);
            }
            else if (IsDirectory(child))
            {
                // A directory stays a listed row without being descended when it is at the depth
                // limit, has a skipped name, or carries a cloud attribute. Descending a cloud
                // placeholder could pull it down.
                if (depth < _maxDepth && !SkippedDirectoryNames.Contains(child.Name)
                    && (SafeAttributes(child) & CloudAttributes) == 0)
                {
                    // `new DirectoryInfo`, not the enumerated instance, so no cached state
                    // from the enumeration is carried into the later read.
                    pending.Enqueue((new DirectoryInfo(child.FullName), relative, depth));
                    // The row for a queued directory is added later, when it is dequeued, so the
                    // walk never adds it from here.
                    continue;
                }
                entry = new SkillFileEntry(relative, SkillFileKind.Directory, null);
            }
            else
            {
                entry = new SkillFileEntry(relative, SkillFileKind.File, SafeLength(child));
            }

            if (!walk.Add(entry))
            {
                return false;
            }
        }

        return true;
    }

    private static List<FileSystemInfo> ReadChildren(DirectoryInfo directory, int budget, bool isRoot, CancellationToken ct)
    {
        var children = new List<FileSystemInfo>();
        foreach (var child in directory.EnumerateFileSystemInfos("*", ChildrenOnly))
        {
            ct.ThrowIfCancellationRequested();
            children.Add(child);
            if (children.Count >= budget)
            {
                break;
            }
        }

        // Ordinal throughout: no culture rule in this app.
        children.Sort((a, b) =>
        {
            // SKILL.md sorts first only at the root. Deeper names sort ordinally, and the final
            // listing is sorted again anyway.
            if (isRoot)
            {
                var aSkill = IsSkillFile(a.Name);
                var bSkill = IsSkillFile(b.Name);
                if (aSkill != bSkill)
                {
                    return aSkill ? -1 : 1;
                }
            }
            return string.CompareOrdinal(a.Name, b.Name);
        });

        return children;
    }

    private static bool IsSkillFile(string relativePath)
        => string.Equals(relativePath, "SKILL.md", StringComparison.OrdinalIgnoreCase);

    /// <remarks>
    /// A reparse point only counts as a link when it reports a <c>LinkTarget</c>; if the
    /// lookup throws, the entry is treated as a link.
    /// </remarks>
    private static bool IsLink(FileSystemInfo info)
    {
        try
        {
            // A reparse point with no LinkTarget, such as a cloud placeholder, is treated as an
            // ordinary entry rather than a link.
            return info.Attributes.HasFlag(FileAttributes.ReparsePoint) && info.LinkTarget is not null;
        }
        catch (Exception)
        {
            // Attributes refused, so whether this is a link is unknown — report it as one
            // rather than recursing blind.
            return true;
        }
    }

    private static bool IsDirectory(FileSystemInfo info)
        => info is DirectoryInfo || SafeAttributes(info).HasFlag(FileAttributes.Directory);

    /// <summary>Where a link points, as far as can be told without reading through it.</summary>
    private static SkillFileKind ClassifyLink(FileSystemInfo link)
    {
        try
        {
            // Resolving the final target reads only metadata and never opens the target's
            // contents.
            var target = link.ResolveLinkTarget(returnFinalTarget: true);
            if (target is null)
            {
                return SkillFileKind.BrokenLink;
            }
            return File.GetAttributes(target.FullName).HasFlag(FileAttributes.Directory)
                ? SkillFileKind.DirectoryLink
                : SkillFileKind.FileLink;
        }
        catch (UnauthorizedAccessException)
        {
            // Access being refused does not make the link broken, so it is not reported as one.
            return SkillFileKind.FileLink;
        }
        catch (Exception)
        {
            return SkillFileKind.BrokenLink;
        }
    }

    /// <remarks>
    /// Reading attributes can throw or yield <c>-1</c>; both are treated as "no verdict" so one
    /// unreadable child cannot abort the whole listing.
    /// </remarks>
    private static FileAttributes SafeAttributes(FileSystemInfo info)
    {
        try
        {
            var attributes = info.Attributes;
            // An attribute value of -1 is the "no verdict" value named in the remarks, so it
            // becomes None.
            return attributes == (FileAttributes)(-1) ? FileAttributes.None : attributes;
        }
        catch (Exception)
        {
            return FileAttributes.None;
        }
    }

    /// <summary>
    /// Size metadata for the summary. Never opened, so a pure cloud stub keeps the length the
    /// directory entry already holds rather than reading as 0 bytes.
    /// </summary>
    private static long? SafeLength(FileSystemInfo info)
    {
        try
        {
            return info is FileInfo file ? file.Length : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static SkillFilePreview Read(string skillDirectory, string relativePath, CancellationToken ct)
    {
        // Both checks in order: containment first, then the link walk from the resolved root.
        if (!SkillPathContainment.TryResolveLexically(
            skillDirectory, relativePath, out var root, out var fullPath))
        {
            return Refused();
        }

        // A link at the leaf gets a metadata-only preview. A link anywhere above the leaf refuses
        // the whole path.
        switch (SkillPathContainment.FindLink(root, fullPath))
        {
            case SkillPathContainment.LinkPosition.Leaf:
                return Preview(SkillFilePreviewKind.Link, fullPath);
            case SkillPathContainment.LinkPosition.Ancestor:
                return Refused();
        }

        try
        {
            ct.ThrowIfCancellationRequested();

            var attributes = File.GetAttributes(fullPath);
            if (attributes.HasFlag(FileAttributes.Directory))
            {
                return Preview(SkillFilePreviewKind.Unavailable, fullPath);
            }

            var length = new FileInfo(fullPath).Length;
            // The stat is checked against the length just read, so a file swapped between the two
            // calls gives no Mac status.
            var macStatus = MacFileStatus.TryGet(fullPath, length);
            // The cloud check comes before the size check, so a cloud-only file is reported as
            // such even when it is large.
            if ((attributes & CloudAttributes) != 0 || macStatus is { DatalessBitSet: true })
            {
                return Preview(SkillFilePreviewKind.CloudOnly, fullPath, length);
            }
            if (macStatus is { RegularFile: false })
            {
                return Preview(SkillFilePreviewKind.Unavailable, fullPath, length);
            }

            if (length > MaxPreviewBytes)
            {
                return Preview(SkillFilePreviewKind.TooLarge, fullPath, length);
            }

            // The buffer holds one byte past the cap, so a file that grew past the cap shows up as
            // a read longer than MaxPreviewBytes.
            var head = new byte[MaxPreviewBytes + 1];

            // A bounded read of at most one byte past the preview cap, sharing the file with
            // any writer or deleter.
            int read;
            using (var stream = new FileStream(
                fullPath,
                new FileStreamOptions
                {
                    Mode = FileMode.Open,
                    Access = FileAccess.Read,
                    Share = FileShare.ReadWrite | FileShare.Delete,
                    Options = FileOptions.SequentialScan,
                }))
            {
                read = ReadUpTo(stream, head, ct);
            }

            // The file can have grown after the stat, so the size read wins over the stale one.
            if (read > MaxPreviewBytes)
            {
                // Taking the larger of the two sizes keeps the reported size from falling below
                // the stat when the read stopped at cap+1.
                return Preview(SkillFilePreviewKind.TooLarge, fullPath, Math.Max(length, read));
            }

            // Containment is checked again AFTER the read: a link that appeared meanwhile
            // withdraws the preview.
            if (SkillPathContainment.FindLink(root, fullPath) != SkillPathContainment.LinkPosition.None)
            {
                return Refused();
            }

            var span = head.AsSpan(0, read);
            if (!LooksLikeText(span))
            {
                return Preview(SkillFilePreviewKind.Binary, fullPath, read);
            }

            // Only a UTF-8 BOM is removed. The sniff has already rejected any input that is not
            // valid UTF-8.
            if (span.StartsWith("\uFEFF"u8))
            {
                // The BOM is three bytes. A file made of only a BOM leaves an empty span and an
                // empty body.
                span = span[3..];
            }
            var text = Encoding.UTF8.GetString(span);

            if (IsMarkdown(fullPath))
            {
                var (frontmatter, body) = SkillFrontmatter.Split(text);
                return new SkillFilePreview(
                    SkillFilePreviewKind.Markdown,
                    fullPath,
                    SizeBytes: read,
                    Text: body,
                    Frontmatter: frontmatter);
            }

            return new SkillFilePreview(SkillFilePreviewKind.Text, fullPath, SizeBytes: read, Text: text, Frontmatter: null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (FileNotFoundException)
        {
            // A file deleted after the link checks is reported as Missing, not as an error.
            return Preview(SkillFilePreviewKind.Missing, fullPath);
        }
        catch (DirectoryNotFoundException)
        {
            return Preview(SkillFilePreviewKind.Missing, fullPath);
        }
        catch (Exception)
        {
            return Preview(SkillFilePreviewKind.Unavailable, fullPath);
        }
    }

    /// <remarks>
    /// A refused path carries no path at all: there is nothing here worth revealing.
    /// </remarks>
    private static SkillFilePreview Refused()
        => new(SkillFilePreviewKind.Refused, string.Empty, null, null, null);

    /// <summary>
    /// <paramref name="fullPath"/> is the path the caller verified; the preview carries no body.
    /// </summary>
    private static SkillFilePreview Preview(SkillFilePreviewKind kind, string fullPath, long? size = null)
        => new(kind, fullPath, SizeBytes: size, Text: null, Frontmatter: null);

    /// <summary>
    /// <see cref="Stream.Read(byte[], int, int)"/> may return short counts, so the preview loop
    /// fills the buffer, one byte past the legal maximum, and stops — an unbounded read of the
    /// whole file is the failure this cap exists to prevent.
    /// </summary>
    private static int ReadUpTo(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            ct.ThrowIfCancellationRequested();
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0)
            {
                break;
            }
            total += read;
        }
        return total;
    }

    /// <summary>
    /// The text/binary rule — NUL first, then strict UTF-8.
    /// </summary>
    /// <remarks>
    /// Leniency is the defect: a lenient decoder reads non-UTF-8 content as UTF-8 with lossy
    /// substitution and no error. Malformed input is binary.
    /// </remarks>
    internal static bool LooksLikeText(ReadOnlySpan<byte> content)
    {
        // Only the first 8 KiB is judged, so a NUL byte or bad byte later in a 64 KiB file does
        // not make it binary.
        var sniff = content[..Math.Min(content.Length, SniffBytes)];
        if (sniff.IndexOf((byte)0) >= 0)
        {
            return false;
        }

        // When the sniff cut the content, a multibyte character split at the 8 KiB edge returns
        // NeedMoreData, and that counts as text.
        var isFinalBlock = sniff.Length == content.Length;
        // One char per byte is enough for UTF-8 to UTF-16, and the extra slot keeps the rental
        // non-empty for empty content.
        var scratch = ArrayPool<char>.Shared.Rent(sniff.Length + 1);
        try
        {
            var status = Utf8.ToUtf16(sniff, scratch, out _, out _, replaceInvalidSequences: false, isFinalBlock);
            return status == OperationStatus.Done
                || (!isFinalBlock && status == OperationStatus.NeedMoreData);
        }
        finally
        {
            ArrayPool<char>.Shared.Return(scratch);
        }
    }

    private static bool IsMarkdown(string path)
    {
        var extension = Path.GetExtension(path);
        return extension.Equals(".md", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".markdown", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts every entry the walk sees and keeps the first <c>maxEntries</c> of them; once
    /// <c>maxCounted</c> is reached the walk is capped.
    /// </summary>
    private sealed class Walk
    {
        private readonly int _maxEntries;
        private readonly int _maxCounted;
        private readonly List<SkillFileEntry> _kept;
        private int _total;
        private bool _capped;

        public Walk(int maxEntries, int maxCounted)
        {
            _maxEntries = maxEntries;
            _maxCounted = maxCounted;
            _kept = new List<SkillFileEntry>();
        }

        /// <summary>
        /// Room is never negative, so ReadChildren with Room + 1 always reads at least one entry.
        /// That entry lets Add notice the cap.
        /// </summary>
        public int Room => Math.Max(0, _maxCounted - _total);

        public bool Add(SkillFileEntry entry)
        {
            // Add is refused only when one more entry arrives after the budget is used up. The cap
            // flag therefore means at least one entry was seen and not counted.
            if (_total >= _maxCounted)
            {
                _capped = true;
                return false;
            }

            _total++;
            if (_kept.Count < _maxEntries)
            {
                _kept.Add(entry);
            }
            return true;
        }

        public SkillFolderListing ToListing()
        {
            _kept.Sort((a, b) =>
            {
                var aSkill = IsSkillFile(a.RelativePath);
                var bSkill = IsSkillFile(b.RelativePath);
                if (aSkill != bSkill)
                {
                    return aSkill ? -1 : 1;
                }
                return string.CompareOrdinal(a.RelativePath, b.RelativePath);
            });

            // The second value counts entries that were seen but not kept. For example, 700
            // entries with a limit of 500 gives 500 kept and 200 hidden.
            return new SkillFolderListing(_kept, _total - _kept.Count, _capped, false);
        }
    }

    /// <summary>
    /// The Mac status of <paramref name="path"/> — <c>S_IFREG</c> and the dataless flag —
    /// from one <c>lstat</c>.
    /// </summary>
    /// <remarks>
    /// Mode, size and flags are read at fixed <c>struct stat</c> offsets rather than
    /// marshalled, and a result whose size does not match is discarded.
    /// </remarks>
    internal static class MacFileStatus
    {
        private const string LibSystem = "/usr/lib/libSystem.dylib";
        private const int BufferSize = 256;
        /// <summary>
        /// These offsets follow the 64-bit inode struct stat layout: st_mode at byte 4, st_size at
        /// byte 96 and st_flags at byte 116.
        /// </summary>
        private const int ModeOffset = 4;
        private const int SizeOffset = 96;
        private const int FlagsOffset = 116;
        private const ushort TypeMask = 0xF000;
        private const ushort RegularFile = 0x8000;
        private const uint DatalessFlag = 0x4000_0000;

        // Two exports: plain `lstat` and the `lstat$INODE64` variant used by x64 processes.
        [DllImport(LibSystem, EntryPoint = "lstat", CharSet = CharSet.Ansi)]
        private static extern int LStat([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [Out] byte[] buffer);

        [DllImport(LibSystem, EntryPoint = "lstat$INODE64", CharSet = CharSet.Ansi)]
        private static extern int LStatInode64([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [Out] byte[] buffer);

        /// <returns>
        /// <see langword="null"/> when there is no status to trust: another OS, a failing lstat,
        /// or a result naming a different file.
        /// </returns>
        public static (bool RegularFile, bool DatalessBitSet)? TryGet(string path, long expectedSize)
        {
            if (!OperatingSystem.IsMacOS())
            {
                return null;
            }

            try
            {
                var buffer = new byte[BufferSize];
                // The import is chosen on the architecture the process is running as, not the
                // one it was built for.
                var result = RuntimeInformation.ProcessArchitecture == Architecture.X64
                    ? LStatInode64(path, buffer)
                    : LStat(path, buffer);
                // lstat returns 0 on success. Any other result, such as a missing file, means
                // there is no status to trust.
                if (result != 0)
                {
                    return null;
                }

                // A result naming a different file is wrong data, not a missing status.
                if (BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(SizeOffset)) != expectedSize)
                {
                    return null;
                }

                var mode = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(ModeOffset));
                var flags = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(FlagsOffset));
                return ((mode & TypeMask) == RegularFile, (flags & DatalessFlag) != 0);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
