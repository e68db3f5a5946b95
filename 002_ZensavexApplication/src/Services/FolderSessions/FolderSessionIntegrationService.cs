using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Microsoft.Extensions.Logging;
using System.IO;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Brings a folder session's repositories back into their original checkouts, and records the pull
/// requests the session opened (§57.3).
///
/// <para>The session's result is whatever branch the agent committed to in the session's
/// worktree. Bringing it back is a merge of that into the branch the original checkout was on
/// when the session started (§57.3.5), run in that checkout. A conflict (§57.3.6) leaves the
/// merge waiting there, recorded as pending, until it is reconciled.</para>
///
/// <para>Steps are journaled (§57.3.8) and the facts the user was shown are re-read under the
/// apply lease before anything is written, because the world moves between the dialog and the
/// button.</para>
///
/// <para>Covered: §57.3.4 (a reported block), §57.3.5–§57.3.8 (the merge and its journal),
/// §57.3.9 (pull requests and the destination header).</para>
/// </summary>
internal sealed class FolderSessionIntegrationService(
    FolderSessionStore store,
    IWorktreeRepository worktrees,
    IGitContextResolver context,
    IGitWorkingCopy workingCopy,
    IGitBranches branches,
    IGitConflicts conflicts,
    IGitRemotes remotes,
    ICommitService commits,
    IBranchOpsService branchOps,
    IIntegrationAccountService accounts,
    ICompositeChangeCollector collector,
    IFolderSessionRepoProvider provider,
    ILogger<FolderSessionIntegrationService> logger)
    : IFolderSessionIntegrationService
{
    /// <summary>
    /// Reported when a worktree or path is not one of the session's repositories.
    /// </summary>
    internal const string NotASessionRepositoryMessage =
        "This workspace is not a repository of the folder session.";

    public async Task<RepoGroupIntegrationFacts> GetFactsAsync(
        Guid sessionId, Guid sessionWorktreeId, CancellationToken cancellationToken = default)
    {
        var manifest = await store.ReadManifestAsync(sessionId, cancellationToken);
        var entry = await FindEntryAsync(manifest, sessionWorktreeId, cancellationToken);
        var sourceChanged = false;

        // A row that is gone is restored from the repository's original checkout, under the
        // session's lease (§57.3.5). A session that is busy or cannot be opened is left to
        // report what is there and no more.
        if (RowsMayBeRestored(manifest) && entry.Step == FolderRepoPreparationStep.Ready)
        {
            try
            {
                // No initial heartbeat delay, so the short reconcile lease starts renewing at
                // once.
                await using var recovered = await store.OpenAsync(
                    sessionId, FolderSessionLeasePurpose.Reconcile, cancellationToken,
                    initialHeartbeatDelay: TimeSpan.Zero);
                (entry, sourceChanged) = await EnsureRowAsync(recovered, entry.RelativePath);
                // The manifest re-read under the lease replaces the earlier one, so the facts
                // reflect any restored rows.
                manifest = recovered.Manifest;
            }
            catch (Exception ex) when (ex is FolderSessionBusyException
                                             or FolderSessionNotFoundException
                                             or FolderSessionManifestException)
            {
            logger.LogDebug(ex, "Could not open folder session {SessionId} to restore a repository's rows", sessionId);
            }
        }

        return await ReadFactsAsync(manifest, entry, sessionWorktreeId, sourceChanged: sourceChanged, applying: false, cancellationToken);
    }

    /// <summary>
    /// Whether a repository's rows may be restored from its source checkout: not while the
    /// session is still being prepared, needs recovery, is discarded or is being cleaned up
    /// (§57.3.5).
    /// </summary>
    private static bool RowsMayBeRestored(FolderSessionManifest manifest) =>
        manifest.Cleanup is null
            && manifest.State is not (FolderSessionState.Preparing
                or FolderSessionState.NeedsRecovery or FolderSessionState.Discarded);

    /// <summary>
    /// Ensures a repository's workspace rows and working scope exist, creating any that a row was
    /// deleted out from under (§57.3.9). The flag reports that the original checkout is no
    /// longer the repository the session started from.
    /// </summary>
    private async Task<(ManifestRepository Entry, bool SourceChanged)> EnsureRowAsync(
        FolderSessionContext context, string relativePath)
    {
        var entry = context.Manifest.RepositoryFor(relativePath)
            ?? throw new InvalidOperationException(NotASessionRepositoryMessage);
        try
        {
            return (await provider.EnsureRowAsync(entry, context), false);
        }
        catch (FolderSessionPreparationException ex) when (ex.Failure == FolderPreparationFailure.SourceChanged)
        {
            logger.LogWarning(
                ex,
                "The original checkout of a repository of folder session {SessionId} is no longer that repository",
                context.Session.Id);
            // The manifest may have changed during the failed attempt, so the entry is looked up
            // again, falling back to the one held.
            return (context.Manifest.RepositoryFor(relativePath) ?? entry, true);
        }
    }

    /// <summary>
    /// Reads the facts. <paramref name="applying"/> drops the blocks that only refuse to <i>start</i>
    /// further work — an application already in progress, or a discarded session (§57.3.4).
    /// </summary>
    private async Task<RepoGroupIntegrationFacts> ReadFactsAsync(
        FolderSessionManifest manifest, ManifestRepository entry,
        Guid requestedWorktreeId, bool sourceChanged, bool applying, CancellationToken cancellationToken)
    {
        var relativePath = entry.RelativePath;
        var facts = new FactsBuilder(manifest.SessionId, entry.WorktreeId ?? requestedWorktreeId, relativePath)
        {
            RepositoryId = entry.RepositoryId,
            SessionWorktreePath = entry.SessionWorktreePath ?? entry.PlannedWorktreePath,
            SourceCheckoutPath = entry.SourceCheckoutPath,
            RecordedSourceBranch = entry.SourceBranch,
            BaselineCommit = entry.BaselineCommit ?? string.Empty,
        };

        // While applying, the state block is skipped because the session is already Applying under
        // this very lease.
        if (!applying)
        {
            var sessionBlock = StateBlock(manifest);
            if (sessionBlock is not null)
            {
                facts.Block(RepoGroupBlockKind.SessionState, sessionBlock);
            }
        }

        // No session worktree means there is nothing the session could have committed.
        if (entry.Step != FolderRepoPreparationStep.Ready
            || !FolderSnapshotContext.IsObjectId(entry.BaselineCommit))
        {
            facts.Block(RepoGroupBlockKind.SessionWorktreeMissing, $"The session's worktree for {relativePath} was never created.");
            return facts.Build();
        }

        var repository = entry.RepositoryId is { } repositoryId
            ? await context.FindRepoAsync(repositoryId, cancellationToken)
            : null;
        if (repository is null)
        {
            facts.Block(RepoGroupBlockKind.RepositoryMissing, $"{relativePath} is no longer in Zensavex. Add it again to merge.");
        }

        // The original checkout may be a different worktree of the same clone than the one the
        // session was started from, and either can have been removed since (§57.3.9).
        var sourceRow = await FindSourceCheckoutRowAsync(entry, cancellationToken);
        facts.SourceCheckoutWorktreeId = sourceRow?.Id;
        if (sourceRow is not null)
        {
            facts.SourceCheckoutPath = sourceRow.Path;
        }
        else
        {
            facts.Block(RepoGroupBlockKind.SourceCheckoutUntracked, $"Zensavex no longer tracks {relativePath}'s checkout in your folder.");
        }

        if (sourceChanged)
        {
            facts.Block(RepoGroupBlockKind.SourceChanged, $"{relativePath}'s original checkout is no longer the repository the session started from.");
        }

        // Only a repository still in Zensavex has a destination for a pull request (§57.3.9).
        if (repository is not null)
        {
            // Pull request facts are read even when other blocks exist, so the user can still be
            // offered a pull request.
            await ReadPullRequestFactsAsync(facts, repository, entry.SourceBranch, cancellationToken);
        }

        var sessionReadable = await ReadSessionAsync(facts, cancellationToken);
        var sourceReadable = await ReadSourceAsync(facts, entry, cancellationToken);
        // Ancestry is read only when both sides have a commit to compare.
        if (sessionReadable && sourceReadable)
        {
            await ReadAncestryAsync(facts, cancellationToken);
        }

        return facts.Build();
    }

    /// <summary>
    /// What the session's worktree holds now. False when there is nothing to read it from.
    /// </summary>
    private async Task<bool> ReadSessionAsync(FolderSessionIntegrationService.FactsBuilder facts, CancellationToken cancellationToken)
    {
        var relativePath = facts.RelativePath;
        var sessionWorktreePath = facts.SessionWorktreePath;

        switch (FolderSessionLayout.Probe(sessionWorktreePath))
        {
            case FolderPathExistence.Absent:
                facts.Block(RepoGroupBlockKind.SessionWorktreeMissing, $"The session's worktree for {relativePath} is missing.");
                return false;
            case FolderPathExistence.Unknown:
                facts.Block(RepoGroupBlockKind.Unreadable, $"Zensavex couldn't look at the session's worktree for {relativePath}.");
                return false;
        }

        var sessionMerge = await conflicts.GetMergeStateAsync(sessionWorktreePath, cancellationToken);
        if (sessionMerge.Operation != InProgressOperation.None)
        {
            facts.Block(
                RepoGroupBlockKind.SessionOperationInProgress,
                $"A {Describe(sessionMerge.Operation)} is in progress in the session's worktree for {relativePath}. Finish it first.");
        }

        var sessionStatus = await workingCopy.GetStatusAsync(sessionWorktreePath, cancellationToken);
        if (sessionStatus.Any(s => s.IsUnmerged))
        {
            facts.Block(RepoGroupBlockKind.SessionUnmerged, $"There's an unresolved conflict in the session's worktree for {relativePath}.");
        }

        // Untracked entries are counted apart from all others, so the two counts never overlap.
        facts.UncommittedFiles = sessionStatus.Count(s => !s.IsUntracked);
        facts.UntrackedFiles = sessionStatus.Count(s => s.IsUntracked);

        facts.SessionBranch = await branches.GetCurrentBranchAsync(sessionWorktreePath, cancellationToken);
        if (facts.SessionBranch is null)
        {
            facts.Block(RepoGroupBlockKind.SessionDetached, $"The session's worktree for {relativePath} isn't on a branch.");
        }

        // A null tip ends the read as unreadable, so ancestry is never compared against a missing
        // commit.
        facts.SessionTipSha = await branches.GetHeadShaAsync(sessionWorktreePath, cancellationToken);
        if (facts.SessionTipSha is null)
        {
            facts.Block(RepoGroupBlockKind.Unreadable, $"Zensavex couldn't read the session's latest commit in {relativePath}.");
            return false;
        }

        // The session is back where it started and changed nothing: nothing to merge (§57.3.4).
        if (string.Equals(facts.SessionTipSha, facts.BaselineCommit, StringComparison.OrdinalIgnoreCase)
            && facts.UncommittedFiles + facts.UntrackedFiles == 0)
        {
            facts.Block(RepoGroupBlockKind.NothingToMerge, $"The session made no changes in {relativePath}.");
        }

        return true;
    }

    /// <summary>
    /// What the original checkout holds now. False when there is nothing to merge <i>into</i> —
    /// the verdicts about what the session did still read from the session's side.
    /// </summary>
    private async Task<bool> ReadSourceAsync(
        FolderSessionIntegrationService.FactsBuilder facts, ManifestRepository entry, CancellationToken cancellationToken)
    {
        var relativePath = facts.RelativePath;
        var sourceCheckoutPath = facts.SourceCheckoutPath;

        switch (FolderSessionLayout.Probe(sourceCheckoutPath))
        {
            case FolderPathExistence.Absent:
                facts.Block(RepoGroupBlockKind.SourceChanged, $"{relativePath}'s original checkout is gone from your folder.");
                return false;
            case FolderPathExistence.Unknown:
                facts.Block(RepoGroupBlockKind.Unreadable, $"Zensavex couldn't look at {relativePath}'s original checkout.");
                return false;
        }

        var state = await workingCopy.ReadCheckoutStateAsync(sourceCheckoutPath, cancellationToken);

        facts.SourceBranch = state.BranchName;
        facts.SourceChangedFiles = state.ChangedEntryCount;

        var recordedBranch = entry.SourceBranch;

        // The branch checks run as an else-if chain, so only the first mismatch among unborn,
        // started-detached, detached and switched is blocked.
        if (state.IsUnborn)
        {
            facts.Block(RepoGroupBlockKind.SourceChanged, $"{relativePath}'s original checkout has no commits any more.");
        }
        else if (recordedBranch is null)
        {
            // A repository prepared from a detached checkout has no branch to merge into; the
            // owner has to check one out or merge by hand (§57.3.5).
            facts.Block(
                RepoGroupBlockKind.SourceBeganDetached,
                $"The session started from a checkout of {relativePath} that wasn't on a branch, so Zensavex can't merge it back. Merge the session's branch yourself, or open a pull request.");
        }
        else if (state.IsDetached)
        {
            facts.Block(RepoGroupBlockKind.SourceDetached, $"{relativePath}'s original checkout isn't on a branch. Check out {recordedBranch} there to merge.");
        }
        else if (!string.Equals(state.BranchName, recordedBranch, StringComparison.Ordinal))
        {
            facts.Block(RepoGroupBlockKind.SourceBranchSwitched, $"{relativePath} is now on {state.BranchName}; switch back to {recordedBranch} to merge.");
        }

        // A conflict Zensavex started that is still waiting there (§57.3.5).
        var sourceMerge = await conflicts.GetMergeStateAsync(sourceCheckoutPath, cancellationToken);
        facts.SourceOperation = sourceMerge.Operation;
        // A merge in progress counts as Zensavex's own only when the manifest still records a pending
        // merge; any other in-progress merge is blocked as a foreign operation.
        facts.PendingMergeInSource = entry.PendingMerge is not null
            && facts.SourceOperation == InProgressOperation.Merge;
        if (facts.PendingMergeInSource)
        {
            facts.Block(
                RepoGroupBlockKind.PendingMerge,
                $"A merge of {relativePath} into {state.BranchName ?? recordedBranch} is waiting for its conflicts to be resolved in the original checkout.");
        }
        else if (facts.SourceOperation != InProgressOperation.None)
        {
            facts.Block(RepoGroupBlockKind.SourceOperationInProgress, $"A {Describe(facts.SourceOperation)} is in progress in {relativePath}'s original checkout. Finish or abort it first.");
        }
        else if (state.IsDirty)
        {
            facts.Block(RepoGroupBlockKind.SourceDirty, state.ChangedEntryCount == 1
                ? $"{relativePath}'s original checkout has 1 uncommitted change. Commit or stash it first."
                : $"{relativePath}'s original checkout has {state.ChangedEntryCount} uncommitted changes. Commit or stash them first.");
        }

        // Returns true even when blocked for dirtiness or a branch switch, so ancestry is still
        // read and shown; only an unborn checkout has nothing to compare.
        return !state.IsUnborn;
    }

    /// <summary>
    /// Where the session's result sits against the source checkout it will be merged into
    /// (§57.3.5).
    /// </summary>
    private async Task ReadAncestryAsync(
        FolderSessionIntegrationService.FactsBuilder facts, CancellationToken cancellationToken)
    {
        var sourceCheckoutPath = facts.SourceCheckoutPath;

        // Ahead counts session commits not in the source HEAD; Behind counts source commits not in
        // the session.
        var between = await branches.GetAheadBehindBetweenAsync(
            sourceCheckoutPath, "HEAD", facts.SessionTipSha, cancellationToken);
        if (between is null)
        {
            facts.Block(RepoGroupBlockKind.Unreadable, $"Zensavex couldn't compare the session's commits in {facts.RelativePath} with {facts.SourceBranch ?? "the original checkout"}.");
            return;
        }

        facts.CommitsToMerge = between.Ahead;
        facts.SourceCommitsNotInSession = between.Behind;
        facts.BaselineIsAncestorOfSource = await branches.IsBranchMergedAsync(
            sourceCheckoutPath, facts.BaselineCommit, "HEAD", cancellationToken);

        // A session that is ahead, holds files, or is back at its starting point stops here;
        // only a session that committed nothing and changed nothing goes on, and it either
        // restated what the source already has (already merged) or was rewound behind its
        // starting point (nothing to merge).
        if (between.Ahead > 0 || facts.UncommittedFiles + facts.UntrackedFiles > 0
            || string.Equals(facts.SessionTipSha, facts.BaselineCommit, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // When the baseline is an ancestor of the session tip, the session only moved forward
        // along commits the source already has, so it is already merged; otherwise it was rewound.
        if (await branches.IsBranchMergedAsync(sourceCheckoutPath, facts.BaselineCommit, facts.SessionTipSha, cancellationToken))
        {
            facts.AlreadyMerged = true;
        }
        else
        {
            facts.Block(RepoGroupBlockKind.NothingToMerge, $"The session's branch in {facts.RelativePath} is behind where it started, so it has nothing to merge.");
        }
    }

    /// <summary>
    /// Whether there is a destination for a pull request to go to (§57.3.9).
    /// </summary>
    private async Task ReadPullRequestFactsAsync(
        FolderSessionIntegrationService.FactsBuilder facts, Repository repository,
        string? recordedBranch, CancellationToken cancellationToken)
    {
        facts.HasRemote = RemotesJsonHelper.HasRemotes(repository.RemotesJson);
        facts.HasPullRequestAccount = (await accounts.ListForRepositoryAsync(repository.Id, cancellationToken)).Count > 0;

        // Without a remote or a recorded branch there is nothing to look up, and
        // SourceBranchOnRemote stays null.
        if (!facts.HasRemote || recordedBranch is null)
        {
            return;
        }

        // Whether the recorded branch exists on the remote a pull request would go to (§57.3.9).
        var remoteName = PrRemoteUrlHelper.PickRemoteName(repository.RemotesJson);
        // The remote-tracking check needs the canonical clone on disk; when it is absent the
        // answer stays null, meaning unknown.
        if (remoteName is not null && FolderSessionLayout.Probe(repository.CanonicalPath) == FolderPathExistence.Exists)
        {
            facts.SourceBranchOnRemote = await remotes.RemoteTrackingBranchExistsAsync(
                repository.CanonicalPath, remoteName, recordedBranch, cancellationToken);
        }
    }

    /// <summary>
    /// Why a session is in a state in which nothing can be brought back, or null when it can
    /// (§57.3.4).
    /// </summary>
    private static string? StateBlock(FolderSessionManifest manifest)
    {
        // A cleanup in progress counts as discarded, whatever the recorded state.
        if (manifest.Cleanup is not null || manifest.State == FolderSessionState.Discarded)
        {
            return FolderSessionRefusedException.MessageFor(FolderSessionRefusal.Discarded);
        }

        // Only ReviewRequired and MergeInProgress allow bringing work back; unlisted states fall
        // to the default message.
        return manifest.State switch
        {
            FolderSessionState.Review or FolderSessionState.Running => null,
            FolderSessionState.Preparing => FolderSessionRefusedException.MessageFor(FolderSessionRefusal.Preparing),
            FolderSessionState.Applying => FolderSessionRefusedException.MessageFor(FolderSessionRefusal.Applying),
            FolderSessionState.NeedsRecovery => FolderSessionRefusedException.MessageFor(FolderSessionRefusal.NeedsRecovery),
            FolderSessionState.Completed => "Everything in this folder session was brought back already.",
            _ => "Nothing has run in this folder session yet.",
        };
    }

    private static string Describe(InProgressOperation operation) => operation switch
    {
        InProgressOperation.Merge => "merge",
        InProgressOperation.Rebase or InProgressOperation.InteractiveRebase => "rebase",
        InProgressOperation.CherryPick => "cherry-pick",
        InProgressOperation.Revert => "revert",
        _ => "git operation",
    };

    /// <inheritdoc />
    /// <remarks>
    /// §57.3.5–§57.3.8. The group's leftovers are committed in the session's own worktree first
    /// (there is otherwise nothing to merge), and then the session's result is merged into the
    /// branch the original checkout is on: fast-forwarding when it can while the source's
    /// history is unchanged, and a merge commit when that history was rewritten — never a
    /// squash, never a reset.
    /// </remarks>
    public async Task<RepoMergeOutcome> MergeIntoSourceAsync(RepoMergeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The repository that did the work never moves, however many of its worktrees there
        // are, so it names which repository row this merge belongs to.
        var manifest = await store.ReadManifestAsync(request.SessionId);
        var entry = await FindEntryAsync(manifest, request.SessionWorktreeId, CancellationToken.None);
        var rel = entry.RelativePath;

        await using var context = await store.BeginApplyAsync(
            request.SessionId, FolderSessionApplyKind.RepositoryMerge, rel,
            _ => new RepoMergeBeginJournalRecord(_, rel));
        var applyId = context.ApplyId!.Value;

        var committed = false;
        string? tip = null;
        string? targetBranch = null;

        // Once the commit or the merge has run, a failure is recorded in the repository's
        // integrations (§57.11.13.f).
        var wroteToGit = false;
        var mergeStarted = false;
        RepoGroupIntegrationFacts facts;
        try
        {
            // Rows are restored and facts re-read under the apply lease because the user's dialog
            // may be stale by the time the button is pressed.
            var (entryNow, sourceChanged) = await EnsureRowAsync(context, rel);
            facts = await ReadFactsAsync(
                context.Manifest, entryNow, request.SessionWorktreeId,
                sourceChanged: sourceChanged, applying: true, CancellationToken.None);
            // With applying true, the session-state block is skipped: the session is already
            // Applying under this lease and would otherwise block itself.
            RequireMergeable(facts, request);

            if (facts.AlreadyMerged)
            {
                // An already-merged repository writes nothing to Git; only the record is added and
                // the apply completed.
                return await RecordAlreadyMergedAsync(context, facts);
            }

            if (facts.HasLeftovers)
            {
                wroteToGit = true;
                // Leftovers are committed in the session worktree first so the merge carries them;
                // the message was checked to be non-blank in RequireMergeable.
                committed = await commits.CommitAllAsync(
                    facts.SessionWorktreeId, request.CommitMessage!, CancellationToken.None);

                if (committed)
                {
                    var commitSha = await branches.GetHeadShaAsync(
                        facts.SessionWorktreePath, CancellationToken.None);
                    context.Append(new RepoCommitJournalRecord(
                        applyId, rel, commitSha ?? string.Empty));
                }
            }

            tip = await branches.GetHeadShaAsync(facts.SessionWorktreePath, CancellationToken.None)
                ?? throw new InvalidOperationException(
                    $"Zensavex couldn't read the session's latest commit, so nothing was merged.");

            // The session came back to its starting point: nothing to merge (§57.3.5).
            if (string.Equals(tip, facts.BaselineCommit, StringComparison.OrdinalIgnoreCase))
            {
                throw new FolderSessionGroupBlockedException(new RepoGroupBlock(
                    RepoGroupBlockKind.NothingToMerge,
                    $"The session made no changes in {rel}."));
            }

            // Recorded as an intent before the merge runs: a conflict leaves a merge in progress
            // in the working copy, and this is how Zensavex comes back to it — by reading the
            // source worktree's own merge state — after recovery (§57.3.6.2).
            await context.UpdateManifestAsync(
                m => WithRepository(m, rel, r => r with
                {
                    PendingMerge = new ManifestPendingMerge
                    {
                        ApplyId = applyId,
                        SessionTip = tip,
                        StartedAt = DateTime.UtcNow,
                    },
                }));

            // The source is re-read after the pending record is written and right before the
            // merge, so a branch switch or history rewrite since the facts were read refuses here
            // rather than merging into the wrong branch.
            var (resolvedBranch, mergeMode) = await RecheckSourceAsync(facts, request);
            targetBranch = resolvedBranch;

            // Both flags are set before the call, so a failure thrown from inside the merge is
            // treated as written to Git and checked for a merge left in progress.
            mergeStarted = wroteToGit = true;
            await branchOps.MergeAsync(
                facts.SourceCheckoutWorktreeId!.Value, tip, mergeMode,
                $"Merge folder session {context.Manifest.DisplayName}: {rel}",
                CancellationToken.None);
        }
        catch (GitMergeConflictException)
        {
            logger.LogInformation(
                "Folder session {SessionId}: merging a repository stopped at conflicts",
                request.SessionId);
            await SettleAsync(context, rel, "conflicted", tip, keepPending: true, recordFailure: false);
            throw;
        }
        catch (FolderSessionGroupBlockedException blocked)
        {
            logger.LogInformation(
                "Folder session {SessionId}: merging a repository was refused ({Block})",
                request.SessionId, blocked.Block.Kind);
            await SettleAsync(context, rel, "blocked", tip, keepPending: false, recordFailure: false);
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Folder session {SessionId}: merging a repository failed", request.SessionId);

            // A merge refused because another operation is in progress or the working tree is
            // dirty started nothing, so it is not recorded as a failure. Only what was writing
            // appends the outcome.
            var refused = ex is GitOperationInProgressException or GitWorkingTreeDirtyException;
            var keepPending = false;
            if (mergeStarted && !refused)
            {
                keepPending = await MergeLeftInProgressAsync(context, rel, tip);
            }

            // The failure is appended only when a commit or merge ran and the error was not one of
            // the two refusals, so a refused start leaves no failure in the integrations.
            await SettleAsync(context, rel, "failed", tip, keepPending, recordFailure: wroteToGit && !refused);
            throw;
        }

        // Read after the merge so the record names the commit the branch now points at, whether
        // fast-forwarded or a new merge commit.
        var mergedSha = await branches.GetHeadShaAsync(facts.SourceCheckoutPath, CancellationToken.None);

        try
        {
            await context.UpdateManifestAsync(
                m => WithRepository(m, rel, r => r with
                {
                    PendingMerge = null,
                    Integrations =
                    [
                        ..r.Integrations,
                        Integration(applyId, "merged", tip, mergedSha, targetBranch),
                    ],
                }),
                new RepoMergeDoneJournalRecord(applyId, rel, "merged", tip, targetBranch, mergedSha));

            var leftNow = await AnythingLeftAsync(context.Session.Id);
            await store.CompleteApplyAsync(context, new FolderSessionApplyCompletion("merged", leftNow));
        }
        catch (Exception ex)
        {
            // The change is in the original branch; only the record of it is missing, and
            // recovery derives it from the working copy.
            logger.LogWarning(ex, "Folder session {SessionId}: a repository merged, but recording it failed", request.SessionId);
            // The merge is already in the branch, so only the apply is ended here; recovery
            // rebuilds the missing record from the working copy.
            await EndApplyQuietlyAsync(context, "merged");
            throw;
        }

        logger.LogInformation("Folder session {SessionId}: a repository was merged into its original branch", request.SessionId);
        return new RepoMergeOutcome(
            RepoMergeResult.Merged,
            targetBranch,
            mergedSha,
            facts.SourceCheckoutWorktreeId,
            facts.SourceCheckoutPath,
            committed,
            context.Session.State);
    }

    private static void RequireMergeable(RepoGroupIntegrationFacts facts, RepoMergeRequest request)
    {
        var rel = facts.RelativePath;

        // Any block collected while reading the facts refuses the merge outright, before the
        // request-specific checks.
        if (facts.Block is { } block)
        {
            throw new FolderSessionGroupBlockedException(block);
        }

        // §57.3.5: the branch the original checkout is on cannot have changed since the
        // facts were read, or this merge is some other branch's.
        if (!string.Equals(facts.SourceBranch, request.ExpectedSourceBranch, StringComparison.Ordinal))
        {
            throw Blocked(RepoGroupBlockKind.SourceBranchSwitched,
                $"{rel}'s original checkout is on {facts.SourceBranch} now, not {request.ExpectedSourceBranch}. Review the merge again.");
        }

        // §57.3.7: the session's committed result must be unchanged since the review.
        if (request.ExpectedSessionTip is { } expectedTip
            && !string.Equals(expectedTip, facts.SessionTipSha, StringComparison.OrdinalIgnoreCase))
        {
            throw Blocked(RepoGroupBlockKind.SessionChanged,
                $"The agent committed to {rel} since you confirmed. Review it again.");
        }

        // New leftovers with no message to commit them under cannot be reviewed (§57.3.5).
        if (facts.HasLeftovers && string.IsNullOrWhiteSpace(request.CommitMessage))
        {
            throw Blocked(RepoGroupBlockKind.SessionChanged,
                $"{rel} has uncommitted files it didn't have when you confirmed. Review it again.");
        }

        // Checked here and again in RecheckSourceAsync so the confirmation is enforced whichever
        // path the facts came from.
        if (facts.HistoryRewritten && !request.HistoryRewrittenConfirmed)
        {
            throw Blocked(RepoGroupBlockKind.HistoryRewrittenNotConfirmed,
                $"The history of {facts.SourceBranch} in {rel} changed since the session started (a reset or rebase). Confirm the merge to go ahead.");
        }

        // Gone since the facts were read — say which repository, not that a branch moved.
        if (facts.SourceCheckoutWorktreeId is null)
        {
            throw Blocked(RepoGroupBlockKind.SourceCheckoutUntracked, $"Zensavex no longer tracks {rel}'s checkout in your folder.");
        }
    }

    private static FolderSessionGroupBlockedException Blocked(RepoGroupBlockKind kind, string message) =>
        new(new RepoGroupBlock(kind, message));

    /// <summary>
    /// Re-reads the original checkout immediately before the merge (§57.3.7) and returns the
    /// branch to merge into and the mode the merge runs with.
    /// </summary>
    private async Task<(string Branch, MergeMode Mode)> RecheckSourceAsync(
        RepoGroupIntegrationFacts facts, RepoMergeRequest request)
    {
        var rel = facts.RelativePath;
        var state = await workingCopy.ReadCheckoutStateAsync(facts.SourceCheckoutPath, CancellationToken.None);

        if (state.IsUnborn)
        {
            throw Blocked(RepoGroupBlockKind.SourceChanged, $"{rel}'s original checkout has no commits any more.");
        }

        if (state.IsDetached || state.BranchName is not { } branch
            || !string.Equals(branch, request.ExpectedSourceBranch, StringComparison.Ordinal))
        {
            throw Blocked(RepoGroupBlockKind.SourceBranchSwitched,
                $"{rel}'s original checkout is on {state.BranchName ?? "a detached HEAD"} now, not {request.ExpectedSourceBranch}. Review the merge again.");
        }

        // History counts as rewritten when the baseline commit is no longer an ancestor of the
        // source HEAD, such as after a reset or rebase.
        var historyRewritten = !await branches.IsBranchMergedAsync(
            facts.SourceCheckoutPath, facts.BaselineCommit, "HEAD", CancellationToken.None);

        // Honoring the confirmation must not depend on which screen was open (§57.3.7).
        if (historyRewritten && !request.HistoryRewrittenConfirmed)
        {
            throw Blocked(RepoGroupBlockKind.HistoryRewrittenNotConfirmed,
                $"The history of {branch} in {rel} changed since the session started (a reset or rebase). Confirm the merge to go ahead.");
        }

        // With history rewritten the baseline is no longer in HEAD, so a merge commit is forced;
        // otherwise a fast-forward is allowed when possible.
        return (branch, historyRewritten ? MergeMode.NoFastForward : MergeMode.Default);
    }

    /// <summary>
    /// Records that the original branch already holds the session's work (§57.3.5).
    /// </summary>
    private async Task<RepoMergeOutcome> RecordAlreadyMergedAsync(FolderSessionContext context, RepoGroupIntegrationFacts facts)
    {
        var applyId = context.ApplyId!.Value;
        var rel = facts.RelativePath;
        var head = await branches.GetHeadShaAsync(facts.SourceCheckoutPath, CancellationToken.None);

        await context.UpdateManifestAsync(
            m => WithRepository(m, rel, r => r with
            {
                PendingMerge = null,
                Integrations =
                [
                    ..r.Integrations,
                    Integration(applyId, "already", facts.SessionTipSha, mergeCommit: head, facts.SourceBranch),
                ],
            }),
            new RepoMergeDoneJournalRecord(applyId, rel, "already", facts.SessionTipSha, facts.SourceBranch, head));

        var leftNow = await AnythingLeftAsync(context.Session.Id);
        await store.CompleteApplyAsync(context, new FolderSessionApplyCompletion("already", leftNow));

        logger.LogInformation("Folder session {SessionId}: a repository was already merged into its original branch", context.Session.Id);
        return new RepoMergeOutcome(
            RepoMergeResult.AlreadyMerged,
            facts.SourceBranch,
            facts.SessionTipSha,
            facts.SourceCheckoutWorktreeId,
            facts.SourceCheckoutPath,
            CommittedLeftovers: false,
            context.Session.State);
    }

    /// <summary>
    /// Records how an attempt ended (§57.11.13.f): the pending merge is dropped, a failure is
    /// appended when <paramref name="recordFailure"/> says so, and the apply is ended.
    /// <paramref name="keepPending"/> keeps the pending merge for a merge Zensavex left in the
    /// working copy, which recovery will settle.
    /// </summary>
    private async Task SettleAsync(
        FolderSessionContext context, string rel, string outcome,
        string? tip, bool keepPending, bool recordFailure)
    {
        var applyId = context.ApplyId!.Value;
        try
        {
            await context.UpdateManifestAsync(
                m => WithRepository(m, rel, r => r with
                {
                    PendingMerge = keepPending ? r.PendingMerge : null,
                    Integrations = recordFailure
                        ? [..r.Integrations,
                            Integration(applyId, "failed", tip ?? r.BaselineCommit ?? string.Empty, null, r.SourceBranch)]
                        : r.Integrations,
                }),
                new RepoMergeDoneJournalRecord(applyId, rel, outcome, tip, null, null));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Folder session {SessionId}: could not record how a repository merge ended", context.Session.Id);
        }

        await EndApplyQuietlyAsync(context, outcome);
    }

    /// <summary>
    /// Ends the apply, leaving the session in review; when that fails, the next start settles it
    /// (§57.11.13.f). A session that already left Applying, or a context that no longer holds
    /// the lease, is not touched.
    /// </summary>
    private async Task EndApplyQuietlyAsync(FolderSessionContext context, string outcome)
    {
        // Completing an apply that already ended, or without the lease, would overwrite another
        // holder's state, so it is skipped.
        if (context.Session.State != FolderSessionState.Applying || !context.HoldsLease)
        {
            return;
        }

        try
        {
            // The completion passes true for something left, so the session returns to review
            // rather than completing.
            await store.CompleteApplyAsync(context, new FolderSessionApplyCompletion(outcome, true));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Folder session {SessionId}: could not end an apply; it is settled at the next start", context.Session.Id);
        }
    }

    /// <summary>
    /// Decides whether a merge that stopped at conflicts is still waiting in its source
    /// checkout (§57.3.6.3): it is, when Git is still merging and is still merging what Zensavex
    /// started — the same session tip under <c>MERGE_HEAD</c>.
    /// </summary>
    private async Task<bool> MergeLeftInProgressAsync(FolderSessionContext context, string rel, string? tip)
    {
        try
        {
            var entry = context.Manifest.RepositoryFor(rel);
            if (entry?.PendingMerge is null)
            {
                return false;
            }

            var sourceRow = await FindSourceCheckoutRowAsync(entry, CancellationToken.None);
            var sourcePath = sourceRow?.Path ?? entry.SourceCheckoutPath;
            var merge = await conflicts.GetMergeStateAsync(sourcePath, CancellationToken.None);
            if (merge.Operation != InProgressOperation.Merge)
            {
                return false;
            }

            // A MERGE_HEAD that cannot be read is taken as Zensavex's own merge.
            var mergingIntoIt = await branches.ResolveRefShaAsync(sourcePath, "MERGE_HEAD", CancellationToken.None);
            return mergingIntoIt is null
                || string.Equals(mergingIntoIt, tip, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // When it cannot be told, the pending merge is kept for recovery to settle.
            return true;
        }
    }

    /// <summary>
    /// Whether anything of the session still needs to be brought back (§57.3.5).
    /// </summary>
    private async Task<bool> AnythingLeftAsync(Guid sessionId)
    {
        try
        {
            var collection = await collector.CollectAsync(sessionId, FolderChangeRefresh.Gesture, CancellationToken.None);

            // A group counts as left when it is missing, when any change of a non-canonical group
            // is unapplied, or when a canonical group with changes is not applied as a whole.
            return collection.Set.Groups.Any(group =>
                group.Health == FolderGroupHealth.Blocked
                || (group.Transfer != FolderTransferMode.GitIntegrate
                    ? group.Changes.Any(c => c.Apply != FolderChangeApplyState.Applied)
                    : group.Changes.Count > 0 && group.GroupApply != FolderChangeApplyState.Applied));
        }
        catch (Exception ex)
        {
            // "There is something left" is the conservative answer: it keeps the session from
            // completing.
            logger.LogWarning(ex, "Could not tell whether folder session {SessionId} has anything left to bring back", sessionId);
            // Answering true on failure keeps the session from being completed on a guess.
            return true;
        }
    }

    /// <inheritdoc />
    public async Task<RepoMergeOutcome> ReconcileMergeAsync(
        Guid sessionId, Guid sessionWorktreeId, CancellationToken cancellationToken = default)
    {
        var manifest = await store.ReadManifestAsync(sessionId, cancellationToken);
        var entry = await FindEntryAsync(manifest, sessionWorktreeId, cancellationToken);
        var rel = entry.RelativePath;

        // Checked once without a lease so a repository with nothing pending needs no lease;
        // checked again under the lease because it may have been settled meanwhile.
        if (manifest.RepositoryFor(rel)?.PendingMerge is null)
        {
            return await OutcomeAsync(manifest.RepositoryFor(rel), RepoMergeResult.NoPendingMerge, manifest.State, cancellationToken);
        }

        await using var context = await store.OpenAsync(
            sessionId, FolderSessionLeasePurpose.Reconcile, cancellationToken);

        var current = context.Manifest.RepositoryFor(rel);
        if (current?.PendingMerge is null)
        {
            return await OutcomeAsync(current, RepoMergeResult.NoPendingMerge, context.Session.State, cancellationToken);
        }

        var (result, branch, head) = await ReconcilePendingAsync(context, current);
        // A session whose waiting merge is now in its branch and that has nothing left to
        // bring back is complete (§57.11.1).
        if (result == RepoMergeResult.Merged
            && context.Session.State == FolderSessionState.Review
            && !context.Session.IsCleanupRequested
            && !await AnythingLeftAsync(sessionId))
        {
            await context.TransitionAsync(static (session, at) => session.Complete(at));
        }

        var finalEntry = await FindSourceCheckoutRowAsync(current, cancellationToken);
        return new RepoMergeOutcome(
            result,
            branch,
            head,
            finalEntry?.Id,
            finalEntry?.Path ?? current.SourceCheckoutPath,
            CommittedLeftovers: false,
            context.Session.State);
    }

    /// <summary>
    /// Settling a merge the app stopped in the middle of (§57.3.6.3): a merge that was started
    /// but whose record was never completed is settled from the working copy — committed if it
    /// finished, given up if it did not — and an apply still in Git is marked interrupted and
    /// left for review. Merges still waiting for their conflicts are settled exactly like the
    /// manual reconcile.
    /// </summary>
    internal async Task ResumeInterruptedMergeAsync(Guid sessionId)
    {
        await using var context = await store.OpenAsync(
            sessionId, FolderSessionLeasePurpose.Recover, CancellationToken.None);

        // An apply left Applying by a stopped app is settled first: its pending merge is
        // reconciled, then the apply is ended as interrupted.
        if (context.Session.State == FolderSessionState.Applying)
        {
            var apply = context.Manifest.ActiveApply;
            if (apply is not null && apply.Kind == FolderSessionApplyKind.RepositoryMerge)
            {
                var applyRel = apply.RepositoryKey ?? string.Empty;
                var pendingEntry = context.Manifest.RepositoryFor(applyRel);
                if (pendingEntry?.PendingMerge is not null)
                {
                    await TryReconcileAsync(context, pendingEntry);
                }

                context.Append(new RepoMergeDoneJournalRecord(
                    apply.ApplyId, applyRel, "interrupted", null, null, null));
                // The context gets the stopped apply's id so CompleteApplyAsync ends that apply.
                context.ApplyId = apply.ApplyId;
                await store.CompleteApplyAsync(context, new FolderSessionApplyCompletion("interrupted", true));
                logger.LogInformation(
                    "Folder session {SessionId}: a merge Zensavex stopped in the middle was settled; the session is in review",
                    sessionId);
            }
        }

        // Re-checked after the block above, which can move the session out of Applying, so
        // remaining pending merges are settled too.
        if (context.Session.State != FolderSessionState.Applying)
        {
            // The paths are copied to a list first, since each reconcile replaces the manifest
            // being enumerated.
            foreach (var pending in context.Manifest.Repositories
                         .Where(r => r.PendingMerge is not null).Select(r => r.RelativePath).ToList())
            {
                // Looked up again per path because an earlier reconcile may have replaced the
                // entries.
                await TryReconcileAsync(context, context.Manifest.RepositoryFor(pending));
            }
        }
    }

    private async Task TryReconcileAsync(FolderSessionContext context, ManifestRepository entry)
    {
        try
        {
            await ReconcilePendingAsync(context, entry);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Folder session {SessionId}: could not settle a waiting merge", context.Session.Id);
        }
    }

    /// <summary>
    /// Settles a merge that is waiting for its conflicts to be resolved (§57.3.6.3): if the
    /// session tip is now an ancestor of the source checkout's HEAD, the merge is done; if the
    /// merge was abandoned, it is given up.
    /// </summary>
    private async Task<(RepoMergeResult Result, string? Branch, string? Head)> ReconcilePendingAsync(
        FolderSessionContext context, ManifestRepository entry)
    {
        var pending = entry.PendingMerge!;
        var rel = entry.RelativePath;

        var sourceRow = await FindSourceCheckoutRowAsync(entry, CancellationToken.None);
        var sourcePath = sourceRow?.Path ?? entry.SourceCheckoutPath;
        var state = await workingCopy.ReadCheckoutStateAsync(sourcePath, CancellationToken.None);
        var head = state.HeadSha?.Value;

        var merge = await conflicts.GetMergeStateAsync(sourcePath, CancellationToken.None);

        // An operation still in progress there counts as this merge, unless Git is merging a
        // different commit under MERGE_HEAD (§57.3.6.3).
        if (merge.Operation != InProgressOperation.None)
        {
            // Only a merge has a MERGE_HEAD to check; any other operation, or an unreadable ref,
            // counts as this merge still in progress.
            var mergingIntoIt = merge.Operation == InProgressOperation.Merge
                ? await branches.ResolveRefShaAsync(sourcePath, "MERGE_HEAD", CancellationToken.None)
                : null;
            if (mergingIntoIt is null
                || string.Equals(mergingIntoIt, pending.SessionTip, StringComparison.OrdinalIgnoreCase))
            {
                return (RepoMergeResult.StillInProgress, state.BranchName, head);
            }
        }

        // Merged when the session tip is an ancestor of HEAD; a null HEAD, such as an unborn
        // checkout, cannot hold it and is taken as given up.
        if (head is not null
            && await branches.IsBranchMergedAsync(sourcePath, pending.SessionTip, "HEAD", CancellationToken.None))
        {
            await context.UpdateManifestAsync(
                m => WithRepository(m, rel, r => r with
                {
                    PendingMerge = null,
                    Integrations =
                    [
                        ..r.Integrations,
                        Integration(pending.ApplyId, "merged", pending.SessionTip, head, state.BranchName),
                    ],
                }),
                new RepoMergeDoneJournalRecord(pending.ApplyId, rel, "merged", pending.SessionTip, state.BranchName, head));

            logger.LogInformation("Folder session {SessionId}: a merge that waited for its conflicts is in the original branch", context.Session.Id);
            return (RepoMergeResult.Merged, state.BranchName, head);
        }

        // No merge in progress and the session tip was not merged: the conflict was abandoned.
        await context.UpdateManifestAsync(
            m => WithRepository(m, rel, r => r with { PendingMerge = null }),
            new RepoMergeDoneJournalRecord(pending.ApplyId, rel, "aborted", pending.SessionTip, state.BranchName, head));

        logger.LogInformation("Folder session {SessionId}: a merge that waited for its conflicts was given up", context.Session.Id);
        return (RepoMergeResult.Aborted, state.BranchName, head);
    }

    /// <inheritdoc />
    public async Task RecordPullRequestAsync(
        Guid sessionId, Guid sessionWorktreeId, string pullRequestUrl, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(pullRequestUrl))
        {
            throw new ArgumentException("A pull request is recorded by its address.", nameof(pullRequestUrl));
        }

        var manifest = await store.ReadManifestAsync(sessionId, cancellationToken);
        var entry = await FindEntryAsync(manifest, sessionWorktreeId, cancellationToken);
        var rel = entry.RelativePath;

        // The apply lease keeps this record from interleaving with a merge or cleanup of the same
        // session.
        await using var context = await store.OpenAsync(sessionId, FolderSessionLeasePurpose.Apply, cancellationToken);
        if (context.Session.IsCleanupRequested || context.Session.State == FolderSessionState.Discarded)
        {
            throw new FolderSessionRefusedException(FolderSessionRefusal.Discarded);
        }

        var current = context.Manifest.RepositoryFor(rel);
        // Falls back to the planned path when no worktree was recorded, then to the baseline, then
        // to an empty sha when nothing can be read.
        var tip = await branches.GetHeadShaAsync(
                      current.SessionWorktreePath ?? current.PlannedWorktreePath, CancellationToken.None)
                  ?? current.BaselineCommit ?? string.Empty;

        await context.UpdateManifestAsync(
            m => WithRepository(m, rel, r => r with
            {
                Integrations =
                [
                    ..r.Integrations,
                    new ManifestIntegration
                    {
                        ApplyId = Guid.NewGuid(),
                        Kind = ManifestIntegrationKind.PullRequest,
                        Outcome = "created",
                        At = DateTime.UtcNow,
                        SessionTip = tip,
                        PullRequestUrl = pullRequestUrl.Trim(),
                    },
                ],
            }),
            new PullRequestCreatedJournalRecord(rel, pullRequestUrl.Trim(), tip));

        logger.LogInformation("Folder session {SessionId}: a pull request was recorded for a repository", sessionId);
    }

    // ─── The session's repositories ─────────────────────────────────────────────

    private async Task<ManifestRepository> FindEntryAsync(
        FolderSessionManifest manifest, Guid worktreeId, CancellationToken cancellationToken)
    {
        // Matched first by the worktree id recorded in the manifest, then by the tracked
        // worktree's path against each session worktree.
        var entry = manifest.Repositories.FirstOrDefault(r => r.WorktreeId == worktreeId);
        if (entry is not null)
        {
            return entry;
        }

        if (await worktrees.FindAsync(worktreeId, cancellationToken) is { } worktree)
        {
            var path = Path.TrimEndingDirectorySeparator(worktree.Path);
            entry = manifest.Repositories.FirstOrDefault(r =>
                r.SessionWorktreePath is { } sessionPath
                && RepositoryHelpers.PathComparer.Equals(Path.TrimEndingDirectorySeparator(sessionPath), path));
            if (entry is not null)
            {
                return entry;
            }
        }

        throw new InvalidOperationException(NotASessionRepositoryMessage);
    }

    /// <summary>
    /// The tracked worktree row for a repository's original checkout (§57.3.5) — the one the
    /// merge runs in. Matched first by the id recorded at preparation, then by path, then by any
    /// checkout of the same clone at the same path.
    /// </summary>
    /// <remarks>
    /// Returns null when the checkout has no row; the merge then has nowhere to run.
    /// </remarks>
    private async Task<Worktree?> FindSourceCheckoutRowAsync(
        ManifestRepository entry, CancellationToken cancellationToken)
    {
        // Matched in order of certainty: the recorded id, then an exact path row, then any
        // worktree of the same repository at that path.
        if (entry.SourceCheckoutWorktreeId is { } id && await worktrees.FindAsync(id, cancellationToken) is { } tracked)
        {
            return tracked;
        }

        if (await worktrees.FindByPathAsync(entry.SourceCheckoutPath, cancellationToken) is { } byPath)
        {
            return byPath;
        }

        if (entry.RepositoryId is not { } repositoryId)
        {
            return null;
        }

        // Trailing separators are trimmed on both sides so the same folder written with or without
        // one still matches.
        var wanted = Path.TrimEndingDirectorySeparator(entry.SourceCheckoutPath);
        return (await worktrees.ListForRepositoryAsync(repositoryId, cancellationToken))
            .FirstOrDefault(w => RepositoryHelpers.PathComparer.Equals(
                Path.TrimEndingDirectorySeparator(w.Path), wanted));
    }

    private async Task<RepoMergeOutcome> OutcomeAsync(
        ManifestRepository? entry, RepoMergeResult result,
        FolderSessionState state, CancellationToken cancellationToken)
    {
        var row = entry is null ? null : await FindSourceCheckoutRowAsync(entry, cancellationToken);
        return new RepoMergeOutcome(
            result,
            TargetBranch: null!,
            MergedSha: null!,
            row?.Id,
            row?.Path ?? entry?.SourceCheckoutPath ?? string.Empty,
            CommittedLeftovers: false,
            state);
    }

    private static ManifestIntegration Integration(
        Guid applyId, string outcome, string? sessionTip, string? mergeCommit, string? targetBranch) => new()
        {
            ApplyId = applyId,
            Kind = ManifestIntegrationKind.Merge,
            Outcome = outcome,
            At = DateTime.UtcNow,
            SessionTip = sessionTip,
            MergeCommit = mergeCommit,
            TargetBranch = targetBranch,
        };

    private static FolderSessionManifest WithRepository(
        FolderSessionManifest manifest, string relativePath, Func<ManifestRepository, ManifestRepository> update)
    {
        var repositories = manifest.Repositories.ToArray();
        // Paths are matched ordinally, exactly as recorded, and an unknown path throws rather than
        // silently changing nothing.
        var index = Array.FindIndex(
            repositories, r => string.Equals(r.RelativePath, relativePath, StringComparison.Ordinal));
        if (index < 0)
        {
            throw new InvalidOperationException(NotASessionRepositoryMessage);
        }

        repositories[index] = update(repositories[index]);
        // The array copy keeps the original manifest untouched; only the returned one holds the
        // change.
        return manifest with { Repositories = repositories };
    }

    // ─── Nested types ───────────────────────────────────────────────────────────

    /// <summary>Collects a repository's facts, keeping the first block to report (§57.3.4).</summary>
    private sealed class FactsBuilder(Guid sessionId, Guid sessionWorktreeId, string relativePath)
    {
        public string RelativePath { get; } = relativePath;
        public Guid? RepositoryId { get; init; }
        public required string SessionWorktreePath { get; init; }
        public string? SessionBranch { get; set; }
        public string? SessionTipSha { get; set; }
        public int UncommittedFiles { get; set; }
        public int UntrackedFiles { get; set; }
        public Guid? SourceCheckoutWorktreeId { get; set; }
        public required string SourceCheckoutPath { get; set; }
        public string? SourceBranch { get; set; }
        public string? RecordedSourceBranch { get; init; }
        public required string BaselineCommit { get; init; }
        public int SourceChangedFiles { get; set; }
        public InProgressOperation SourceOperation { get; set; }
        public int CommitsToMerge { get; set; }
        public int SourceCommitsNotInSession { get; set; }
        /// <summary>
        /// Starts true so that facts read without an ancestry check (a missing or unreadable side)
        /// do not suggest a rewritten history.
        /// </summary>
        public bool BaselineIsAncestorOfSource { get; set; } = true;
        public bool AlreadyMerged { get; set; }
        public bool PendingMergeInSource { get; set; }
        public bool HasRemote { get; set; }
        public bool HasPullRequestAccount { get; set; }
        public bool? SourceBranchOnRemote { get; set; }

        /// <summary>
        /// Only the first block is kept, so the order in which ReadFactsAsync and its helpers call
        /// Block decides which reason the user sees; a later, more specific block never replaces an
        /// earlier one.
        /// </summary>
        public void Block(RepoGroupBlockKind kind, string message) =>
            _block ??= new RepoGroupBlock(kind, message);
        private RepoGroupBlock? _block;

        /// <summary>
        /// AlreadyMerged is reported only when no block was raised, so a blocked repository is
        /// never recorded as already merged even if its ancestry says so.
        /// </summary>
        public RepoGroupIntegrationFacts Build() => new(
            sessionId, sessionWorktreeId, RepositoryId, RelativePath, SessionWorktreePath, SessionBranch,
            SessionTipSha, UncommittedFiles, UntrackedFiles, SourceCheckoutWorktreeId, SourceCheckoutPath,
            SourceBranch, RecordedSourceBranch, BaselineCommit, SourceChangedFiles, SourceOperation,
            CommitsToMerge, SourceCommitsNotInSession, BaselineIsAncestorOfSource,
            AlreadyMerged: AlreadyMerged && _block is null, PendingMergeInSource,
            HasRemote, HasPullRequestAccount, SourceBranchOnRemote, _block);
    }
}
