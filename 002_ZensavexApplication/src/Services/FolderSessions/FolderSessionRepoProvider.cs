/*
 * Takes each repository of a folder session from scan to a locked session worktree, and back out
 * again on removal. Every stage writes the repository's manifest record through the session
 * context with a higher Step before moving on, so a rerun can tell from the recorded Step what
 * already exists on disk, in Git and in storage. Verification and registration re-probe the source
 * checkout first, so any drift since the scan stops the work. Creation checks the branch, builds
 * parent folders, journals its intent, has Git add the worktree, confirms Git lists it, then
 * carries files, saves a row and locks it. Restoration rebuilds rows for a Ready record, and
 * removal refuses any path outside the session's own workspace area before deleting the folder,
 * branch and row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Prepares each repository of a folder session's manifest through Zensavex's own repository and
/// worktree services, so the rows and the <c>.git/worktrees</c> bookkeeping exist while Git
/// still has nothing to rebuild them from.
/// </summary>
internal sealed class FolderSessionRepoProvider : IFolderSessionRepoProvider
{
    /// <summary>
    /// Prefixed to a worktree's exact session key and stored as its lock reason while the
    /// session exists, so nothing but a session's replay and its removal sweep reads the
    /// reason as their own.
    /// </summary>
    internal const string LockReasonPrefix = "Zensavex folder session ";

    /// <summary>
    /// Returned as the removal detail when TryOwn rejects a record's paths, together with a false
    /// removed flag, so the caller can report that nothing was touched.
    /// </summary>
    private const string NotOwnedDetail =
        "The worktree's path is not where this folder session puts it, so Zensavex removed nothing.";

    private readonly IRepoService _repositories;
    private readonly IWorktreeService _worktrees;
    private readonly IWorktreeCarryoverService _carryover;
    /// <summary>
    /// Rows added or removed through this repository reach storage only once SaveChangesAsync runs
    /// on the unit of work, which is why every direct row change here is followed by that call.
    /// </summary>
    private readonly IWorktreeRepository _worktreeRows;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IGitRepositoryProbe _probe;
    private readonly IGitWorkingCopy _workingCopy;
    private readonly IGitWorktrees _gitWorktrees;
    private readonly IGitBranches _branches;
    private readonly IAppPaths _appPaths;
    private readonly IFolderFileSystem _fileSystem;
    private readonly ILogger<FolderSessionRepoProvider> _logger;

    /// <summary>
    /// Only stores the injected services; no Git, file system or storage call happens until one of
    /// the methods runs.
    /// </summary>
    public FolderSessionRepoProvider(
        IRepoService repositories,
        IWorktreeService worktrees,
        IWorktreeCarryoverService carryover,
        IWorktreeRepository worktreeRows,
        IUnitOfWork unitOfWork,
        IGitRepositoryProbe probe,
        IGitWorkingCopy workingCopy,
        IGitWorktrees gitWorktrees,
        IGitBranches branches,
        IAppPaths appPaths,
        IFolderFileSystem fileSystem,
        ILogger<FolderSessionRepoProvider> logger)
    {
        _repositories = repositories;
        _worktrees = worktrees;
        _carryover = carryover;
        _worktreeRows = worktreeRows;
        _unitOfWork = unitOfWork;
        _probe = probe;
        _workingCopy = workingCopy;
        _gitWorktrees = gitWorktrees;
        _branches = branches;
        _appPaths = appPaths;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>The reason stored on a worktree a session owns.</summary>
    internal static string LockReasonFor(string sessionKey) => LockReasonPrefix + sessionKey;

    /// <summary>
    /// Re-probes each scanned checkout and then reads its head and dirty state, in scan order,
    /// returning copies that carry the head branch, head commit and uncommitted entry count.
    /// Cancellation is checked before each repository, so a cancel part way through throws rather
    /// than returning a shorter list. Any failure for one repository throws and discards the
    /// results for the ones already checked.
    /// </summary>
    public async Task<IReadOnlyList<DiscoveredRepository>> VerifySourcesAsync(
        IReadOnlyList<DiscoveredRepository> scanned, bool continueFromCommittedHead,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scanned);

        var verified = new List<DiscoveredRepository>(scanned.Count);
        foreach (var repository in scanned)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relativePath = repository.RelativePath;

            await ReprobeAsync(
                relativePath, repository.SourceCheckoutPath, repository.CommonGitDir,
                repository.IsLinkedWorktree, repository.RegistrationPath, cancellationToken);

            var state = await ReadCheckoutStateAsync(
                relativePath, repository.SourceCheckoutPath, cancellationToken);

            // A checkout with no head commit has nothing for a session branch to start from, so
            // the whole verification stops here.
            if (state.HeadSha is not { } headSha)
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.UnbornRepository, relativePath);
            // With continueFromCommittedHead set, a dirty source is accepted and the session
            // starts from its committed head; the uncommitted entries stay in the source, and
            // their count is kept below so Plan can set SourceWasDirty.
            if (state.IsDirty && !continueFromCommittedHead)
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.DirtyNotAcknowledged, relativePath);

            // The with expression copies the scanned record and replaces only these three
            // properties; every other scanned fact passes through unchanged.
            verified.Add(repository with
            {
                HeadBranch = state.BranchName,
                HeadSha = headSha,
                UncommittedEntryCount = state.ChangedEntryCount,
            });
        }
        return verified;
    }

    /// <summary>
    /// Builds the manifest entries without touching disk or Git. Duplicate relative paths are
    /// refused, compared ordinally, so "Lib" and "lib" count as two repositories while "lib" listed
    /// twice throws. Entries come back sorted ordinally by relative path, so the manifest order
    /// does not depend on the scan order.
    /// </summary>
    public IReadOnlyList<ManifestRepository> Plan(
        FolderSessionPaths paths, IReadOnlyList<DiscoveredRepository> repositories)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(repositories);
        if (repositories.Select(r => r.RelativePath).Distinct(StringComparer.Ordinal).Count()
            != repositories.Count)
            throw new ArgumentException("A folder holds each repository once.", nameof(repositories));

        // Branch names are assigned for all relative paths in one call, and each entry below looks
        // up its own branch by relative path in the result.
        var branches = FolderSessionBranchNames.Assign(
            paths.Key, repositories.Select(r => r.RelativePath));

        return repositories
            .OrderBy(r => r.RelativePath, StringComparer.Ordinal)
            .Select(r => new ManifestRepository
            {
                RelativePath = r.RelativePath,
                SourceCheckoutPath = r.SourceCheckoutPath,
                RegistrationPath = r.RegistrationPath,
                CommonGitDirectory = r.CommonGitDir,
                IsLinkedWorktreeSource = r.IsLinkedWorktree,
                SessionBranch = branches[r.RelativePath],
                PlannedWorktreePath = paths.WorktreePathFor(r.RelativePath),
                Step = FolderRepoPreparationStep.Planned,
                SourceWasDirty = r.UncommittedEntryCount > 0,
                Integrations = Array.Empty<ManifestIntegration>(),
            })
            .ToList();
    }

    /// <summary>
    /// Accepts only a record below Registered, which relies on the step enum's order. Every call
    /// inside runs with CancellationToken.None, so a registration that passes the re-probe runs
    /// through to its recorded result.
    /// </summary>
    public async Task<ManifestRepository> RegisterAsync(
        ManifestRepository planned, FolderSessionContext context)
    {
        ArgumentNullException.ThrowIfNull(planned);
        ArgumentNullException.ThrowIfNull(context);

        if (planned.Step >= FolderRepoPreparationStep.Registered)
            throw new InvalidOperationException(
                "Only a planned repository of a folder session is registered.");

        await ReprobeAsync(
            planned.RelativePath, planned.SourceCheckoutPath, planned.CommonGitDirectory,
            planned.IsLinkedWorktreeSource, planned.RegistrationPath, CancellationToken.None);

        // The repository list taken before the add is what tells, below, whether this call created
        // the repository or found it already registered.
        var before = await _repositories.ListRepositoriesAsync(CancellationToken.None);
        var repository = await AddRepositoryAsync(planned, before);

        // The session counts as having added the repository when its id was absent before the add,
        // or when the record already credits this same id to the session, so a repeated
        // registration keeps that credit instead of dropping it.
        var addedBySession = before.All(r => r.Id != repository.Id)
            || (planned.RegisteredBySession == true
                && planned.RepositoryId == repository.Id);

        var checkoutRowId = await EnsureSourceCheckoutRowAsync(planned, repository);

        var recorded = planned with
        {
            Step = FolderRepoPreparationStep.Registered,
            RepositoryId = repository.Id,
            RepositoryCanonicalPath = repository.CanonicalPath,
            RegisteredBySession = addedBySession,
            SourceCheckoutWorktreeId = checkoutRowId,
        };
        // The Registered record is saved before the method returns, so the next stage or a rerun
        // sees the repository id and canonical path it needs.
        await context.RecordRepositoryAsync(recorded, CancellationToken.None);

        _logger.LogInformation(
            "Registered repository {RepositoryId} for folder session {SessionId} (newly added: {AddedBySession})",
            repository.Id, context.Session.Id, addedBySession);
        return recorded;
    }

    /// <summary>
    /// Requires a Registered record with a repository id and canonical path, then advances it
    /// through BranchChecked, AddStarted, Created, the carryover, RowSaved and Ready, saving the
    /// record at each one. Cancellation is checked at several points up to the carryover, which
    /// also receives the token, but the branch check's recording, the Git add, the listing, the row
    /// and the lock all run with CancellationToken.None so they are not cut off half done.
    /// </summary>
    public async Task<ManifestRepository> CreateWorktreeAsync(
        ManifestRepository registered, FolderSessionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(registered);
        ArgumentNullException.ThrowIfNull(context);
        if (registered.Step != FolderRepoPreparationStep.Registered
            || registered.RepositoryId is not { } repositoryId
            || registered.RepositoryCanonicalPath is not { } repoPath)
            throw new InvalidOperationException(
                "A repository's session worktree is created once, after it is registered.");

        var relativePath = registered.RelativePath;
        var branch = registered.SessionBranch;
        var target = context.Paths.WorktreePathFor(relativePath);
        // The planned path must equal, lexically, the path the current layout computes, so a
        // record planned under another layout is refused before anything touches disk.
        if (!FolderSessionFiles.SameLexicalPath(registered.PlannedWorktreePath, target))
            throw new InvalidOperationException(
                "A repository's session worktree goes where the layout puts it.");

        cancellationToken.ThrowIfCancellationRequested();
        IReadOnlyList<string> existingBranches;
        try
        {
            existingBranches = await _branches.ListBranchesAsync(repoPath, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // When listing fails after a cancel was requested, this turns the failure into a
            // cancellation instead of reporting it as a failed add.
            cancellationToken.ThrowIfCancellationRequested();
            throw FolderSessionPreparationException.WithGitDetail(
                FolderPreparationFailure.WorktreeAddFailed, relativePath, exception);
        }

        // Branch names are compared case-insensitively. On a case-insensitive ref store,
        // "Zensavex/..." and "zensavex/..." are the same ref, so either one blocks the add.
        if (existingBranches.Contains(branch, StringComparer.OrdinalIgnoreCase))
            throw new FolderSessionPreparationException(
                FolderPreparationFailure.BranchExists, relativePath);

        // BranchPreexisted is recorded as false only now that the branch is confirmed absent;
        // DisposeOfBranchAsync later deletes nothing unless this value is exactly false.
        var branchChecked = registered with
        {
            Step = FolderRepoPreparationStep.BranchChecked,
            BranchPreexisted = false,
        };
        await context.RecordRepositoryAsync(branchChecked, CancellationToken.None);

        cancellationToken.ThrowIfCancellationRequested();
        // The head is read again rather than taken from verification, so the session starts from
        // the source's current commit; if a commit landed since the scan, the baseline is that
        // newer commit.
        var verified = await ReadCheckoutStateAsync(relativePath, branchChecked.SourceCheckoutPath, cancellationToken);
        if (verified.HeadSha is not { } sourceSha)
            throw new FolderSessionPreparationException(
                FolderPreparationFailure.UnbornRepository, relativePath);
        var baseline = sourceSha.Value;

        cancellationToken.ThrowIfCancellationRequested();
        // Parent folders are built, and the target confirmed absent, before the intent is
        // journaled, so a collision fails without leaving a journal entry behind.
        EnsureParentChain(context.Paths.WorkspaceRoot, target, relativePath);

        // The repository row and the source-checkout row must still exist; a removal since
        // registration fails here as RegistrationMismatch before Git is asked to do anything.
        await RequireRegisteredRowsAsync(branchChecked, repositoryId);

        // The intent is appended before the add, so the journal names the path, branch and
        // baseline of an add that may have happened even if nothing after it gets recorded.
        context.Append(new PrepareWorktreeIntentJournalRecord(relativePath, target, branch, baseline));

        var attempted = branchChecked with
        {
            Step = FolderRepoPreparationStep.AddStarted,
            BaselineCommit = baseline,
            SourceBranch = verified.BranchName,
        };
        await context.RecordRepositoryAsync(attempted, CancellationToken.None);

        try
        {
            // createBranch true asks Git to make the session branch at the baseline commit; the
            // check above already found no branch of that name.
            await _gitWorktrees.CreateWorktreeAsync(
                repoPath, target, branch, createBranch: true, baseline, CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw FolderSessionPreparationException.WithGitDetail(
                FolderPreparationFailure.WorktreeAddFailed, relativePath, exception);
        }

        IReadOnlyList<Domain.Dto.WorktreeInfo> listed;
        try
        {
            listed = await _gitWorktrees.ListWorktreesAsync(repoPath, CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw FolderSessionPreparationException.WithGitDetail(
                FolderPreparationFailure.WorktreeNotListed, relativePath, exception);
        }

        // The new worktree counts only when Git lists a non-bare entry at the target, on the
        // session branch (exact case) and at the baseline commit (hex compared without case);
        // anything else fails as WorktreeNotListed. The path saved afterward is the one Git
        // listed, not the computed target.
        var worktree = listed.FirstOrDefault(w => !w.IsBare && SamePath(w.Path, target));
        if (worktree is null
            || !string.Equals(worktree.HeadSha, baseline, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(worktree.BranchName, branch, StringComparison.Ordinal))
            throw new FolderSessionPreparationException(
                FolderPreparationFailure.WorktreeNotListed, relativePath);

        var created = attempted with
        {
            Step = FolderRepoPreparationStep.Created,
            SessionWorktreePath = worktree.Path,
        };
        await context.RecordRepositoryAsync(created, CancellationToken.None);

        cancellationToken.ThrowIfCancellationRequested();
        // The log line below counts the carried files as ignored files; their list is saved on the
        // record as CarriedFiles before the row is registered.
        var carried = await _carryover.CarryFilesAsync(
            repositoryId, created.SourceCheckoutPath, worktree.Path, cancellationToken);
        var carryRecorded = created with { CarriedFiles = carried.ToArray() };
        await context.RecordRepositoryAsync(carryRecorded, CancellationToken.None);

        // The base branch is the source's branch when it had one, and the baseline commit itself
        // when the source head was detached.
        var row = await _worktrees.RegisterWorktreeAsync(
            new RegisterWorktreeRequest(
                RepositoryId: repositoryId,
                Path: worktree.Path,
                BranchName: branch,
                Purpose: WorktreePurpose.Feature,
                BaseBranch: carryRecorded.SourceBranch ?? baseline),
            CancellationToken.None);

        // This journal entry pairs with the intent entry above and adds the id of the saved row.
        context.Append(new PrepareWorktreeCreatedJournalRecord(relativePath, row.Id));

        var rowRecorded = carryRecorded with
        {
            Step = FolderRepoPreparationStep.RowSaved,
            WorktreeId = row.Id,
        };
        await context.RecordRepositoryAsync(rowRecorded, CancellationToken.None);

        // LockAsync returns null when the lock fails, so the record still reaches Ready, just with
        // no lock reason saved.
        var lockReason = await LockAsync(row.Id, LockReasonFor(context.Paths.Key), context.Session.Id);

        var ready = rowRecorded with
        {
            Step = FolderRepoPreparationStep.Ready,
            LockReason = lockReason,
        };
        await context.RecordRepositoryAsync(ready, CancellationToken.None);

        _logger.LogInformation(
            "Created the worktree of repository {RepositoryId} for folder session {SessionId} ({CarriedCount} ignored files carried)",
            repositoryId, context.Session.Id, carried.Count);
        return ready;
    }

    /// <summary>
    /// Rebuilds the rows of a Ready record whose worktree TryOwn accepts and which Lstat reports as
    /// a real directory; any other record comes back unchanged. It re-adds the repository, reuses
    /// or records the source-checkout row, re-registers the worktree row from Git's listing and
    /// makes sure the worktree is locked, relinking the session only when an id or lock reason
    /// changed.
    /// </summary>
    public async Task<ManifestRepository> EnsureRowAsync(
        ManifestRepository record, FolderSessionContext context)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(context);
        if (record.Step != FolderRepoPreparationStep.Ready) return record;
        if (!TryOwn(record, context.Paths.WorkspaceRoot, context.DataRoot, context, out var full, out _)
            || _fileSystem.Lstat(full).Kind != FolderObjectType.Directory)
            return record;

        await ReprobeAsync(
            record.RelativePath, record.SourceCheckoutPath, record.CommonGitDirectory,
            record.IsLinkedWorktreeSource, record.RegistrationPath, CancellationToken.None);

        // Without a snapshot passed in, AddRepositoryAsync takes its own list first, so a
        // repository registered in the wrong place is still detected and taken back.
        var repository = await AddRepositoryAsync(record);
        var checkoutRowId = await EnsureSourceCheckoutRowAsync(record, repository);

        IReadOnlyList<Domain.Dto.WorktreeInfo> listed;
        try
        {
            listed = await _gitWorktrees.ListWorktreesAsync(repository.CanonicalPath, CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw FolderSessionPreparationException.WithGitDetail(
                FolderPreparationFailure.WorktreeNotListed, record.RelativePath, exception);
        }

        var listedWorktree = listed.FirstOrDefault(w => !w.IsBare && SamePath(w.Path, full));
        // A worktree Git no longer lists is left without a row and the record is returned
        // unchanged, rather than recreating a row for a worktree Git does not know.
        if (listedWorktree is null)
        {
            _logger.LogWarning(
                "Git no longer lists a worktree of folder session {SessionId} under repository {RepositoryId}; its row was not restored",
                context.Session.Id, repository.Id);
            return record;
        }

        // The branch name comes from Git's listing, not from the manifest, so the row records what
        // is checked out now.
        var row = await _worktrees.RegisterWorktreeAsync(
            new RegisterWorktreeRequest(
                RepositoryId: repository.Id,
                Path: listedWorktree.Path,
                BranchName: listedWorktree.BranchName,
                Purpose: WorktreePurpose.Feature,
                BaseBranch: record.SourceBranch ?? record.BaselineCommit),
            CancellationToken.None);

        // If Git already holds a lock, its existing reason is recorded on the row without locking
        // again; otherwise the session's own reason is applied.
        var lockReason = listedWorktree.IsLocked
            ? await RecordExistingLockAsync(row.Id, listedWorktree.LockReason)
            : await LockAsync(row.Id, LockReasonFor(context.Paths.Key), context.Session.Id);

        var restored = record with
        {
            RepositoryId = repository.Id,
            RepositoryCanonicalPath = repository.CanonicalPath,
            SourceCheckoutWorktreeId = checkoutRowId,
            WorktreeId = row.Id,
            LockReason = lockReason,
        };
        var drifted = context.Session.RepoLinkFor(record.RelativePath);
        // Record equality compares every property, so a new repository id, row id or lock reason
        // triggers a relink; the session's link is also rewritten when it names other ids than the
        // ones just restored, even if the record itself is unchanged.
        if (restored != record
            || (drifted is not null
                && (drifted.RepositoryId != repository.Id
                    || drifted.WorktreeId != row.Id)))
        {
            await context.RelinkRepositoryAsync(restored, CancellationToken.None);

            _logger.LogInformation(
                "Restored the rows of a repository of folder session {SessionId} (repository {RepositoryId})",
                context.Session.Id, repository.Id);
        }
        return restored;
    }

    /// <summary>
    /// Removes a repository's session worktree, branch and row. A Removed record returns at once as
    /// removed; context may be null, in which case the data root is resolved from the app paths and
    /// no record is saved. Any non-null context must name the same key and workspace root as
    /// workspaceRoot or TryOwn refuses it.
    /// </summary>
    public async Task<FolderRepoRemovalResult> RemoveAsync(
        ManifestRepository record, string workspaceRoot,
        FolderRepoBranchDisposal branch, FolderSessionContext context)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceRoot);

        if (record.Step == FolderRepoPreparationStep.Removed)
            return new FolderRepoRemovalResult(record, true, null, null);
        // Steps up to Registered come before any branch check or add, so there is no worktree or
        // session branch; the record is only marked Removed.
        if (record.Step <= FolderRepoPreparationStep.Registered)
            return await MarkRemovedAsync(record, context, removal: null);

        var dataRoot = context?.DataRoot
            ?? FolderSessionDataRoot.Resolve(_fileSystem, _appPaths.DataRoot);
        if (!TryOwn(record, workspaceRoot, dataRoot, context, out var full, out var key))
        {
            _logger.LogWarning(
                "A worktree recorded by folder session {SessionId} is not where the session puts it; nothing was removed",
                context?.Session.Id);
            return new FolderRepoRemovalResult(record, false, null, NotOwnedDetail);
        }

        // When no canonical path was recorded, the registration path stands in as the repository
        // to run Git against.
        var repoPath = record.RepositoryCanonicalPath ?? record.RegistrationPath;
        // The policy lets removal act only on a path lexically equal to the owned worktree path
        // and lying inside this session key's owned area, with PruneWholeRepository set to false.
        var policy = new WorktreeRemovalPolicy(
            p => FolderSessionFiles.SameLexicalPath(p, full)
                && FolderSessionLayout.IsOwnedPath(dataRoot, key, p),
            PruneWholeRepository: false);

        var removal = await WorktreeRemoval.RemoveFromDiskAsync(
            _gitWorktrees, _logger, repoPath, full, _appPaths.RepositoriesRoot, policy,
            CancellationToken.None);

        // When the folder is still on disk, the branch and row are kept and the step stays where
        // it was, so a later call can try again.
        if (removal.Outcome == WorktreeDeleteOutcome.FolderRemains)
            return new FolderRepoRemovalResult(record, false, removal.Outcome, removal.Detail);

        // The branch is handled only while the repository path still exists; with it gone there is
        // no repository to run Git against.
        if (FolderSessionLayout.Probe(repoPath) != FolderPathExistence.Absent)
            await DisposeOfBranchAsync(record, repoPath, key, branch);

        // The row is removed only after the folder is gone, and the record is marked Removed last.
        await RemoveRowAsync(record, full);
        return await MarkRemovedAsync(record, context, removal);
    }

    /// <summary>
    /// Requires the checkout to still be the work tree root the scan found, with the same
    /// common Git directory and the same repository to register.
    /// </summary>
    private async Task ReprobeAsync(
        string relativePath, string checkoutPath, string commonGitDir, bool isLinked,
        string registrationPath, CancellationToken cancellationToken)
    {
        Domain.Dto.GitDiscoveryProbe probe;
        try
        {
            probe = await _probe.ProbeDiscoveryAsync(checkoutPath, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            cancellationToken.ThrowIfCancellationRequested();
            throw FolderSessionPreparationException.WithGitDetail(
                FolderPreparationFailure.SourceChanged, relativePath, exception);
        }

        // The source counts as changed when the probe returns null, is not at a work tree root, is
        // a submodule's Git directory, changed between main and linked worktree, has another
        // common Git directory, or would register a different repository: for a linked worktree
        // the main repository path derived from the common Git directory, otherwise the checkout
        // itself.
        if (probe is null
            || !probe.IsWorkTreeRoot
            || probe.IsSubmoduleGitDir
            || probe.IsLinkedWorktree != isLinked
            || !SamePath(probe.CommonGitDir, commonGitDir)
            || !SamePath(
                probe.IsLinkedWorktree
                    ? FolderSessionScanner.MainRepositoryPath(probe.CommonGitDir)
                    : checkoutPath,
                registrationPath))
            throw new FolderSessionPreparationException(
                FolderPreparationFailure.SourceChanged, relativePath);
    }

    /// <summary>
    /// Any failure other than a cancellation is reported as SourceChanged for this relative path,
    /// after first turning it into a cancellation if one was requested.
    /// </summary>
    private async Task<Domain.Dto.GitCheckoutState> ReadCheckoutStateAsync(
        string relativePath, string checkoutPath, CancellationToken cancellationToken)
    {
        try
        {
            return await _workingCopy.ReadCheckoutStateAsync(checkoutPath, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            cancellationToken.ThrowIfCancellationRequested();
            throw FolderSessionPreparationException.WithGitDetail(
                FolderPreparationFailure.SourceChanged, relativePath, exception);
        }
    }

    /// <summary>
    /// Registers the record's path and requires the repository's canonical path to be that
    /// path. A repository newly registered in its place is taken back rather than left
    /// tracked by a session that cannot find it.
    /// </summary>
    private async Task<RepositoryListItem> AddRepositoryAsync(
        ManifestRepository record, IReadOnlyList<RepositoryListItem>? before = null)
    {
        // The list is taken before the add so that a repository id which first appears with this
        // add can be told apart from one already registered.
        before ??= await _repositories.ListRepositoriesAsync(CancellationToken.None);
        RepositoryListItem repository;
        try
        {
            repository = await _repositories.AddLocalRepositoryAsync(
                record.RegistrationPath, CancellationToken.None);
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or DirectoryNotFoundException
                  or ArgumentException)
        {
            throw new FolderSessionPreparationException(
                FolderPreparationFailure.RegistrationMismatch, record.RelativePath, exception);
        }

        // A canonical path other than the registration path means the add landed on a different
        // repository; if that repository is new, it is unregistered again before the mismatch is
        // thrown.
        if (!SamePath(repository.CanonicalPath, record.RegistrationPath))
        {
            if (before.All(r => r.Id != repository.Id))
                await UnregisterStrayAsync(repository.Id);
            throw new FolderSessionPreparationException(
                FolderPreparationFailure.RegistrationMismatch, record.RelativePath);
        }
        return repository;
    }

    /// <summary>
    /// Unregisters with deleteFolderFromDisk false, so only the registration goes and the folder
    /// stays. A failure is logged and swallowed, so the caller still throws its
    /// RegistrationMismatch.
    /// </summary>
    private async Task UnregisterStrayAsync(Guid repositoryId)
    {
        try
        {
            await _repositories.DeleteRepositoryAsync(repositoryId, deleteFolderFromDisk: false, CancellationToken.None);
            _logger.LogWarning(
                "Took back repository {RepositoryId}, registered in place of a folder session's repository",
                repositoryId);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Could not take back repository {RepositoryId}, registered in place of a folder session's repository",
                repositoryId);
        }
    }

    /// <summary>
    /// The repository must still be listed, and when the record names a source-checkout row, that
    /// row must still be among the repository's rows. A record without a source-checkout row id
    /// passes on the repository check alone.
    /// </summary>
    private async Task RequireRegisteredRowsAsync(ManifestRepository record, Guid repositoryId)
    {
        var registered = (await _repositories.ListRepositoriesAsync(CancellationToken.None))
            .Any(r => r.Id == repositoryId);
        if (registered && record.SourceCheckoutWorktreeId is { } checkoutRowId)
        {
            registered = (await _worktreeRows.ListForRepositoryAsync(repositoryId, CancellationToken.None))
                .Any(w => w.Id == checkoutRowId);
        }
        if (!registered)
            throw new FolderSessionPreparationException(
                FolderPreparationFailure.RegistrationMismatch, record.RelativePath);
    }

    /// <summary>
    /// Reuses the row an earlier preparation left for the original checkout, or records one
    /// without a transition, journal entry, lock, or branch hold: its checkout must still be
    /// listed by Git.
    /// </summary>
    private async Task<Guid> EnsureSourceCheckoutRowAsync(ManifestRepository record, RepositoryListItem repository)
    {
        // An existing row whose path resolves to the source checkout is reused, with no call to
        // Git.
        foreach (var existing in await _worktreeRows.ListForRepositoryAsync(repository.Id, CancellationToken.None))
        {
            if (SamePath(existing.Path, record.SourceCheckoutPath)) return existing.Id;
        }

        IReadOnlyList<Domain.Dto.WorktreeInfo> listed;
        try
        {
            listed = await _gitWorktrees.ListWorktreesAsync(repository.CanonicalPath, CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw FolderSessionPreparationException.WithGitDetail(
                FolderPreparationFailure.RegistrationMismatch, record.RelativePath, exception);
        }

        // Git must list the source checkout as a non-bare worktree of this repository, otherwise
        // no row is made for it.
        var entry = listed.FirstOrDefault(w => !w.IsBare && SamePath(w.Path, record.SourceCheckoutPath))
            ?? throw new FolderSessionPreparationException(
                FolderPreparationFailure.RegistrationMismatch, record.RelativePath);

        // A row already at that path is reused only when it belongs to this repository; a row
        // under another repository fails as RegistrationMismatch.
        var target = await _worktreeRows.FindByPathAsync(entry.Path, CancellationToken.None);
        if (target is not null)
        {
            if (target.RepositoryId != repository.Id)
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.RegistrationMismatch, record.RelativePath);
            return target.Id;
        }

        // The row is built from the facts Git listed and stamped with the current UTC time, then
        // saved at once so its id is stable for the record.
        var row = Worktree.Discovered(repository.Id, entry.Path, WorktreeGitFacts.From(entry), DateTime.UtcNow);
        _worktreeRows.Add(row);
        await _unitOfWork.SaveChangesAsync(CancellationToken.None);

        _logger.LogInformation(
            "Recorded an original checkout of repository {RepositoryId} as a workspace", repository.Id);
        return row.Id;
    }

    /// <summary>
    /// Builds the target's missing parents top-down while the workspace's persisted owned root
    /// stays a real directory, so no componentwise write below it starts outside it.
    /// </summary>
    private void EnsureParentChain(string workspaceRoot, string target, string relativePath)
    {
        try
        {
            // The walk starts from the workspace root's full path with any trailing separator
            // trimmed, and requires Lstat to report it as a directory.
            var current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workspaceRoot));
            if (_fileSystem.Lstat(current).Kind != FolderObjectType.Directory)
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.TargetPathCollision, relativePath);

            // The relative path is split on '/' only, and every segment but the last is a parent.
            // For "libs/core/api", libs and libs/core are created if absent and each must then be
            // a plain directory, not a file or directory link; api itself is the worktree folder.
            var segments = relativePath.Split('/');
            for (var i = 0; i < segments.Length - 1; i++)
            {
                current = Path.Combine(current, segments[i]);
                var existing = _fileSystem.Lstat(current);
                if (!existing.Exists)
                {
                    Directory.CreateDirectory(current);
                    existing = _fileSystem.Lstat(current);
                }

                if (existing.Kind != FolderObjectType.Directory || existing.IsDirectoryLink)
                    throw new FolderSessionPreparationException(
                        FolderPreparationFailure.TargetPathCollision, relativePath);
            }

            // The combined path must equal the target lexically, and nothing may exist at the
            // target yet, since the worktree add creates it.
            if (!FolderSessionFiles.SameLexicalPath(Path.Combine(current, segments[^1]), target)
                || _fileSystem.Lstat(target).Exists)
                throw new FolderSessionPreparationException(
                    FolderPreparationFailure.TargetPathCollision, relativePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new FolderSessionPreparationException(
                FolderPreparationFailure.TargetPathCollision, relativePath, exception);
        }
    }

    /// <summary>
    /// Returns the reason only when the lock stuck: a worktree left unlocked still completes
    /// preparation, just unprotected.
    /// </summary>
    private async Task<string?> LockAsync(Guid worktreeId, string reason, Guid sessionId)
    {
        // Any failure other than a cancellation is logged as a warning and ends in null rather
        // than failing the preparation.
        try
        {
            await _worktrees.LockWorktreeAsync(worktreeId, reason, CancellationToken.None);
            return reason;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(
                exception, "Could not lock a worktree of folder session {SessionId}", sessionId);
            return null;
        }
    }

    /// <summary>
    /// Records on the row the lock Git already holds, with Git's own reason.
    /// </summary>
    private async Task<string?> RecordExistingLockAsync(Guid worktreeId, string? reason)
    {
        // The row is marked locked only when it exists and is not already locked, and saved only
        // then; Git's reason is returned either way, even when no row was found.
        var row = await _worktreeRows.FindAsync(worktreeId, CancellationToken.None);
        if (row is not null && !row.IsLocked)
        {
            row.MarkLocked(reason);
            await _unitOfWork.SaveChangesAsync(CancellationToken.None);
        }
        return reason;
    }

    private async Task DisposeOfBranchAsync(
        ManifestRepository record, string repoPath, string key, FolderRepoBranchDisposal disposal)
    {
        // The branch is kept when the caller asks to keep it, when the session did not provably
        // create it, or when its name is outside this session's "zensavex/folder/{key}/" namespace.
        if (disposal == FolderRepoBranchDisposal.Keep
            || record.BranchPreexisted != false
            || !record.SessionBranch.StartsWith($"zensavex/folder/{key}/", StringComparison.Ordinal))
            return;

        string? tip;
        try
        {
            tip = await _branches.ResolveRefShaAsync(
                repoPath, $"refs/heads/{record.SessionBranch}", CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogInformation(
                exception, "Could not read a folder-session branch's tip; the branch is kept");
            return;
        }
        // A null tip means there is no such branch, so there is nothing to delete.
        if (tip is null) return;

        // Only DeleteIfAtBaseline compares the tip with the baseline; any other disposal that is
        // not Keep goes on to delete even a branch with later commits.
        if (disposal == FolderRepoBranchDisposal.DeleteIfAtBaseline
            && !string.Equals(tip, record.BaselineCommit, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("A folder-session branch holds commits of its own; it is kept");
            return;
        }

        try
        {
            // The delete is forced, and a failure is logged with the branch kept rather than
            // thrown, so removal of the row still proceeds.
            await _branches.DeleteBranchAsync(repoPath, record.SessionBranch, force: true, CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Could not delete a folder-session branch; it is kept");
        }
    }

    /// <summary>Prefers the row the record names and falls back to the path.</summary>
    private async Task RemoveRowAsync(ManifestRepository record, string full)
    {
        // The row named by id is used only when its path is the owned path; otherwise the row at
        // the session path is tried, or at the planned path when no session path was recorded, and
        // finally the planned path when a session path was recorded. No row found means nothing to
        // remove.
        Worktree? row = null;
        if (record.WorktreeId is { } id
            && await _worktreeRows.FindAsync(id, CancellationToken.None) is { } owned
            && FolderSessionFiles.SamePath(owned.Path, full, _fileSystem))
        {
            row = owned;
        }
        row ??= await _worktreeRows.FindByPathAsync(
            record.SessionWorktreePath ?? record.PlannedWorktreePath, CancellationToken.None);
        row ??= record.SessionWorktreePath is null ? null
            : await _worktreeRows.FindByPathAsync(record.PlannedWorktreePath, CancellationToken.None);
        if (row is null) return;

        await _worktreeRows.RemoveAsync(row, CancellationToken.None);
        await _unitOfWork.SaveChangesAsync(CancellationToken.None);
    }

    /// <summary>
    /// Saves the Removed record only when a context is given and reports the removal as done,
    /// carrying the disk removal's outcome and detail when there was one.
    /// </summary>
    private static async Task<FolderRepoRemovalResult> MarkRemovedAsync(
        ManifestRepository record, FolderSessionContext? context, WorktreeDeleteResult? removal)
    {
        var removed = record with { Step = FolderRepoPreparationStep.Removed };
        if (context is not null)
            await context.RecordRepositoryAsync(removed, CancellationToken.None);
        return new FolderRepoRemovalResult(removed, true, removal?.Outcome, removal?.Detail);
    }

    /// <summary>
    /// Accepts the record's worktree path only where it lies under this workspace's own
    /// session area, where the layout puts it.
    /// </summary>
    private bool TryOwn(
        ManifestRepository record, string workspaceRoot, FolderSessionDataRoot dataRoot,
        FolderSessionContext? context, out string full, out string key)
    {
        // Both outputs are set empty first, so every false return, including the caught
        // exceptions, leaves them empty.
        full = string.Empty;
        key = string.Empty;
        try
        {
            // The workspace root must parse as exactly the workspace area of some session key,
            // with no relative part left over.
            if (!FolderSessionLayout.TryParse(
                    dataRoot, workspaceRoot, out key, out var area, out var relativePath)
                || area != FolderSessionArea.Workspace
                || relativePath.Length != 0)
                return false;

            // With a context, the parsed key and the workspace root must both match the context's
            // own, so one session cannot remove another's worktree.
            if (context is not null
                && (!string.Equals(context.Paths.Key, key, StringComparison.Ordinal)
                    || !FolderSessionFiles.SameLexicalPath(workspaceRoot, context.Paths.WorkspaceRoot)))
                return false;

            var layout = FolderSessionLayout.ForKey(dataRoot, key);
            // The planned path must lexically equal the layout's path for this key, and a recorded
            // session path must resolve to that same place through the file system.
            var expected = layout.WorktreePathFor(record.RelativePath);
            if (!FolderSessionFiles.SameLexicalPath(record.PlannedWorktreePath, expected))
                return false;
            if (record.SessionWorktreePath is { } recorded
                && !FolderSessionFiles.SamePath(recorded, expected, _fileSystem))
                return false;

            // The session path, when recorded, is the one checked and removed; the planned path
            // serves otherwise.
            var effective = record.SessionWorktreePath ?? record.PlannedWorktreePath;
            if (!FolderSessionLayout.TryParse(dataRoot, effective, out var effectiveKey, out var effectiveArea, out var effectiveRelative)
                || !string.Equals(effectiveKey, key, StringComparison.Ordinal)
                || effectiveArea != FolderSessionArea.Workspace
                || effectiveRelative.Length == 0
                // Backstop for a path shape the parse lets through while it is not this
                // workspace's own worktree: a switched data or workspace root, a drive-relative
                // or rooted shape, a device or extended path.
                || !FolderSessionLayout.IsOwnedPath(dataRoot, key, effective))
                return false;

            // The accepted path is made absolute with any trailing separator trimmed, and this is
            // the form used by the removal policy and the row lookup.
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(effective));
            return true;
        }
        catch (Exception exception)
            when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// A null on either side never matches; both sides are resolved first and then compared with
    /// the repository path comparer.
    /// </summary>
    private bool SamePath(string a, string b)
        => a is not null && b is not null
           && RepositoryHelpers.PathComparer.Equals(Resolved(a), Resolved(b));

    /// <summary>
    /// Resolves links the way the checkout's own path is resolved for an open, falling back to a
    /// purely lexical form only where the target cannot be resolved at all.
    /// </summary>
    private string Resolved(string path)
    {
        // Each fallback is tried only when the stage before throws one of the listed exceptions:
        // canonicalizing, then resolving for containment, then the lexical full path, and finally
        // the path as given. Any other exception propagates to the caller.
        try
        {
            return Path.TrimEndingDirectorySeparator(_fileSystem.Canonicalize(path));
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or ArgumentException
                      or PlatformNotSupportedException)
        {
            try
            {
                return Path.TrimEndingDirectorySeparator(_fileSystem.ResolveForContainment(path));
            }
            catch (Exception inner)
                when (inner is IOException or UnauthorizedAccessException or ArgumentException
                          or PlatformNotSupportedException)
            {
                try
                {
                    return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
                }
                catch (Exception lexical)
                    when (lexical is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    return path;
                }
            }
        }
    }
}
