/*
 * Brings a folder session's changes back into the original folder as loose files, and first checks
 * whether each selected change can be brought back. A preflight opens the original folder and the
 * session's workspace as trees, resolves every selection, learns the batch as a whole and then
 * judges each item. Any problem with either root becomes one batch block in place of per-item
 * verdicts. An apply validates the request, has the store begin and journal the apply, then lets
 * an ApplyRun prepare and write, and the session context is disposed in a finally. Interrupted
 * applies are analysed, finished or rolled back by a replay, and like the rest of the work they
 * run on pool threads off the caller's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

internal sealed partial class LooseFileApplyService : ILooseFileApplyService
{
    /// <summary>
    /// Plain-language outcome texts, phrased around the original folder and the session's copy so
    /// they can be shown as they stand.
    /// </summary>
    internal const string StoppedMessage =
        "Something in the original folder or in the session isn't as you confirmed it, so Zensavex wrote nothing. Review the changes again.";
    internal const string ChangedWhilePreparingMessage =
        "A file in the original folder changed while Zensavex was getting ready to write, so Zensavex wrote nothing. Review the changes again.";
    internal const string RolledBackMessage =
        "A file couldn't be written, so Zensavex put back every file it had changed. Your folder is as it was.";
    internal const string NeedsRecoveryMessage =
        "A file couldn't be written, and Zensavex couldn't put back everything it had changed. Your folder may be partly updated; the copies of what Zensavex replaced are kept.";
    internal const string NeedsRecoveryDetail =
        "Bringing loose files back failed part-way, and not every change could be undone.";

    /// <summary>
    /// Octal 0100, the owner-execute bit that ModifiedMode and ExecutableMode test and set.
    /// </summary>
    private const int OwnerExecuteBit = 64;
    /// <summary>
    /// Octal 0777, so masking with it keeps only the read, write and execute bits of owner, group
    /// and others.
    /// </summary>
    private const int UnixPermissionBits = 511;
    private const int MaxFolderDepth = 64;

    /// <summary>
    /// The collector is used only by AnythingLeftAsync, and the store supplies the data root, the
    /// manifest and the apply's begin step.
    /// </summary>
    private readonly FolderSessionStore _store;
    private readonly IFolderFileSystem _fileSystem;
    private readonly LooseHashCache _hashes;
    private readonly ICompositeChangeCollector _collector;
    private readonly ILogger<LooseFileApplyService> _logger;

    internal const string NothingToRecoverMessage =
        "This folder session has no interrupted apply to finish or roll back.";
    internal const string NothingWrittenMessage =
        "Zensavex stopped before it wrote anything to the original folder, so nothing changed there. Review the changes and apply them again.";
    internal const string JournalUnreadableMessage =
        "Zensavex's journal of this session can't be read in full, so it won't finish or roll back the apply on its own. Check the original folder, then mark the session as fixed.";
    internal const string PlanUnreadableMessage =
        "Zensavex can't read its plan of the interrupted apply, so it won't finish or roll it back on its own. Check the original folder, then mark the session as fixed.";
    internal const string NoApplyRecordedMessage =
        "Zensavex has no record of what it was bringing back, so it can't finish or roll it back. Check the original folder, then mark the session as fixed.";
    internal const string CopiesDamagedMessage =
        "Some of the copies Zensavex kept of what it replaced are missing or changed, so it can't put them back. Check the original folder, then mark the session as fixed.";
    internal const string ChangedSinceMessage =
        "Some files in the original folder changed after Zensavex stopped, so it won't finish applying over them. Roll back instead, or check them and mark the session as fixed.";
    internal const string UndoneMessage =
        "Zensavex put back every file the interrupted apply had changed. Your folder is as it was before it.";

    /// <summary>
    /// Hook called with the step just reached. ApplyCoreAsync calls it with Begun inside its
    /// guarded block, so an exception it throws is handled like any failure before writing, unless
    /// it is the simulated-crash exception.
    /// </summary>
    internal Action<LooseApplyStep>? AfterStep { get; set; }

    internal Action<LooseApplyOp>? BeforeOperation { get; set; }

    public LooseFileApplyService(
        FolderSessionStore store, IFolderFileSystem fileSystem, LooseHashCache hashes,
        ICompositeChangeCollector collector, ILogger<LooseFileApplyService> logger)
    {
        _store = store;
        _fileSystem = fileSystem;
        _hashes = hashes;
        _collector = collector;
        _logger = logger;
    }

    public Task<LooseApplyResult> ApplyAsync(
        LooseApplyRequest request, IProgress<LooseApplyProgress>? progress = null,
        CancellationToken cancelBeforeFirstWrite = default)
    {
        // Request checks run on the caller's thread, so a bad request throws at once rather than
        // faulting the returned task.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Items);

        if (request.Items.Count == 0)
            throw new ArgumentException("An apply brings back at least one change.", nameof(request));
        // The null-conditional also rejects a null item, not only an item without a selection.
        if (request.Items.Any(i => i?.Selection is null))
            throw new ArgumentException("Every change to bring back names its path.", nameof(request));
        // Paths are compared ordinally, so two selections differing only in letter case count as
        // two changes here.
        if (request.Items.Select(i => i.Selection.RelativePath).Distinct(StringComparer.Ordinal).Count() != request.Items.Count)
            throw new ArgumentException("An apply names each change once.", nameof(request));

        // The comparisons and the file I/O run off the caller's thread. The caller's token is
        // handed on to the run, which only heeds it before the first write.
        return Task.Run(() => ApplyCoreAsync(request, progress, cancelBeforeFirstWrite), CancellationToken.None);
    }

    private async Task<LooseApplyResult> ApplyCoreAsync(
        LooseApplyRequest request, IProgress<LooseApplyProgress>? progress, CancellationToken cancellationToken)
    {
        // The store opens the session for the apply and journals that it has begun.
        FolderSessionContext? context = await _store
            .BeginApplyAsync(
                request.SessionId,
                FolderSessionApplyKind.LooseFiles,
                journal: null,
                applyId => new LooseApplyBeginJournalRecord(applyId, request.Items.Count),
                cancellationToken);
        try
        {
            // The run is disposed when this block ends, before the outer finally disposes the
            // session context.
            using var run = new ApplyRun(this, context!, request, progress);

            try
            {
                AfterStep?.Invoke(LooseApplyStep.Begun);

                // A non-null result means preparation stopped the apply on purpose before any
                // write, and that result is returned as it is.
                LooseApplyResult? preflightResult = await run.PrepareAsync(cancellationToken);
                if (preflightResult is not null)
                    return LogSummary(request, preflightResult);
            }
            catch (Exception ex) when (ex is not LooseApplySimulatedCrashException)
            {
                // Nothing was written yet. A call that was cancelled is not logged as a fault.
                if (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex,
                        "Folder session {SessionId}: an apply failed before it wrote anything",
                        request.SessionId);
                }
                // Ends the apply in the store as one that wrote nothing before the exception goes
                // on to the caller. A simulated crash is excluded by the filter, so it leaves the
                // apply open, as a real crash would.
                await run.EndBeforeWritingAsync();
                throw;
            }

            // Set only by the simulated-crash handler, so the finally can tell a crash from a
            // normal end or a real failure.
            bool crashed = false;
            try
            {
                // Past this point the caller's token is no longer passed on, so a write phase,
                // once started, is not cancelled.
                return LogSummary(
                    request,
                    await run.WriteAsync());
            }
            catch (LooseApplySimulatedCrashException)
            {
                // A simulated crash must look like a process that died, so it is not cleaned up.
                crashed = true;
                throw;
            }
            finally
            {
                // A simulated crash leaves the temporaries behind, as a process that really died would.
                if (!crashed)
                    run.SweepTemporaries();
            }
        }
        finally
        {
            // Null is checked because BeginApplyAsync returns a nullable context.
            if (context is not null)
                await context.DisposeAsync();
        }
    }

    /// <summary>
    /// Logs a one-line summary and hands the same result back, so callers can wrap a return in it.
    /// </summary>
    private LooseApplyResult LogSummary(LooseApplyRequest request, LooseApplyResult result)
    {
        // Skipped counts only for outcomes where items were judged one by one. For example, 5
        // items with 2 applied and 1 already applied give 2 skipped, and any other outcome gives
        // 0.
        int skipped = result.Outcome is LooseApplyOutcome.Applied or LooseApplyOutcome.StoppedBeforeWriting
            ? request.Items.Count - result.Applied - result.AlreadyApplied
            : 0;

        _logger.LogInformation(
            "Folder session {SessionId} apply {Applied} applied, {Skipped} skipped, {Conflicts} conflicts, {Failed} failed: apply {ApplyId} {Outcome}, batch blocked: {Blocked}; the session is {State}",
            request.SessionId, result.Applied, result.AlreadyApplied, result.Unexpected.Count,
            skipped, result.ApplyId, result.Outcome, result.BatchBlock is not null, result.State);
        return result;
    }

    // Whether a loose-file apply has anything left that it could still do. Where it cannot be
    // told, it is offered.
    private async Task<bool> AnythingLeftAsync(Guid sessionId)
    {
        try
        {
            // The Gesture refresh and CancellationToken.None make this a fresh, uncancellable
            // collection.
            CompositeChanges result =
                await _collector.CollectAsync(sessionId, FolderChangeRefresh.Gesture, CancellationToken.None);
            // A git-integrate group is settled as a whole by its group state, and only when it has
            // changes. Every other group is settled change by change, so one change not yet
            // applied is enough to count.
            return result.Set.Groups.Any(g =>
                g.Health == FolderGroupHealth.Blocked  // a record it cannot settle either way
                    || (g.Transfer != FolderTransferMode.GitIntegrate
                        ? g.Changes.Any(c => c.Apply != FolderChangeApplyState.Applied)
                        : g.Changes.Count > 0 && g.GroupApply != FolderChangeApplyState.Applied));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not tell whether folder session {SessionId} has anything left to bring back",
                sessionId);
            // An unreadable state counts as something left, so the caller keeps offering the apply
            // rather than hiding it.
            return true;
        }
    }

    // Executability is read straight off the owner-execute bit.
    internal static int? ModifiedMode(int? originalMode, int? sessionMode)
    {
        if (originalMode is not int original)
            return sessionMode is int only ? only & UnixPermissionBits : null;
        if (sessionMode is not int session)
            return original & UnixPermissionBits;
        original &= UnixPermissionBits;
        bool executable = (session & OwnerExecuteBit) != 0;
        // When both sides agree on owner execute, the original mode is returned unchanged, without
        // a call to ExecutableMode.
        return (original & OwnerExecuteBit) != 0 == executable
            ? original
            : ExecutableMode(original, executable);
    }

    /// <summary>
    /// Turning execute off clears it for owner, group and others alike. For example, 0755 becomes
    /// 0644.
    /// </summary>
    internal static int ExecutableMode(int mode, bool executable)
    {
        if (!executable) return mode & ~(0b1000000 | 0b1000 | 0b1);
        // The owner gets execute, and the group and others get it where they can read.
        return mode | OwnerExecuteBit | ((mode & 0b100) >> 2) | ((mode & 0b100000) >> 2);
    }

    /// <summary>
    /// Text for a batch block. An unknown kind throws instead of producing an empty message.
    /// </summary>
    internal static string? Describe(LooseBatchBlockKind kind) => kind switch
    {
        LooseBatchBlockKind.SourceRootMissing =>
            "The original folder is gone, so nothing can be brought back to it. Put it back where it was first.",
        LooseBatchBlockKind.SourceRootMoved =>
            "The original folder was moved, renamed or replaced, so Zensavex won't write into it.",
        LooseBatchBlockKind.SourceRootUnreadable =>
            "Zensavex can't read the original folder.",
        LooseBatchBlockKind.SourceRootNotWritable =>
            "Zensavex can't write to the original folder.",
        LooseBatchBlockKind.ManifestUnreadable =>
            "Zensavex can't read this folder session's record of what it started from.",
        LooseBatchBlockKind.WorkspaceUnreadable =>
            "Zensavex can't read the session's copy of the folder.",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    public async Task<LooseApplyPreflight> PreflightAsync(
        Guid sessionId, IReadOnlyList<LooseApplySelection> selection, LooseHashing hashing,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selection);

        // The paths are built from the store's data root and the session id without touching disk,
        // so they exist even when the manifest cannot be read.
        FolderSessionPaths paths = FolderSessionLayout.For(_store.DataRoot, sessionId);
        FolderSessionManifest manifest;
        List<LooseBaselineEntry> baseline;
        try
        {
            manifest = await _store.ReadManifestAsync(sessionId, cancellationToken);
            // All baseline entries are read into memory first, so a read failure part-way blocks
            // the batch rather than leaving a partial baseline.
            baseline = [];
            await foreach (LooseBaselineEntry entry in FolderSessionLooseBaseline.ReadAsync(paths, manifest, cancellationToken))
            {
                baseline.Add(entry);
            }
        }
        catch (Exception ex) when (ex is FolderSessionManifestException or InvalidOperationException
            or IOException or UnauthorizedAccessException)
        {
            // If the failure came with cancellation requested, the call is reported as cancelled,
            // not as an unreadable record.
            cancellationToken.ThrowIfCancellationRequested();
            _logger.LogWarning(ex, "Could not read the record of folder session {SessionId} for a preflight", sessionId);
            return BatchBlocked(sessionId, LooseBatchBlockKind.ManifestUnreadable);
        }

        // The internal overload does the opening and judging, and can also be given a manifest and
        // baseline a caller already holds.
        return await PreflightAsync(manifest, paths, baseline, selection, hashing, cancellationToken);
    }

    internal Task<LooseApplyPreflight> PreflightAsync(
        FolderSessionManifest manifest, FolderSessionPaths paths, IReadOnlyList<LooseBaselineEntry> baseline,
        IReadOnlyList<LooseApplySelection> selection, LooseHashing hashing,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(selection);

        // Passing the token to Task.Run means a token already cancelled gives a cancelled task
        // without the work starting.
        return Task.Run(
            () => PreflightCoreAsync(manifest, paths, baseline, selection, hashing, cancellationToken),
            cancellationToken);
    }

    private async Task<LooseApplyPreflight> PreflightCoreAsync(
        FolderSessionManifest manifest, FolderSessionPaths paths, IReadOnlyList<LooseBaselineEntry> baseline,
        IReadOnlyList<LooseApplySelection> selection, LooseHashing hashing, CancellationToken cancellationToken)
    {
        Guid sessionId = manifest.SessionId;
        // The source is opened first, so a missing or moved original folder is reported even when
        // the workspace could not be read either.
        if (OpenSource(manifest, out IFolderTree? source) is LooseBatchBlockKind sourceBlock)
            return BatchBlocked(sessionId, sourceBlock);

        // A using block on a tree the open left null is harmless, and the source is disposed even
        // when the workspace fails to open.
        using (source)
        {
            if (OpenWorkspace(paths, sessionId, out IFolderTree? workspace) is LooseBatchBlockKind workspaceBlock)
                return BatchBlocked(sessionId, workspaceBlock);

            using (workspace)
            {
                return (await JudgeAsync(
                    manifest, baseline, source!, workspace!, selection, hashing, cancellationToken)).Preflight;
            }
        }
    }

    /// <summary>
    /// Besides the verdicts, this returns what the run observed of the source, and it does so even
    /// when a lost root blocks the whole batch.
    /// </summary>
    private async Task<(LooseApplyPreflight Preflight, IReadOnlyDictionary<string, SourceObservation> Observed)>
        JudgeAsync(
            FolderSessionManifest manifest, IReadOnlyList<LooseBaselineEntry> baseline,
            IFolderTree source, IFolderTree session,
            IReadOnlyList<LooseApplySelection> selection, LooseHashing hashing, CancellationToken cancellationToken)
    {
        Guid sessionId = manifest.SessionId;
        (IReadOnlyList<FolderRepositoryRoot> repositoryRoots, IReadOnlyList<FolderPathKey> unsupportedSymlinks,
            FolderPathComparer comparer) = FolderSnapshotContext.OwnershipOf(manifest);
        var baselines = FolderSessionBaselines.From(manifest, baseline, comparer);

        var run = new Run(
            this, sessionId, source, session, baselines, repositoryRoots, unsupportedSymlinks,
            comparer, FolderPathComparer.For(manifest.SourceCaseSensitive), hashing, cancellationToken);

        try
        {
            // Symlink support is probed once on the source and shared by every item's judgment.
            bool linksSupported = source.ProbeCapabilities().CanCreateSymlinks;
            var pending = new List<Pending>(selection.Count);
            foreach (LooseApplySelection s in selection)
            {
                cancellationToken.ThrowIfCancellationRequested();
                pending.Add(await run.ResolveSelectionAsync(s));
            }
            // Every selection is resolved before any is judged, so the whole batch is known when
            // each item is judged.
            run.LearnBatch(pending);

            var items = new List<LooseApplyPreflightItem>(pending.Count);
            foreach (Pending p in pending)
            {
                cancellationToken.ThrowIfCancellationRequested();
                items.Add(await run.JudgeAsync(p, linksSupported));
            }

            _logger.LogDebug(
                "Preflight of folder session {SessionId}: {ItemCount} changes, {BlockedCount} blocked, {ConflictCount} in conflict",
                sessionId, items.Count,
                items.Count(i => i.Verdict.Status == FolderChangeConflict.Blocked),
                items.Count(i => i.Verdict.Status == FolderChangeConflict.Conflict));
            return (new LooseApplyPreflight(sessionId, items, BatchBlock: null), run.Observed);
        }
        catch (RootLostException ex)
        {
            // Losing a root part-way through makes the whole preflight a batch block, and any
            // verdicts already made are dropped.
            return (BatchBlocked(sessionId, ex.Kind), run.Observed);
        }
    }

    /// <summary>
    /// Returns null on success, leaving an open tree the caller must dispose, or the block kind
    /// with no usable tree.
    /// </summary>
    private LooseBatchBlockKind? OpenWorkspace(
        FolderSessionPaths paths, Guid sessionId, out IFolderTree? tree)
    {
        tree = null;
        try
        {
            tree = _fileSystem.OpenTree(paths.WorkspaceRoot);
            return null;
        }
        catch (Exception ex) when (ex is AnchoredPathException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex,
                "Could not open the workspace of folder session {SessionId} for a preflight", sessionId);
            return LooseBatchBlockKind.WorkspaceUnreadable;
        }
    }

    private LooseBatchBlockKind? OpenSource(FolderSessionManifest manifest, out IFolderTree? tree)
    {
        tree = null;

        try
        {
            // A source root that fails validation against the data root is treated as moved.
            FolderSessionLayout.ValidateSourceRoot(_store.DataRoot, manifest.SourceRoot);
        }
        catch (FolderRejectedException)
        {
            return LooseBatchBlockKind.SourceRootMoved;
        }

        // The folder itself has to be there, and still a folder rather than a link or a file.
        try
        {
            // Lstat does not follow a link, so a link standing where the folder was counts as
            // moved, not as the folder.
            FolderEntryStat state = _fileSystem.Lstat(manifest.SourceRoot);
            if (!state.Exists)
                return LooseBatchBlockKind.SourceRootMissing;
            if (state.Kind != FolderObjectType.Directory)
                return LooseBatchBlockKind.SourceRootMoved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return LooseBatchBlockKind.SourceRootUnreadable;
        }

        try
        {
            // The root is checked again when the tree is opened, since it may change between the
            // stat and the open.
            tree = _fileSystem.OpenTree(manifest.SourceRoot);
        }
        catch (AnchoredPathException ex)
        {
            return RootBlockFor(ex.Problem);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return LooseBatchBlockKind.SourceRootUnreadable;
        }

        // Whether the opened folder still exists and can be written to.
        try
        {
            // An empty path probes the root itself. Any result other than Missing or NotWritable
            // lets the open go on.
            switch (tree.ProbeWritable(string.Empty))
            {
                case AnchoredWritability.Missing:
                    // Each block after the open disposes the tree, and the out value must not be
                    // used whenever a kind is returned.
                    return Close(tree, LooseBatchBlockKind.SourceRootMissing);
                case AnchoredWritability.NotWritable:
                    return Close(tree, LooseBatchBlockKind.SourceRootNotWritable);
            }
        }
        catch (AnchoredPathException ex)
        {
            return Close(tree, RootBlockFor(ex.Problem));
        }

        return null;

        LooseBatchBlockKind Close(IFolderTree opened, LooseBatchBlockKind kind)
        {
            opened.Dispose();
            return kind;
        }
    }

    /// <summary>
    /// Path problems that mean the folder was swapped or reached through something else count as
    /// moved, a missing one as missing, and all others as unreadable.
    /// </summary>
    private static LooseBatchBlockKind RootBlockFor(AnchoredPathProblem problem) => problem switch
    {
        AnchoredPathProblem.Missing => LooseBatchBlockKind.SourceRootMissing,
        AnchoredPathProblem.RootMoved or AnchoredPathProblem.NotADirectoryOnPath or AnchoredPathProblem.LinkOnPath =>
            LooseBatchBlockKind.SourceRootMoved,
        _ => LooseBatchBlockKind.SourceRootUnreadable
    };

    /// <summary>
    /// A batch block carries no items, only the kind and its text.
    /// </summary>
    private static LooseApplyPreflight BatchBlocked(Guid sessionId, LooseBatchBlockKind kind) =>
        new(sessionId, Array.Empty<LooseApplyPreflightItem>(),
            new LooseBatchBlock(kind, Describe(kind)!));

    public Task<InterruptedApplyAnalysis> AnalyzeInterruptedAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Off the caller's thread, as the rest of the service's work is.
        return Task.Run(() => AnalyzeInterruptedApplyAsync(sessionId, cancellationToken), cancellationToken);
    }

    public Task<LooseApplyResult> ResumeInterruptedAsync(
        Guid sessionId, IProgress<LooseApplyProgress>? progress = null)
    {
        // Once started, a replay runs to its end; it takes no token.
        return Task.Run(() => ReplayCoreAsync(sessionId, finish: true, progress), CancellationToken.None);
    }

    public Task<LooseApplyResult> RollBackInterruptedAsync(
        Guid sessionId, IProgress<LooseApplyProgress>? progress = null)
    {
        return Task.Run(() => ReplayCoreAsync(sessionId, finish: false, progress), CancellationToken.None);
    }

    /// <summary>
    /// True only for a session left needing recovery by an interrupted apply and for one of the two
    /// listed reasons. Any other recovery state fails this check.
    /// </summary>
    private static bool NeedsApplyRecovery(FolderSession session) =>
        session.State == FolderSessionState.NeedsRecovery &&
        session.RecoveryFrom == FolderSessionState.Applying &&
        session.RecoveryReason is FolderSessionRecoveryReason.MissingProjection or FolderSessionRecoveryReason.ProjectionContentConflict;
}
