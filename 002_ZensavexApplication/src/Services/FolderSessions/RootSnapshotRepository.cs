using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// <see cref="IRootSnapshotRepository"/> over a separate snapshot repository driven through the Git
/// CLI. The baseline is committed in chunks from the listing the prepare pass already took. Each read
/// stages the walked changes into a fresh scratch index and compares it with the baseline commit. A
/// read is reused when the walk is unchanged since the last one.
/// </summary>
/// <remarks>
/// <para>
/// Every snapshot read takes the per-session gate, so two reads of one session never swap scratch
/// indexes under each other. Scratch indexes are named <c>index-{pid}-{start}-{instance}-{random}</c>;
/// a stale one goes the next time the scratch folder is prepared, while one a live process owns stays.
/// </para>
/// <para>
/// A Git binary patch is recognized by the <c>Binary files </c> line it writes in place of hunks.
/// </para>
/// </remarks>
internal sealed partial class RootSnapshotRepository : IRootSnapshotRepository
{
    /// <summary>The most files one chunk of the baseline carries.</summary>
    internal const int MaxChunkFiles = 5000;

    /// <summary>The most source bytes one chunk of the baseline carries.</summary>
    internal const long MaxChunkBytes = 256L * 1024 * 1024;

    /// <summary>A patch this large is withheld rather than read.</summary>
    internal const long PatchLimitBytes = 5L * 1024 * 1024;

    /// <summary>The commit message every session's baseline wears.</summary>
    internal const string BaselineMessage = "Zensavex folder session baseline";

    private const long LinkTargetLimit = 4096;
    private const string ScratchPrefix = "index-";
    private const string LockSuffix = ".lock";

    private const string LostIndexMessage =
        "The session's loose files couldn't be compared with their snapshot. Try again in a moment.";

    private const string NoSnapshotMessage = "This folder session has no snapshot of its loose files.";

    private const string ChangedMessage = "The session's copy of the folder changed while Zensavex was preparing it.";

    private const string DamagedMessage = "The snapshot of this folder session's loose files is damaged.";

    /// <summary>
    /// How old a scratch entry whose name carries no owner must be before it is treated as abandoned.
    /// </summary>
    internal static readonly TimeSpan ForeignScratchAge = TimeSpan.FromHours(1);

    /// <summary>What "lists the scratch folder" names: the index files, skipping nothing.</summary>
    private static readonly EnumerationOptions ScratchListing = new()
    {
        AttributesToSkip = FileAttributes.None,
        IgnoreInaccessible = false,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
    };

    private readonly IGitSnapshot _git;
    private readonly IFolderFileSystem _fileSystem;
    private readonly TimeProvider _time;
    private readonly ILogger<RootSnapshotRepository> _logger;
    private readonly ConcurrentDictionary<Guid, SessionState> _sessions = new();

    /// <summary>
    /// What a scratch name's process ID is asked about before that ID is treated as free. Tests
    /// substitute a probe.
    /// </summary>
    internal Func<int, ProcessIdentity?> Probe { get; set; } = ProcessIdentity.Probe;

