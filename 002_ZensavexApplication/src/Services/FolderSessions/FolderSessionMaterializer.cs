using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Copies the non-Git half of the folder: the loose files, the symlinks and the folders that
/// hold nothing. Streams only - nothing is read whole.
/// </summary>
internal sealed class FolderSessionMaterializer(
    IFolderFileSystem fileSystem,
    IAppPaths appPaths,
    ILogger<FolderSessionMaterializer> logger
) : IFolderSessionMaterializer {
    /// <summary>
    /// Three copies and not a fourth. A file still changing after three fails the preparation.
    /// </summary>
    internal const int MaxCopyAttempts = 3;

    /// <summary>
    /// One rented buffer per file: each read writes and hashes at most 1 MiB before the
    /// cancellation token is polled again.
    /// </summary>
    private const int CopyBufferSize = 1024 * 1024;
    /// <summary>
    /// Keeps only the owner, group and other rwx bits; setuid, setgid and sticky are never carried
    /// into the workspace or the baseline mode.
    /// </summary>
    private const int UnixPermissionBits = 511; // octal 0777

    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Skips no attribute, so hidden and system entries also count when deciding whether the
    /// workspace is empty; an entry that cannot be read throws rather than being passed over.
    /// </summary>
    private static readonly EnumerationOptions EverythingInFolder = new()
    {
        AttributesToSkip = FileAttributes.None,
        IgnoreInaccessible = false,
    };

    private readonly IFolderFileSystem _fileSystem = fileSystem;
    private readonly IAppPaths _appPaths = appPaths;
    private readonly ILogger<FolderSessionMaterializer> _logger = logger;

    /// <summary>
    /// Fires after each copy attempt has written the file and before the copy is verified - a
    /// seam for starting to edit the file while it is being copied.
    /// </summary>
    internal Action<string, int>? AfterFileCopied { get; set; }

    /// <summary>
    /// Only copies the loose files, links and empty folders; the Git files are checked off by path
    /// and left alone. Any failure surfaces as a FolderSessionPreparationException, except
    /// cancellation, which passes through as itself.
    /// </summary>
    public async Task<FolderMaterializeSummary> CopyLooseFilesAsync(
        FolderMaterializeRequest request,
        ILooseBaselineWriter writer,
        IProgress<FolderMaterializeProgress>? progress = null,
        CancellationToken cancellationToken = default
    ) {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(writer);
        cancellationToken.ThrowIfCancellationRequested();

        // Resolved once, here on the calling thread: the walker must never hand a file inside
        // Zensavex's own data to the copy.
        string zensavexData = FolderSessionDataRoot.Resolve(
                this._fileSystem,
                _appPaths.DataRoot
            )
            .Canonical;

        // CopyContent flushes in 1 MB writes per file, over a tree a user can reasonably call
        // either small or huge - hence hopping off the calling thread. The copy polls
        // cancellationToken itself every buffer, so a cancellation is prompt rather than
        // glossed over.
        return await Task.Run(
            () =>
                new Copy(this, request, writer, zensavexData, progress, cancellationToken).Run(),
            CancellationToken.None
        );
    }

    /// <summary>
    /// One pass over the source, in walker order: parents before children, a folder closed the
    /// moment the walk moves out of it. Holds no state that survives the pass.
    /// </summary>
    private sealed class Copy {
        private readonly FolderSessionMaterializer _owner;
        private readonly IFolderFileSystem _fs;
        private readonly FolderMaterializeRequest _request;
        private readonly ILooseBaselineWriter _writer;
        private readonly string _zensavexData;
        private readonly CancellationToken _cancellationToken;
        private readonly ProgressReporter _progress;

        private readonly string _source;
        private readonly string _workspace;
        private readonly FolderPathComparer _sourceComparer;
        private readonly Stack<OpenFolder> _open = new();

        private int _files;
        private int _links;
        private int _directories;
        private int _empty;
        private long _bytes;

        public Copy(
            FolderSessionMaterializer owner,
            FolderMaterializeRequest request,
            ILooseBaselineWriter writer,
            string zensavexData,
            IProgress<FolderMaterializeProgress>? progress,
            CancellationToken cancellationToken
        ) {
            _owner = owner;
            _fs = owner._fileSystem;
            _request = request;
            _writer = writer;
            _zensavexData = zensavexData;
            _cancellationToken = cancellationToken;
            // Trailing separators are trimmed from both roots so the ordinal comparison with the
            // canonical source and the prefix checks see one spelling of each root.
            _source = Path.TrimEndingDirectorySeparator(request.SourceRoot);
            _workspace = Path.TrimEndingDirectorySeparator(request.WorkspaceRoot);
            _sourceComparer = FolderPathComparer.For(request.SourceCaseSensitive);
            // A missing estimate counts as empty. The Git share is subtracted because those files
            // are never copied here, and a negative result is clamped to 0.
            FolderSizeEstimate expected = request.Expected ?? FolderSizeEstimate.Empty;
            this._progress = new ProgressReporter(
                progress,
                Math.Max(0, expected.FileCount - expected.RepositoryFileCount),
                Math.Max(0L, expected.TotalBytes - expected.RepositoryBytes)
            );
        }

        /// <summary>
        /// Order matters: the roots are checked before anything is written, folders are closed
        /// before each new entry is handled, and the last folders are closed before the repository
        /// list is checked.
        /// </summary>
        public FolderMaterializeSummary Run() {
            this.CheckRoots();

            List<FolderPathKey> userExclusions = (
                from e in _request.Exclusions
                select FolderPathKey.From(e)
            ).ToList();
            // Uses the source's case rule, so on a case-insensitive source "A.txt" and "a.txt"
            // count as one repository file.
            HashSet<FolderPathKey> repositoryFiles = new(
                from r in _request.RepositoryRelativePaths
                select FolderPathKey.From(r),
                _sourceComparer
            );

            FolderWalkOptions options = new(
                Root: _source,
                Cuts: userExclusions,
                SourceComparer: _sourceComparer,
                SessionComparer: FolderPathComparer.For(
                    _request.SessionCaseSensitive
                ),
                StopAtGitCandidates: true,
                ZensavexDataRoot: _zensavexData
            );

            // The Git files are identified by relative path and handed to the Git side, never
            // linked; seen lets each be checked off once, and a repository file that was never
            // walked is an error rather than a silent gap in the session.
            HashSet<FolderPathKey> seen = new(_sourceComparer);

            using IEnumerator<FolderWalkEntry> walk = FolderTreeWalker
                .Walk(this._fs, options, _cancellationToken)
                .GetEnumerator();

            while (true) {
                FolderWalkEntry? next = this.Next(walk);
                if (next is null)
                    break;

                FolderWalkEntry entry = next.Value;
                // Must run before the entry is handled: the folders being left are closed now,
                // while their Holds flags are final.
                CloseFoldersNotHolding(entry.RelativePath);

                switch (entry.Kind) {
                    case FolderWalkEntryKind.Directory:
                        CreateFolder(entry);
                        continue;
                    case FolderWalkEntryKind.File:
                        // The parent is marked before the copy, so a copy that fails part-way has
                        // already marked it; the whole preparation fails in that case anyway.
                        MarkParentHolding();
                        CopyFile(entry);
                        continue;
                    case FolderWalkEntryKind.Link:
                        MarkParentHolding();
                        RecreateLink(entry);
                        continue;
                    case FolderWalkEntryKind.GitCandidate:
                        // A candidate the request did not list, or one walked twice, means the
                        // tree no longer matches what the Git side was told.
                        if (!repositoryFiles.Contains(entry.Key) || !seen.Add(entry.Key))
                            throw SourceChanged(entry.RelativePath);
                        // A Git file still fills its folder, so that folder gets no empty-folder
                        // entry even though nothing is written into it here.
                        MarkParentHolding();
                        continue;
                    // Excluded entries neither mark the parent nor get copied, so a folder holding
                    // only excluded items is recorded as empty.
                    case FolderWalkEntryKind.Excluded:
                        continue;
                    default:
                        throw SourceChanged(entry.RelativePath);
                }
            }

            // Null closes every folder still open, so trailing empty folders get their entries
            // too.
            CloseFoldersNotHolding(nextRelativePath: null);

            // Relies on a default FolderPathKey being the root: with nothing missing,
            // FirstOrDefault yields the default and IsRoot ends the check.
            FolderPathKey missing = repositoryFiles.FirstOrDefault(r => !seen.Contains(r));
            if (!missing.IsRoot)
                throw SourceChanged(missing.Value);

            // Forced so the final totals reach the listener even if the last report fell inside
            // the throttle interval.
            this._progress.Report(_files, _bytes, null, force: true);

            return new FolderMaterializeSummary(_files, _links, _directories, _empty, _bytes);
        }

        private void CheckRoots() {
            // The source root must already be its own canonical form: a root that resolves
            // somewhere else is reached through a link.
            string resolved;
            try {
                resolved = Path.TrimEndingDirectorySeparator(
                    this._fs.Canonicalize(_source)
                );
            } catch (IOException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.SourceChanged,
                    relativePath: null,
                    inner: ex
                );
            } catch (UnauthorizedAccessException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.SourceChanged,
                    relativePath: null,
                    inner: ex
                );
            }

            // Compared ordinally, so even a difference only in case counts as a different root.
            if (!string.Equals(resolved, _source, StringComparison.Ordinal))
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.SourceChanged,
                    relativePath: null,
                    inner: null
                );

            // Checked both ways: a workspace inside the source would be walked into itself, and a
            // source inside the workspace would be overwritten by its own copy.
            if (
                FolderSessionLayout.IsSameOrUnder(_workspace, _source)
                || FolderSessionLayout.IsSameOrUnder(_source, _workspace)
            )
                throw new ArgumentException(
                    "The workspace must lie outside the folder it copies.",
                    "request"
                );

            // The workspace is created empty before this runs, but it is not assumed: a workspace
            // that is not an empty folder is a collision.
            bool workspaceEmpty;
            try {
                var stat = this._fs.Lstat(_workspace);
                workspaceEmpty =
                    stat.Kind == Domain.Enums.FolderObjectType.Directory
                    && !Directory
                        .EnumerateFileSystemEntries(_workspace, "*", EverythingInFolder)
                        .Any();
            } catch (IOException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.TargetPathCollision,
                    relativePath: null,
                    inner: ex
                );
            } catch (UnauthorizedAccessException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.TargetPathCollision,
                    relativePath: null,
                    inner: ex
                );
            }
            if (!workspaceEmpty)
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.TargetPathCollision,
                    relativePath: null,
                    inner: null
                );
        }

        /// <summary>
        /// Walker failures come out of MoveNext, so every one is mapped to SourceChanged here; the
        /// walker's relative path is kept when it gives one.
        /// </summary>
        private FolderWalkEntry? Next(IEnumerator<FolderWalkEntry> walk) {
            try {
                return walk.MoveNext() ? walk.Current : null;
            } catch (FolderWalkException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.SourceChanged,
                    ex.RelativePath,
                    ex
                );
            } catch (IOException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.SourceChanged,
                    relativePath: null,
                    inner: ex
                );
            } catch (UnauthorizedAccessException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.SourceChanged,
                    relativePath: null,
                    inner: ex
                );
            }
        }

        private void CreateFolder(FolderWalkEntry entry) {
            string target = this.TargetOf(entry.RelativePath);
            // A pre-existing folder is a collision too, because CreateDirectory would quietly
            // accept one.
            EnsureNothingAt(target, entry.RelativePath);

            try {
                Directory.CreateDirectory(target);
            } catch (IOException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.CopyFailed,
                    entry.RelativePath,
                    ex
                );
            } catch (UnauthorizedAccessException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.CopyFailed,
                    entry.RelativePath,
                    ex
                );
            }

            // A new folder fills its parent, so only the deepest folders with nothing in them are
            // recorded as empty.
            MarkParentHolding();
            _open.Push(
                new OpenFolder(entry.RelativePath, target, entry.Stat.LastWriteUtc)
            );
            _directories++;
        }

        private void MarkParentHolding() {
            if (_open.Count > 0)
                _open.Peek().Holds = true;
        }

        /// <summary>
        /// Closes every open folder the next path does not lie in. A folder that holds something
        /// needs no entry of its own; one that holds nothing is recorded as an empty-folder
        /// baseline entry - without which the Tree identity's digest could never match the
        /// source's.
        /// </summary>
        private void CloseFoldersNotHolding(string? nextRelativePath) {
            while (
                _open.Count > 0
                && (
                    nextRelativePath is null
                    || !nextRelativePath.StartsWith(
                        _open.Peek().RelativePath + '/',
                        StringComparison.Ordinal
                    )
                )
            ) {
                // A folder that holds something keeps its copy-time timestamp and gets no entry;
                // its contents stand for it.
                OpenFolder folder = _open.Pop();
                if (folder.Holds)
                    continue;

                // Dated last, once nothing more will be written into it.
                DateTime lastWrite;
                try {
                    // The timestamp read back from the target is recorded, because the file system
                    // may round the value that was set.
                    Directory.SetLastWriteTimeUtc(folder.Target, folder.SourceLastWriteUtc);
                    var stat = this._fs.Lstat(folder.Target);
                    lastWrite = stat.LastWriteUtc;
                } catch (IOException ex) {
                    throw new FolderSessionPreparationException(
                        FolderPreparationFailure.CopyFailed,
                        folder.RelativePath,
                        ex
                    );
                } catch (UnauthorizedAccessException ex) {
                    throw new FolderSessionPreparationException(
                        FolderPreparationFailure.CopyFailed,
                        folder.RelativePath,
                        ex
                    );
                }

                _writer.Add(
                    new LooseBaselineEntry(
                        folder.RelativePath,
                        new LooseObjectFingerprint(
                            Domain.Enums.FolderObjectType.Directory,
                            Size: 0,
                            Sha256: null,
                            UnixMode: null,
                            LinkTarget: null
                        ),
                        lastWrite
                    )
                );
                _empty++;
            }
        }

        private void CopyFile(FolderWalkEntry entry) {
            string rel = entry.RelativePath;
            string target = this.TargetOf(rel);
            EnsureNothingAt(target, rel);

            // Each attempt stats the source again, so the baseline records the state of the
            // attempt that succeeded. After three failed checks the preparation fails with
            // FileChangedDuringCopy.
            for (int attempt = 1; attempt <= MaxCopyAttempts; attempt++) {
                Domain.Dto.FolderEntryStat before = this.LstatOriginal(entry.FullPath, rel);
                // The entry may have become something else since it was walked, or a cloud
                // placeholder whose reading would download the file; both count as a changed
                // source.
                if (
                    before.Kind
                        is not (
                            Domain.Enums.FolderObjectType.File
                            or Domain.Enums.FolderObjectType.ExecutableFile
                        )
                    || before.IsCloudPlaceholder
                )
                    throw SourceChanged(rel);

                // The hook runs after the bytes are written but before the after-stat, so a test
                // can change the source exactly in the window the check has to catch.
                var (digest, written) = CopyContent(entry.FullPath, target, rel);
                _owner.AfterFileCopied?.Invoke(rel, attempt);

                Domain.Dto.FolderEntryStat after = this.LstatOriginal(entry.FullPath, rel);
                // The byte count is checked against the stat because a file rewritten within the
                // same timestamp tick and size-preserving in the stat can still have been read
                // short or long.
                if (written != before.Size || !SameFile(before, after)) {
                    _owner._logger.LogDebug(
                        "A file changed while it was copied (attempt {Attempt} of {MaxAttempts})",
                        attempt,
                        FolderSessionMaterializer.MaxCopyAttempts
                    );
                    // The partial target is removed before the next attempt, because CreateTarget
                    // uses CreateNew and would otherwise collide with it.
                    DeleteQuietly(target);
                    continue;
                }

                DateTime lastWrite = ApplyMetadata(entry.FullPath, target, rel, before);
                // Windows records no mode; elsewhere only the permission bits go into the
                // fingerprint, matching what ApplyMetadata set.
                int? mode = OperatingSystem.IsWindows()
                    ? null
                    : before.UnixMode is { } m ? m & UnixPermissionBits : null;

                _writer.Add(
                    new LooseBaselineEntry(
                        rel,
                        new LooseObjectFingerprint(before.Kind, written, digest, mode, LinkTarget: null),
                        lastWrite
                    )
                );
                _files++;
                _bytes += written;
                // Not forced: per-file reports are throttled.
                this._progress.Report(_files, _bytes, rel, false);
                return;
            }

            throw new FolderSessionPreparationException(
                FolderPreparationFailure.FileChangedDuringCopy,
                rel,
                inner: null
            );
        }

        /// <summary>
        /// Streams a file to its target and returns what was actually written and its hash.
        /// Neither may be taken from the dirent: a stat can be stale.
        /// </summary>
        /// <returns>The SHA-256 of the bytes as written (lower-case hex) and how many there were.</returns>
        private (string Digest, long Written) CopyContent(
            string source,
            string target,
            string rel
        ) {
            // Stays false until the target exists, so a failure opening the source or hitting a
            // collision never deletes a file this copy did not create.
            bool partial = false;
            byte[] buffer = ArrayPool<byte>.Shared.Rent(CopyBufferSize);
            try {
                using IncrementalHash hash = IncrementalHash.CreateHash(
                    HashAlgorithmName.SHA256
                );
                using Stream input = OpenOriginal(source, rel);
                using FileStream output = CreateTarget(target, rel);
                // Only now are there bytes of ours on disk: from here on a failure must not
                // leave a half-written file behind.
                partial = true;

                long written = 0;
                int read;
                while ((read = input.Read(buffer, 0, CopyBufferSize)) > 0) {
                    // Checked after each read and again after the loop, so the hash is never
                    // returned for a cancelled copy, even a zero-byte one.
                    _cancellationToken.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    hash.AppendData(buffer, 0, read);
                    written += read;
                    // Reports bytes mid-file, so a single large file still moves the progress bar.
                    // The file count stays unchanged until the copy is checked.
                    this._progress.Report(_files, _bytes + written, rel, false);
                }

                _cancellationToken.ThrowIfCancellationRequested();
                return (Convert.ToHexStringLower(hash.GetHashAndReset()), written);
            } catch (OperationCanceledException) {
                if (partial)
                    DeleteQuietly(target);
                throw;
            } catch (IOException ex) {
                if (partial)
                    DeleteQuietly(target);
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.CopyFailed,
                    rel,
                    ex
                );
            } catch (UnauthorizedAccessException ex) {
                if (partial)
                    DeleteQuietly(target);
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.CopyFailed,
                    rel,
                    ex
                );
            } catch {
                // Any other failure must not leave a half-written file behind either.
                if (partial)
                    DeleteQuietly(target);
                throw;
            } finally {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        private Stream OpenOriginal(string source, string rel) {
            try {
                return this._fs.OpenForCopy(source);
            } catch (FileNotFoundException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.SourceChanged,
                    rel,
                    ex
                );
            } catch (DirectoryNotFoundException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.SourceChanged,
                    rel,
                    ex
                );
            }
        }

        /// <summary>
        /// Creates the target with <c>CreateNew</c>, i.e. atomically. Discriminated from a
        /// collision afterwards by <see cref="Exists"/> rather than by guessing which
        /// <see cref="IOException"/> subclass means what.
        /// </summary>
        private FileStream CreateTarget(string target, string rel) {
            FileStreamOptions options = new()
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                BufferSize = 0,
            };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

            try {
                return new FileStream(target, options);
            } catch (IOException ex) when (Exists(target)) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.TargetPathCollision,
                    rel,
                    ex
                );
            }
        }

        /// <summary>
        /// Copies the metadata onto the target and reads back what the target ended up with:
        /// that is the value the baseline asserts, so it must be the target's and not the
        /// source's.
        /// </summary>
        private DateTime ApplyMetadata(
            string source,
            string target,
            string rel,
            Domain.Dto.FolderEntryStat before
        ) {
            try {
                if (!OperatingSystem.IsWindows() && before.UnixMode is { } mode)
                    File.SetUnixFileMode(
                        target,
                        (UnixFileMode)(mode & UnixPermissionBits)
                    );

                // Set after the mode and after the bytes, since writing would move the timestamp
                // again.
                File.SetLastWriteTimeUtc(target, before.LastWriteUtc);

                if (OperatingSystem.IsWindows()) {
                    // Only read-only and hidden are carried over; raw 0x400000 off a cloud file
                    // is the Files On-Demand trap.
                    FileAttributes interesting =
                        File.GetAttributes(source)
                        & (FileAttributes.ReadOnly | FileAttributes.Hidden);
                    if (interesting != 0)
                        File.SetAttributes(
                            target,
                            File.GetAttributes(target) | interesting
                        );
                }

                // Re-statted, not reused: `before` is the source's, and the baseline records the
                // target's timestamp.
                Domain.Dto.FolderEntryStat written = this._fs.Lstat(target);
                return written.LastWriteUtc;
            } catch (IOException ex) {
                // A target whose metadata could not be applied is removed, so no file without a
                // baseline entry stays in the workspace.
                DeleteQuietly(target);
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.CopyFailed,
                    rel,
                    ex
                );
            } catch (UnauthorizedAccessException ex) {
                DeleteQuietly(target);
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.CopyFailed,
                    rel,
                    ex
                );
            }
        }

        /// <summary>
        /// Recreates a link with the target <c>readlink</c> returned, byte for byte no
        /// conversion: a backslash in a POSIX target is data, not a separator.
        /// </summary>
        private void RecreateLink(FolderWalkEntry entry) {
            string rel = entry.RelativePath;

            // The walker reports a Link for a directory link too (it must not descend one), so
            // this is where the create call is told apart - and where the walker's own claim that
            // something "is a file link" is double-checked.
            if (
                FolderLinkPolicy.Classify(
                    this._fs,
                    _source,
                    entry.FullPath,
                    entry.Stat.Kind,
                    entry.Stat.LinkTarget,
                    _sourceComparer
                )
                != FolderLinkVerdict.Recreate
                || entry.Stat.LinkTarget is not { Length: > 0 } linkTarget
            )
                throw SourceChanged(rel);

            string target = this.TargetOf(rel);
            EnsureNothingAt(target, rel);

            try {
                // Only Windows needs a directory link made differently; elsewhere one symlink call
                // covers both kinds.
                if (OperatingSystem.IsWindows() && entry.Stat.IsDirectoryLink)
                    Directory.CreateSymbolicLink(target, linkTarget);
                else
                    File.CreateSymbolicLink(target, linkTarget);
            } catch (IOException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.LinkCreationFailed,
                    rel,
                    ex
                );
            } catch (UnauthorizedAccessException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.LinkCreationFailed,
                    rel,
                    ex
                );
            }

            var made = this.Lstat_throwing(target, rel);
            // The link is read back, so the baseline records what was actually created and not
            // what was asked for.
            if (made.Kind != Domain.Enums.FolderObjectType.Symlink || !SameLinkTarget(made.LinkTarget, linkTarget))
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.LinkCreationFailed,
                    rel,
                    inner: null
                );

            _writer.Add(
                new LooseBaselineEntry(
                    rel,
                    new LooseObjectFingerprint(
                        Domain.Enums.FolderObjectType.Symlink,
                        Size: 0,
                        Sha256: null,
                        UnixMode: null,
                        LinkTarget: linkTarget
                    ),
                    made.LastWriteUtc
                )
            );
            _links++;
        }

        /// <summary>
        /// Relative paths always use '/'. Splitting and combining gives the platform separator,
        /// e.g. "a/b.txt" becomes workspace\a\b.txt on Windows.
        /// </summary>
        private string TargetOf(string relativePath) =>
            Path.Combine(
                [_workspace, .. relativePath.Split('/')]
            );

        private void EnsureNothingAt(string target, string rel) {
            bool exists;
            try {
                exists = this._fs.Lstat(target).Exists;
            } catch (IOException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.TargetPathCollision,
                    rel,
                    ex
                );
            } catch (UnauthorizedAccessException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.TargetPathCollision,
                    rel,
                    ex
                );
            }
            if (exists)
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.TargetPathCollision,
                    rel,
                    inner: null
                );
        }

        private Domain.Dto.FolderEntryStat LstatOriginal(string source, string rel) {
            try {
                return this._fs.Lstat(source);
            } catch (IOException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.SourceChanged,
                    rel,
                    ex
                );
            } catch (UnauthorizedAccessException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.SourceChanged,
                    rel,
                    ex
                );
            }
        }

        private bool Exists(string path) {
            try {
                return this._fs.Lstat(path).Exists;
            } catch (IOException) {
                // When the target cannot be statted it is assumed to exist, so an unclear
                // CreateNew failure is reported as a collision.
                return true;
            } catch (UnauthorizedAccessException) {
                return true;
            }
        }

        private Domain.Dto.FolderEntryStat Lstat_throwing(string path, string rel) {
            try {
                return this._fs.Lstat(path);
            } catch (IOException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.LinkCreationFailed,
                    rel,
                    ex
                );
            } catch (UnauthorizedAccessException ex) {
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.LinkCreationFailed,
                    rel,
                    ex
                );
            }
        }

        private static FolderSessionPreparationException SourceChanged(string rel) =>
            new(FolderPreparationFailure.SourceChanged, rel, inner: null);

        /// <summary>
        /// Device and inode catch a file replaced by rename; size and timestamp catch one rewritten
        /// in place.
        /// </summary>
        private static bool SameFile(
            Domain.Dto.FolderEntryStat before,
            Domain.Dto.FolderEntryStat after
        ) =>
            after.Kind == before.Kind
            && after.Device == before.Device
            && after.Inode == before.Inode
            && after.Size == before.Size
            && after.LastWriteUtc == before.LastWriteUtc;

        /// <summary>
        /// Whether the link was created with the wanted target: on Windows separators and casing
        /// do not count, elsewhere the target must match exactly. A mismatch is reported instead
        /// of baselining the wrong value.
        /// </summary>
        private static bool SameLinkTarget(string? made, string wanted) =>
            OperatingSystem.IsWindows()
                ? string.Equals(
                    made?.Replace('/', '\\'),
                    wanted.Replace('/', '\\'),
                    StringComparison.OrdinalIgnoreCase
                )
                : string.Equals(made, wanted, StringComparison.Ordinal);

        /// <summary>
        /// Best effort: any failure is swallowed so cleanup never hides the exception that caused
        /// it.
        /// </summary>
        private static void DeleteQuietly(string path) {
            try {
                // Windows will not delete a read-only file.
                if (OperatingSystem.IsWindows() && File.Exists(path))
                    File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }

    /// <summary>
    /// One folder the copy has opened and may still write into. <see cref="Holds"/> turns true
    /// the moment anything is created inside it; a folder closed while it is false is recorded
    /// as an empty-folder baseline entry.
    /// </summary>
    private sealed class OpenFolder(
        string relativePath,
        string target,
        DateTime sourceLastWriteUtc
    ) {
        public string RelativePath { get; } = relativePath;
        public string Target { get; } = target;
        public DateTime SourceLastWriteUtc { get; } = sourceLastWriteUtc;
        public bool Holds { get; set; }
    }

    /// <summary>
    /// Throttles <see cref="IProgress{T}.Report"/> to one call per interval unless forced: at
    /// 500,000 files a report per file would be 500,000 UI-thread hops for no gain.
    /// </summary>
    private sealed class ProgressReporter(
        IProgress<FolderMaterializeProgress>? progress,
        long filesExpected,
        long bytesExpected
    ) {
        private readonly IProgress<FolderMaterializeProgress>? _target = progress;
        private readonly long _filesExpected = filesExpected;
        private readonly long _bytesExpected = bytesExpected;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private TimeSpan _last = TimeSpan.MinValue;

        public void Report(long files, long bytes, string? current, bool force) {
            if (this._target is null)
                return;

            TimeSpan now = _clock.Elapsed;
            // The first report always passes, since _last starts at MinValue. Later ones come at
            // most every 100 ms unless forced.
            if (!force && _last != TimeSpan.MinValue && now - _last < ProgressInterval)
                return;
            // Updated only when a report goes out, so the interval is measured from the last
            // delivered report.
            _last = now;

            this._target.Report(
                new FolderMaterializeProgress(files, this._filesExpected, bytes, this._bytesExpected, current)
            );
        }
    }
}

/// <summary>
/// A hard stop that simulates Zensavex stopping at an exact point. Deliberately not derived from
/// <see cref="OperationCanceledException"/>, so a catch meant for a user's Cancel lets it
/// straight through.
/// </summary>
internal sealed class FolderSessionSimulatedCrashException()
    : Exception("Simulated: Zensavex stopped here.");