    /// <summary>
    /// The owner a scratch name records: the process ID, its start time in Unix milliseconds (zero
    /// when unknown), and an instance tag that tells two repositories of one process apart.
    /// </summary>
    internal readonly record struct ScratchOwner(int Pid, long StartMs, string Instance)
    {
        /// <summary>This process, as a scratch name records it.</summary>
        public static ScratchOwner OfThisProcess()
        {
            // Stays zero when the start time can't be read; IsStaleScratch then never treats
            // another process's name with that owner as restarted.
            var started = 0L;

            try
            {
                using var process = Process.GetCurrentProcess();
                started = new DateTimeOffset(process.StartTime.ToUniversalTime()).ToUnixTimeMilliseconds();
            }
            catch
            {
                // Without a start time the name records zero.
            }

            // The instance tag is the first 8 lowercase hex characters of a GUID, which is exactly
            // the shape TryParse demands for the third part.
            return new ScratchOwner(Environment.ProcessId, started, Guid.NewGuid().ToString("N")[..8]);
        }

        /// <summary>A fresh scratch name this owner writes.</summary>
        public string NewScratchName() => string.Create(
            CultureInfo.InvariantCulture,
            $"{ScratchPrefix}{Pid}-{StartMs}-{Instance}-{Guid.NewGuid():N}");

        /// <summary>
        /// Parses a scratch name (of its lock twin too): <see langword="false"/> when the name carries
        /// no recoverable owner.
        /// </summary>
        public static bool TryParse(string fileName, out ScratchOwner owner)
        {
            owner = default;
            // A lock twin is parsed by its base name, so an index and its ".lock" file always get
            // the same verdict.
            var name = fileName.EndsWith(LockSuffix, StringComparison.OrdinalIgnoreCase)
                ? fileName[..^LockSuffix.Length]
                : fileName;

            if (!name.StartsWith(ScratchPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            var parts = name[ScratchPrefix.Length..].Split('-');

            // Exactly four dash-separated parts: pid, start ms, an 8-hex instance and a 32-hex
            // random suffix. NumberStyles.None rejects signs and spaces, so "-1" or " 5" never
            // parse.
            if (parts.Length != 4
                || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
                || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var started)
                || started > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
                || parts[2].Length != 8
                || !parts[2].All(char.IsAsciiHexDigitLower)
                || parts[3].Length != 32
                || !parts[3].All(char.IsAsciiHexDigitLower))
            {
                return false;
            }

            owner = new ScratchOwner(pid, started, parts[2]);
            return true;
        }
    }

    /// <summary>The scratch ownership the indexes this repository writes wear.</summary>
    private readonly ScratchOwner _owner;

    public RootSnapshotRepository(
        IGitSnapshot git,
        IFolderFileSystem fileSystem,
        TimeProvider time,
        ILogger<RootSnapshotRepository> logger)
    {
        _git = git;
        _fileSystem = fileSystem;
        _time = time;
        _logger = logger;
        // Taken once per repository, so every scratch index this instance writes carries the same
        // owner and instance tag.
        _owner = ScratchOwner.OfThisProcess();
    }

    /// <inheritdoc />
    public async Task<FolderSnapshotBaseline> CreateBaselineAsync(
        FolderSessionManifest manifest,
        FolderSessionPaths paths,
        IReadOnlyList<LooseBaselineEntry> baseline,
        IProgress<FolderSnapshotProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var started = _time.GetTimestamp();
        var context = FolderSnapshotContext.ForPreparation(manifest, paths, baseline);
        var location = context.Location;

        // The totals come from the loose baseline the prepare pass recorded.
        var expected = Expected(context);
        var (files, links, bytes) = Totals(expected.Values);

        var state = await _git.InspectSnapshotAsync(location, cancellationToken);

        // A finished baseline is verified rather than rebuilt, so a second run over a prepared
        // session does no Git writes.
        if (state.Kind == SnapshotRepoStateKind.Baselined)
        {
            // The baseline commit already exists: verify it rather than creating it again.
            var existing = new Sha(state.BaselineCommit!);
            await VerifyAsync(context, existing, expected, cancellationToken);
            LogBaseline(manifest.SessionId, "Verified", started, files, links, bytes);
            return new FolderSnapshotBaseline(existing, _time.GetUtcNow(), files, links, bytes);
        }

        if (state.Kind is not (SnapshotRepoStateKind.Absent or SnapshotRepoStateKind.Empty))
        {
            // Any other state means the snapshot repository isn't fresh.
            throw new FolderSnapshotNotFreshException(state.Kind);
        }

        // The walk runs on the thread pool because it is synchronous file-system work.
        var walk = await Task.Run(() => FolderSnapshotWalk.Of(_fileSystem, context, cancellationToken), cancellationToken);

        // The walk must match the loose baseline the prepare pass recorded.
        var tracked = CrossCheck(walk, expected);

        // The snapshot repository is created with the manifest's isolation rules.
        await _git.InitSnapshotAsync(location, RulesOf(manifest), CancellationToken.None);

        // Chunks follow path order and end at the file count or the byte bound, whichever a
        // file reaches first.
        tracked.Sort((a, b) => string.CompareOrdinal(a.GitPath, b.GitPath));
        List<string> chunk = [];
        var chunkBytes = 0L;
        var doneBytes = 0L;
        var done = 0;

        async Task CommitChunkAsync()
        {
            if (chunk.Count == 0)
            {
                return;
            }

            // A started chunk runs to completion; cancellation is checked only between chunks.
            cancellationToken.ThrowIfCancellationRequested();
            await _git.AddToSnapshotBaselineAsync(
                location,
                chunk.ToArray(),
                new SnapshotWorkload(chunk.Count, chunkBytes),
                CancellationToken.None);
            done += chunk.Count;
            doneBytes += chunkBytes;
            chunk.Clear();
            chunkBytes = 0;
            // Progress is reported per chunk with the byte total from the loose baseline;
            // directories and links add no bytes, so doneBytes ends equal to bytes.
            progress?.Report(new FolderSnapshotProgress(done, tracked.Count, doneBytes, bytes));
        }

        foreach (var item in tracked)
        {
            // The chunk.Count > 0 guard lets one file larger than MaxChunkBytes still form its own
            // chunk instead of looping. Example: sizes 200 MiB then 100 MiB give two chunks, since
            // 300 MiB exceeds 256 MiB.
            if (chunk.Count > 0 && (chunk.Count >= MaxChunkFiles
                || chunkBytes + item.Size > MaxChunkBytes))
            {
                await CommitChunkAsync();
            }

            chunk.Add(item.GitPath);
            chunkBytes += item.Size;
        }

        // Flushes the last partial chunk; it is a no-op when nothing was tracked.
        await CommitChunkAsync();
        // The last chance to cancel before the commit, which itself ignores cancellation.
        cancellationToken.ThrowIfCancellationRequested();

        var at = _time.GetUtcNow();
        // The commit time is the same value the returned baseline records.
        var hex = await _git.CommitSnapshotBaselineAsync(location, BaselineMessage, at, CancellationToken.None);
        var commit = new Sha(hex);

        // The commit must hold exactly the copied files.
        await VerifyAsync(context, commit, expected, cancellationToken);
        LogBaseline(manifest.SessionId, "Created", started, files, links, bytes);
        return new FolderSnapshotBaseline(commit, at, files, links, bytes);
    }

    private void LogBaseline(
        Guid sessionId,
        string outcome,
        long started,
        int files,
        int links,
        long bytes) =>
        _logger.LogInformation(
            "Folder session {SessionId} baseline {Outcome} in {ElapsedMs} ms: {FileCount} files, {LinkCount} links, {ByteCount} bytes",
            sessionId,
            outcome,
            (long)_time.GetElapsedTime(started).TotalMilliseconds,
            files,
            links,
            bytes);

    /// <summary>
    /// The context's loose baseline by path key. A path listed twice, one outside the folder, or one
    /// that doesn't belong to the loose files is rejected.
    /// </summary>
    private static Dictionary<FolderPathKey, LooseBaselineEntry> Expected(FolderSnapshotContext context)
    {
        var map = new Dictionary<FolderPathKey, LooseBaselineEntry>(context.Comparer);

        foreach (var entry in context.Baseline)
        {
            // Duplicates are found with the context's comparer, so on a case-insensitive comparer
            // "A.txt" and "a.txt" count as the same path.
            if (!FolderPathKey.TryFrom(entry.RelativePath, out var key, out _)
                || key.IsRoot
                || !map.TryAdd(key, entry))
            {
                throw new InvalidOperationException(
                    "The folder session's loose baseline lists a path twice or one that isn't inside the folder.");
            }

            // A loose-baseline path must belong to the loose files, not to a repository or an exclusion.
            if (FolderPathOwnership.Resolve(key, context.RepositoryRoots, context.Exclusions, context.Comparer)
                is { IsLooseFiles: true })
            {
                continue;
            }

            throw new InvalidOperationException(
                "The folder session's loose baseline lists a path a repository owns or that was excluded.");
        }

        return map;
    }

    /// <summary>Files, links, and the bytes of the files.</summary>
    private static (int Files, int Links, long Bytes) Totals(IEnumerable<LooseBaselineEntry> entries)
    {
        int files = 0, links = 0;
        long bytes = 0;

        foreach (var entry in entries)
        {
            // Directories are counted in neither total; only files and executables add bytes.
            switch (entry.Fingerprint.Type)
            {
                case FolderObjectType.File:
                case FolderObjectType.ExecutableFile:
                    files++;
                    bytes += entry.Fingerprint.Size;
                    break;
                case FolderObjectType.Symlink:
                    links++;
                    break;
            }
        }

        return (files, links, bytes);
    }

    /// <summary>
    /// The walk against the loose baseline: every tracked item must be listed with the same type and
    /// size (or link target), every empty directory as a directory, and nothing listed may be missing.
    /// </summary>
    private static List<FolderSnapshotItem> CrossCheck(
        FolderSnapshotWalk walk,
        Dictionary<FolderPathKey, LooseBaselineEntry> expected)
    {
        // A name collision in the walk means the copy no longer matches what was prepared, so it
        // is reported as changed.
        if (walk.Collisions.Count > 0)
        {
            throw new InvalidOperationException(ChangedMessage);
        }

        var tracked = new List<FolderSnapshotItem>();
        var found = 0;

        foreach (var item in walk.Items)
        {
            // An untracked walk item, or a path missing from the baseline, means something
            // appeared since preparation.
            if (!item.IsTracked || !expected.TryGetValue(item.Key, out var was))
            {
                throw new InvalidOperationException(ChangedMessage);
            }

            var fingerprint = was.Fingerprint;
            // Links are compared by target and everything else by size; the type must always
            // match.
            var clean = item.Type == fingerprint.Type
                && (item.Type == FolderObjectType.Symlink
                    ? SameLinkTarget(fingerprint.LinkTarget, item.LinkTarget)
                    : item.Size == fingerprint.Size);

            if (!clean)
            {
                throw new InvalidOperationException(ChangedMessage);
            }

            tracked.Add(item);
            found++;
        }

        foreach (var directory in walk.EmptyDirectories)
        {
            if (!expected.TryGetValue(directory.Key, out var was) || was.Fingerprint.Type != FolderObjectType.Directory)
            {
                throw new InvalidOperationException(ChangedMessage);
            }

            found++;
        }

        // Each walk item and empty directory matched a distinct baseline key, so an equal count
        // means no baseline entry vanished.
        if (found != expected.Count)
        {
            throw new InvalidOperationException(ChangedMessage);
        }

        return tracked;
    }

    /// <summary>
    /// Checks the committed tree against the loose baseline: no nested repository entry, only
    /// loose-files paths, each copied file once with the expected kind and size, and none missing.
    /// </summary>
    private async Task VerifyAsync(
        FolderSnapshotContext context,
        Sha commit,
        Dictionary<FolderPathKey, LooseBaselineEntry> expected,
        CancellationToken cancellationToken)
    {
        var tree = await _git.ListSnapshotTreeAsync(context.Location, commit, cancellationToken);
        var found = new HashSet<FolderPathKey>(context.Comparer);

        foreach (var entry in tree ?? [])
        {
            // The listing names the folders too (ls-tree -t); only what they hold is checked.
            if (entry.Mode == "040000")
            {
                continue;
            }

            // Mode 160000 is Git's gitlink entry for a nested repository.
            if (entry.Mode == "160000")
            {
                throw Mismatch("holds a nested repository's entry");
            }

            if (!FolderPathKey.TryFrom(entry.Path, out var key, out _) || key.IsRoot)
            {
                throw Mismatch("holds a path that isn't inside the folder");
            }

            // Any path another repository owns, or that the session excludes, contradicts the
            // run's rules whatever it records.
            if (FolderPathOwnership.Resolve(key, context.RepositoryRoots, context.Exclusions, context.Comparer)
                is not { IsLooseFiles: true })
            {
                throw Mismatch("holds a path a repository owns or that was excluded");
            }

            // found.Add catches a path the tree lists twice under the comparer, such as two case
            // variants.
            if (!expected.TryGetValue(key, out var was) || !found.Add(key))
            {
                throw Mismatch("holds a file that wasn't copied");
            }

            if (!ModeFits(entry.Mode, was.Fingerprint.Type))
            {
                throw Mismatch("records a file as another kind of entry");
            }

            // Only files carry a size to compare; a link's tree size is its target's length, which
            // the baseline doesn't record as Size.
            if (was.Fingerprint.Type is FolderObjectType.File or FolderObjectType.ExecutableFile
                && entry.Size != was.Fingerprint.Size)
            {
                throw Mismatch("records a file with another size");
            }
        }

        // Directories are left out of the count because Git trees record no empty directories.
        if (found.Count != expected.Values.Count(static e =>
            e.Fingerprint.Type is FolderObjectType.File or FolderObjectType.ExecutableFile or FolderObjectType.Symlink))
        {
            throw Mismatch("is missing a copied file");
        }
    }

    private static InvalidOperationException Mismatch(string what) =>
        new($"The snapshot of the folder session's loose files {what}.");

    private static bool ModeFits(string mode, FolderObjectType type) => type switch
    {
        FolderObjectType.Symlink => mode == "120000",
        FolderObjectType.ExecutableFile => mode == "100755" || (OperatingSystem.IsWindows() && mode == "100644"),
        FolderObjectType.File => mode == "100644",
        _ => false,
    };

    /// <summary>The manifest's repositories and exclusions as the snapshot repository's isolation rules.</summary>
    private static SnapshotIsolationRules RulesOf(FolderSessionManifest manifest) => new(
        manifest.Repositories.Select(static r => r.RelativePath).ToList(),
        manifest.ExcludedPaths.Select(static e => new SnapshotExclusion(e.Path, e.IsDirectory)).ToList());

    /// <inheritdoc />
    public async Task<LooseChangeSet> CollectAsync(
        FolderSnapshotContext context,
        LooseRefreshMode mode,
        CancellationToken cancellationToken = default)
    {
        RequireBaselined(context);
        var state = StateOf(context.SessionId);

        await state.Gate.WaitAsync(cancellationToken);

        try
        {
            return await CollectLockedAsync(state, context, mode, cancellationToken);
        }
        finally
        {
            state.Gate.Release();
        }
    }

    private async Task<LooseChangeSet> CollectLockedAsync(
        SessionState state,
        FolderSnapshotContext context,
        LooseRefreshMode mode,
        CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();

        // A cached read is reused only when the walk's signature is unchanged and its scratch
        // index is still on disk.
        var walk = await Task.Run(() => FolderSnapshotWalk.Of(_fileSystem, context, cancellationToken), cancellationToken);
        var signature = walk.Signature(context);

        // Only a Cached read may reuse the result, and only when the scratch index it was compared
        // against still exists for later file diffs.
        if (mode == LooseRefreshMode.Cached
            && state.LastResult is { } cached
            && string.Equals(state.LastSignature, signature, StringComparison.Ordinal)
            && state.CurrentScratch is { } scratch
            && File.Exists(scratch))
        {
            // The reused result reports the current time and this call's duration, not the
            // original read's.
            return cached with { FromCache = true, ObservedAtUtc = _time.GetUtcNow().UtcDateTime, Duration = watch.Elapsed };
        }

        var (gone, present, workloadBytes) = Lists(context, walk, mode);
        var location = context.Location;
        // The current scratch is kept out of cleanup because the cached result and file diffs
        // still compare against it.
        PrepareScratchFolder(location, state.CurrentScratch);

        // A name no other process wrote: the owner's PID, start time and instance, and a random suffix.
        var scratchPath = Path.Combine(location.ScratchDir, _owner.NewScratchName());

        SnapshotDiff diff;
        IReadOnlyList<FolderChange> changes;

        try
        {
            await _git.StageSnapshotScratchAsync(
                location, scratchPath, context.BaselineCommit, gone, present,
                new SnapshotWorkload(present.Count, workloadBytes), cancellationToken);
            diff = await _git.DiffSnapshotScratchAsync(location, scratchPath, context.BaselineCommit, cancellationToken);
            RequireIndexAsBuilt(diff, walk, present);
            changes = LooseChangeNormalizer.Normalize(diff, walk, context);
        }
        catch
        {
            DeleteScratch(scratchPath);
            throw;
        }

        // The new index is switched in before the old one is deleted, so CurrentScratch never
        // names a deleted file.
        var previous = state.CurrentScratch;
        state.CurrentScratch = scratchPath;

        if (previous is not null)
        {
            DeleteScratch(previous);
        }

        var result = new LooseChangeSet(
            context.BaselineCommit, changes, diff.RenameDetectionLimited,
            FromCache: false, _time.GetUtcNow().UtcDateTime, watch.Elapsed);

        // The signature and result are saved only after a successful read, so a failed read can't
        // make stale data look reusable.
        state.LastSignature = signature;
        state.LastResult = result;

        _logger.LogDebug(
            "Read the loose changes of folder session {SessionId} ({Mode}): {ChangeCount} changes, {PresentCount} paths hashed, {RemovedCount} gone, {ElapsedMs} ms",
            context.SessionId, mode, changes.Count, present.Count, gone.Count, watch.ElapsedMilliseconds);
        return result;
    }

    /// <summary>
    /// The two lists a read stages: the baseline's files and links the walk no longer holds, and the
    /// walked tracked paths to restage — all of them in an exact read, otherwise only those new or
    /// changed since the baseline.
    /// </summary>
    private static (List<string> Gone, List<string> Present, long WorkloadBytes) Lists(
        FolderSnapshotContext context, FolderSnapshotWalk walk, LooseRefreshMode mode)
    {
        // The baseline's files and links keyed by the git path the index and the diff use.
        var baselined = new Dictionary<string, LooseBaselineEntry>(StringComparer.Ordinal);

        foreach (var entry in context.Baseline)
        {
            if (entry.Fingerprint.Type is FolderObjectType.File or FolderObjectType.ExecutableFile
                or FolderObjectType.Symlink)
            {
                // TryAdd keeps the first entry when two baseline paths map to one git path.
                baselined.TryAdd(FolderSnapshotContext.GitPathOf(entry.RelativePath), entry);
            }
        }

        var walked = new HashSet<string>(StringComparer.Ordinal);
        var present = new List<string>();
        long workloadBytes = 0;

        foreach (var item in walk.Items)
        {
            // A git path walked twice is staged once.
            if (!item.IsTracked || !walked.Add(item.GitPath))
            {
                continue;
            }

            // Outside Exact mode an unmoved baselined path is left as the baseline staged it; a
            // new path is always restaged.
            if (mode != LooseRefreshMode.Exact
                && baselined.TryGetValue(item.GitPath, out var was)
                && !Moved(was, item))
            {
                continue;
            }

            present.Add(item.GitPath);
            workloadBytes += item.Size;
        }

        // Sorted ordinally so the lists given to Git are deterministic.
        var gone = baselined.Keys.Where(p => !walked.Contains(p)).ToList();
        gone.Sort(StringComparer.Ordinal);
        present.Sort(StringComparer.Ordinal);
        return (gone, present, workloadBytes);
    }

    /// <summary>
    /// The index-as-built rule: a path the walk tracked but that wasn't restaged must not show as
    /// deleted or renamed away, or the scratch index lost it.
    /// </summary>
    private static void RequireIndexAsBuilt(SnapshotDiff diff, FolderSnapshotWalk walk, IReadOnlyList<string> present)
    {
        HashSet<string>? tracked = null;
        HashSet<string>? built = null;

        foreach (var entry in diff.Entries)
        {
            // Only deletions and renames can show a path lost from the index.
            if (entry.Status is not ('D' or 'R'))
            {
                continue;
            }

            // The deleted path, or the old path of a rename.
            var path = entry.Status == 'D' ? entry.Path : entry.OriginalPath;

            if (path is null)
            {
                continue;
            }

            // Both sets are built lazily, on the first deletion or rename, so a diff without any
            // costs nothing.
            tracked ??= [.. walk.Items.Where(static i => i.IsTracked).Select(static i => i.GitPath)];
            built ??= [.. present];

            // A tracked path that wasn't restaged should still sit in the index as the baseline
            // had it; showing it deleted means the index didn't keep it.
            if (tracked.Contains(path) && !built.Contains(path))
            {
                throw new InvalidOperationException(LostIndexMessage);
            }
        }
    }

    /// <summary>Whether a path walked tracked differs from its baseline entry.</summary>
    private static bool Moved(LooseBaselineEntry was, FolderSnapshotItem now) => was.Fingerprint.Type != now.Type
        || (now.Type != FolderObjectType.Symlink && (was.Fingerprint.Size != now.Size || was.LastWriteUtc != now.LastWriteUtc))
        || (now.Type == FolderObjectType.Symlink && !SameLinkTarget(was.Fingerprint.LinkTarget, now.LinkTarget));

    /// <inheritdoc />
    public async Task<LooseFileDiff> GetFileDiffAsync(
        FolderSnapshotContext context,
        FolderChangeKey key,
        CancellationToken cancellationToken = default)
    {
        RequireBaselined(context);
        var state = StateOf(context.SessionId);

        await state.Gate.WaitAsync(cancellationToken);

        try
        {
            // Builds the result and scratch first when there's none yet or the scratch file went
            // away, so a diff always has an index to read.
            if (state.LastResult is null || state.CurrentScratch is null || !File.Exists(state.CurrentScratch))
            {
                await CollectLockedAsync(state, context, LooseRefreshMode.Cached, cancellationToken);
            }

            var scratch = state.CurrentScratch!;
            var comparer = FolderChangeKey.Comparer(context.Comparer);
            // The diff reads the last collected result, not a fresh walk, so a change made since
            // then shows only after the next collect.
            var change = state.LastResult!.Changes.FirstOrDefault(c => comparer.Equals(c.Key, key));

            if (change is null)
            {
                // The change is no longer among the session's changes.
                return new LooseFileDiff(
                    LooseFileDiffKind.NoLongerChanged, null, default, default,
                    null, null, null, null,
                    null, null, null, null,
                    null);
            }

            return await CardAsync(context, scratch, change, cancellationToken);
        }
        finally
        {
            state.Gate.Release();
        }
    }

    /// <inheritdoc />
    public Task<byte[]> ReadBlobAsync(
        FolderSnapshotContext context, string blobId, long maxBytes, CancellationToken cancellationToken = default)
    {
        RequireBaselined(context);
        return _git.ReadSnapshotBlobAsync(context.Location, blobId, maxBytes, cancellationToken);
    }

    /// <inheritdoc />
    public void Forget(Guid sessionId) => _sessions.TryRemove(sessionId, out _);

    internal bool Remembers(Guid sessionId) => _sessions.ContainsKey(sessionId);

    private async Task<LooseFileDiff> CardAsync(
        FolderSnapshotContext context, string scratch, FolderChange change, CancellationToken cancellationToken)
    {
        var oldSha256 = BaselineSha256(context, change);

        // Every card carries the change's types, sizes, blob IDs and baseline digest; only the
        // kind-specific fields vary.
        LooseFileDiff V(
            LooseFileDiffKind kind,
            string? patch = null,
            string? newSha256 = null,
            string? oldLink = null,
            string? newLink = null,
            string? message = null) => new(
            kind,
            patch,
            change.OldType,
            change.NewType,
            change.OldSize,
            change.NewSize,
            oldSha256,
            newSha256,
            change.OldBlobId,
            change.NewBlobId,
            oldLink,
            newLink,
            message);

        if (change.UnsupportedReason is { } unsupported)
        {
            return V(LooseFileDiffKind.Unsupported, message: unsupported);
        }

        // Directories have no content to diff.
        if (change.OldType == FolderObjectType.Directory || change.NewType == FolderObjectType.Directory)
        {
            return V(LooseFileDiffKind.Structure);
        }

        if (change.OldType == FolderObjectType.Symlink || change.NewType == FolderObjectType.Symlink)
        {
            var oldLink = change.OldType == FolderObjectType.Symlink && change.OldBlobId is { } linkOld
                ? await LinkTargetAsync(context, linkOld, cancellationToken)
                : null;
            var newLink = change.NewType == FolderObjectType.Symlink && change.NewBlobId is { } linkNew
                ? await LinkTargetAsync(context, linkNew, cancellationToken)
                : null;
            return V(LooseFileDiffKind.Link, oldLink: oldLink, newLink: newLink,
                newSha256: await SessionSha256Async(context, change, cancellationToken));
        }

        // Missing sizes count as zero. Example: 6 MiB old and 1 MiB new exceeds the 5 MiB limit,
        // so no patch is read.
        if (Math.Max(change.OldSize ?? 0, change.NewSize ?? 0) > PatchLimitBytes)
        {
            return V(LooseFileDiffKind.TooLarge, newSha256: await SessionSha256Async(context, change, cancellationToken));
        }

        // A rename's patch names both the old and the new path.
        IReadOnlyList<string> paths = change.Kind == FolderChangeKind.Rename
            && change.OriginalOwnerRelativePath is { } original
                ? new[] { original, change.OwnerRelativePath }
                : new[] { change.OwnerRelativePath };

        // The patch compares the scratch index with the baseline commit, the same pair the change
        // list came from.
        var patch = await _git.GetSnapshotPatchAsync(context.Location, scratch, context.BaselineCommit, paths, cancellationToken);

        if (IsBinaryPatch(patch))
        {
            return V(LooseFileDiffKind.Binary, newSha256: await SessionSha256Async(context, change, cancellationToken));
        }

        return V(LooseFileDiffKind.Text, patch: patch);
    }

    /// <summary>The baseline's digest at the change's old path.</summary>
    private static string? BaselineSha256(FolderSnapshotContext context, FolderChange change)
    {
        if (change.OldType is not (FolderObjectType.File or FolderObjectType.ExecutableFile))
        {
            return null;
        }

        // A renamed change is looked up by its original path, since the baseline holds the old
        // name.
        if (!FolderPathKey.TryFrom(change.OriginalRelativePath ?? change.RelativePath, out var key, out _))
        {
            return null;
        }

        // A linear scan under the context's comparer, so the same case rules apply as everywhere
        // else.
        foreach (var entry in context.Baseline)
        {
            if (FolderPathKey.TryFrom(entry.RelativePath, out var candidate, out _)
                && context.Comparer.Equals(candidate, key))
            {
                return entry.Fingerprint.Sha256;
            }
        }

        return null;
    }

    /// <summary>A link's target path: the target text Git stored as the entry's content. Capped read.</summary>
    private async Task<string> LinkTargetAsync(FolderSnapshotContext context, string blobId, CancellationToken cancellationToken)
    {
        // At most LinkTargetLimit bytes are read.
        var bytes = await _git.ReadSnapshotBlobAsync(context.Location, blobId, LinkTargetLimit, cancellationToken);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>Git's binary-file marker, which replaces a binary file's hunks even in a multi-file patch.</summary>
    private static bool IsBinaryPatch(string patch) =>
        patch.Split('\n').Any(static line => line.StartsWith("Binary files ", StringComparison.Ordinal));

    /// <summary>
    /// Checks the snapshot directories, then creates the scratch folder owner-only or removes the
    /// stale scratch entries in it, except the one to keep.
    /// </summary>
    private void PrepareScratchFolder(SnapshotRepoLocation location, string? keep)
    {
        // Lstat doesn't follow links, so a link standing in for a snapshot directory counts as
        // damage.
        foreach (var required in new[] { location.GitDir, location.IsolationDir })
        {
            if (_fileSystem.Lstat(required).Kind != FolderObjectType.Directory)
            {
                throw new InvalidOperationException(DamagedMessage);
            }
        }

        var scratch = _fileSystem.Lstat(location.ScratchDir);

        if (!scratch.Exists)
        {
            // A newly created folder holds nothing, so there is nothing to clean up.
            CreateOwnerOnlyDirectory(location.ScratchDir);
            return;
        }

        if (scratch.Kind != FolderObjectType.Directory)
        {
            throw new InvalidOperationException(DamagedMessage);
        }

        var kept = keep is null ? null : Path.GetFullPath(keep);

        foreach (var file in Directory.EnumerateFiles(location.ScratchDir, "*", ScratchListing))
        {
            // Both sides go through GetFullPath so a relative and an absolute form of the kept
            // index compare equal.
            if (kept is not null && string.Equals(Path.GetFullPath(file), kept, StringComparison.Ordinal))
            {
                continue;
            }

            if (IsStaleScratch(file))
            {
                DeleteQuietly(file);
            }
        }
    }

    /// <summary>
    /// Whether a scratch entry has no live owner: a name without an owner goes by age, this
    /// repository's own names go, a name with this PID but another start time goes, and another
    /// process's name goes when that process is gone or started at another time.
    /// </summary>
    private bool IsStaleScratch(string path)
    {
        if (!ScratchOwner.TryParse(Path.GetFileName(path), out var owner))
        {
            return IsOlderThan(path, ForeignScratchAge);
        }

        // Names with this owner that aren't the kept scratch are earlier indexes of this
        // repository that no read still uses.
        if (owner == _owner)
        {
            return true;
        }

        if (owner.Pid == _owner.Pid)
        {
            // The PID was recycled: the name belongs to an earlier process.
            return owner.StartMs != _owner.StartMs;
        }

        ProcessIdentity? owns;

        try
        {
            owns = Probe(owner.Pid);
        }
        catch
        {
            // An owner that can't be probed is left alone.
            return false;
        }

        if (owns is null)
        {
            // No process holds the PID: the owner is gone.
            return true;
        }

        var owned = owns.StartUtc;
        var named = DateTimeOffset.FromUnixTimeMilliseconds(owner.StartMs);

        // With a zero start time, or when the probe reports no start time, a live process keeps
        // the name, since a restart can't be proven.
        return owner.StartMs != 0
            && owned is not null
            && (owned.Value - named).Duration() > SessionLedger.StartTimeTolerance;
    }

    private static bool IsOlderThan(string path, TimeSpan age)
    {
        try
        {
            // This uses the wall clock rather than _time, because file timestamps are real time.
            return DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > age;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void DeleteScratch(string scratch)
    {
        DeleteQuietly(scratch);
        // Git may leave a ".lock" twin beside an index, so both go together.
        DeleteQuietly(scratch + LockSuffix);
    }

    private void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException ex)
        {
            // A left-behind scratch entry is taken by the next cleanup.
            _logger.LogDebug(ex, "Could not delete a scratch index of a folder-session snapshot");
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogDebug(ex, "Could not delete a scratch index of a folder-session snapshot");
        }
    }

    /// <summary>Creates a new snapshot directory owner-only from its first moment.</summary>
    private static void CreateOwnerOnlyDirectory(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // On Windows the directory is made with default permissions; on Unix it gets mode 0700
            // when created.
            Directory.CreateDirectory(path);
            return;
        }

        Directory.CreateDirectory(
            path,
            UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
    }

    private static void RequireBaselined(FolderSnapshotContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Without a baseline commit there is nothing to compare against, so reads and blob access
        // are refused.
        if (context.BaselineCommit.IsEmpty)
        {
            throw new InvalidOperationException(NoSnapshotMessage);
        }
    }

    /// <summary>
    /// A state made here stays until Forget removes it.
    /// </summary>
    private SessionState StateOf(Guid sessionId) => _sessions.GetOrAdd(sessionId, static _ => new SessionState());

    /// <summary>
    /// Whether a link's recorded target equals the one it has now. On Windows the separators are
    /// normalized and the comparison ignores case.
    /// </summary>
    private static bool SameLinkTarget(string? recorded, string? now) => OperatingSystem.IsWindows()
        ? string.Equals(recorded?.Replace('/', '\\'), now?.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase)
        : string.Equals(recorded, now, StringComparison.Ordinal);

    /// <summary>Per-session serialization and cached state.</summary>
    private sealed class SessionState
    {
        /// <summary>
        /// Allows one holder at a time, making collect and file diff exclusive per session while
        /// different sessions run in parallel.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);

        public string? LastSignature { get; set; }

        public LooseChangeSet? LastResult { get; set; }

        /// <summary>The scratch index the cached read and file diffs compare against.</summary>
        public string? CurrentScratch { get; set; }
    }
}
