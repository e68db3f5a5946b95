/*
 * Carries out remote sync work for tracked worktrees and repositories. It looks up paths and
 * remote names in the database and hands them to the git engine. Most worktree operations go
 * through RequireWorktreeAndRemoteAsync, which reads the worktree path and the repository's stored
 * remotes and picks the first remote listed. After a pull, the new HEAD commit is written back to
 * the worktree entity so the stored state follows the working copy. Branch sync state is measured
 * against an upstream from ResolveUpstreamAsync, which prefers git's configured upstream and falls
 * back to a same-named branch on the first remote.
 */
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Domain.ValueObjects;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

public class SyncService : ISyncService
{
    private readonly ZensavexDbContext _db;
    private readonly IGitEngine _gitEngine;
    /// <summary>
    /// Resolves repository entities and worktree paths by id for the branch-state, fast-forward,
    /// ahead/behind and remote-check methods, while the push, pull and fetch methods query _db
    /// directly.
    /// </summary>
    private readonly IGitContextResolver _context;
    public SyncService(ZensavexDbContext db, IGitEngine gitEngine, IGitContextResolver context)
    {
        _db = db;
        _gitEngine = gitEngine;
        _context = context;
    }

    public async Task PushAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        // remoteName is null when the repository stores no remotes, and it is passed on unchecked,
        // unlike PublishBranchAsync, which refuses that case.
        var (worktreePath, remoteName) = await RequireWorktreeAndRemoteAsync(worktreeId, cancellationToken);
        await _gitEngine.PushAsync(worktreePath, remoteName, null, cancellationToken);
    }

    public async Task PublishBranchAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        // Projects only the path, stored branch name and the remotes JSON, so no entity is tracked
        // for this read.
        var worktree = await _db.Worktrees
            .Where(w => w.Id == worktreeId)
            .Select(w => new { w.Path, w.BranchName, w.Repository.RemotesJson })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new InvalidOperationException("Workspace not found. Refresh and try again.");

        var remoteName = GetFirstRemoteName(worktree.RemotesJson)
            ?? throw new InvalidOperationException("Repository has no remote configured; add a remote to publish this branch.");

        var liveBranch = await _gitEngine.GetCurrentBranchAsync(worktree.Path, cancellationToken);
        // The branch checked out on disk takes precedence over the stored BranchName, which is
        // used only when the engine returns null.
        var branchName = liveBranch ?? worktree.BranchName;
        if (string.IsNullOrWhiteSpace(branchName))
            throw new InvalidOperationException("Check out a branch in this workspace before publishing it.");

        await _gitEngine.PushSetUpstreamAsync(worktree.Path, remoteName, branchName, cancellationToken);
    }

    public async Task ForcePushWithLeaseAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var (worktreePath, remoteName) = await RequireWorktreeAndRemoteAsync(worktreeId, cancellationToken);
        await _gitEngine.ForcePushWithLeaseAsync(worktreePath, remoteName, null, cancellationToken);
    }

    public Task PullAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => PullAsync(worktreeId, default(PullStrategy), cancellationToken);

    public async Task PullAsync(Guid worktreeId, PullStrategy strategy, CancellationToken cancellationToken = default)
    {
        var (worktreePath, remoteName) = await RequireWorktreeAndRemoteAsync(worktreeId, cancellationToken);
        await _gitEngine.PullAsync(worktreePath, remoteName, null, strategy, cancellationToken);

        // HEAD is read after the pull so the stored worktree records the commit it now points to;
        // a null SHA leaves the record untouched.
        var newSha = await _gitEngine.GetHeadShaAsync(worktreePath, cancellationToken);
        if (newSha is not null)
        {
            // FindAsync returns a tracked entity, so the change made by RecordHeadAdvanced is
            // saved; if the row is gone, the pull still stands and nothing is written.
            var wt = await _db.Worktrees.FindAsync([worktreeId], cancellationToken);
            if (wt is not null)
            {
                wt.RecordHeadAdvanced(new Sha(newSha), DateTime.UtcNow);
                await _db.SaveChangesAsync(cancellationToken);
            }
        }
    }

    public async Task FetchAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var repo = await _db.Repositories.FindAsync([repositoryId], cancellationToken)
            ?? throw new InvalidOperationException($"Repository {repositoryId} not found.");

        // Runs in the repository's canonical path rather than a worktree; remoteName may be null
        // when no remotes are stored.
        var remoteName = GetFirstRemoteName(repo.RemotesJson);
        await _gitEngine.FetchAsync(repo.CanonicalPath, remoteName, cancellationToken);
    }

    public async Task FetchFromWorktreeAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var (worktreePath, remoteName) = await RequireWorktreeAndRemoteAsync(worktreeId, cancellationToken);
        await _gitEngine.FetchAsync(worktreePath, remoteName, cancellationToken);
    }

    public async Task<AheadBehind?> GetAheadBehindAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var worktreePath = await RequireWorktreePathAsync(worktreeId, cancellationToken);
        return await _gitEngine.GetAheadBehindAsync(worktreePath, cancellationToken);
    }

    public async Task<BranchSyncState> GetBranchSyncStateAsync(
        Guid repositoryId, string branchName, CancellationToken cancellationToken = default)
    {
        // A blank branch yields an Unknown state instead of an exception, and a null name becomes
        // an empty string so Unknown always receives a non-null name.
        if (string.IsNullOrWhiteSpace(branchName))
            return BranchSyncState.Unknown(branchName ?? string.Empty);

        var repo = await _context.ResolveRepoAsync(repositoryId, cancellationToken);
        var upstream = await ResolveUpstreamAsync(repo, branchName, cancellationToken);
        if (upstream is null) return BranchSyncState.Unknown(branchName);

        var ab = await _gitEngine.GetAheadBehindBetweenAsync(
            repo.CanonicalPath, upstream.TrackingRef, branchName, cancellationToken);
        // When the engine cannot produce counts (null), the result degrades to Unknown rather than
        // throwing.
        return ab is null
            ? BranchSyncState.Unknown(branchName)
            : new BranchSyncState(branchName, upstream.TrackingRef, ab.Ahead, ab.Behind, true);
    }

    /// <summary>
    /// Takes no cancellation token and passes CancellationToken.None throughout, so once started it
    /// runs to completion.
    /// </summary>
    public async Task<BranchSyncState> FastForwardBranchAsync(Guid repositoryId, string branchName)
    {
        if (string.IsNullOrWhiteSpace(branchName))
            throw new InvalidOperationException("No branch to update.");

        var repo = await _context.ResolveRepoAsync(repositoryId, CancellationToken.None);
        var upstream = await ResolveUpstreamAsync(repo, branchName, CancellationToken.None)
                       ?? throw new InvalidOperationException(
                           $"'{branchName}' has no upstream branch to update from.");

        var worktrees = await _gitEngine.ListWorktreesAsync(repo.CanonicalPath);
        // Only a non-bare, attached, non-prunable worktree whose branch matches exactly (ordinal
        // comparison) counts as a checkout of this branch.
        var checkout = worktrees.FirstOrDefault(w =>
            !w.IsBare && !w.IsDetached && !w.IsPrunable &&
            string.Equals(w.BranchName, branchName, StringComparison.Ordinal));

        if (checkout is not null)
        {
            // A checked-out branch is updated by a fast-forward-only pull in its worktree so the
            // files move with the ref, instead of merging or rebasing.
            await _gitEngine.PullAsync(
                checkout.Path, upstream.RemoteName, upstream.RemoteBranch,
                PullStrategy.FastForwardOnly);
            await RecordHeadAdvancedAsync(checkout.Path);
        }
        else
        {
            // Without a checkout, the local ref is updated through a refspec; for example,
            // RemoteBranch "main" and branchName "feature" give "main:feature", and with no
            // leading '+' git rejects a non-fast-forward update.
            await _gitEngine.FetchRefAsync(repo.CanonicalPath, upstream.RemoteName,
                upstream.RemoteBranch + ":" + branchName);
        }

        // Recomputes the state so the caller sees the counts after the update.
        return await GetBranchSyncStateAsync(repositoryId, branchName);
    }

    private async Task<BranchUpstream?> ResolveUpstreamAsync(
        Repository repo, string branchName, CancellationToken cancellationToken)
    {
        var configured = await _gitEngine.GetBranchUpstreamAsync(repo.CanonicalPath, branchName, cancellationToken);
        // The configured upstream is accepted only if its remote-tracking ref resolves locally;
        // for example, a TrackingRef of "origin/main" requires refs/remotes/origin/main.
        if (configured is not null
            && await _gitEngine.ResolveRefShaAsync(
                repo.CanonicalPath, "refs/remotes/" + configured.TrackingRef, cancellationToken) is not null)
        {
            return configured;
        }

        var remoteName = GetFirstRemoteName(repo.RemotesJson);
        if (string.IsNullOrWhiteSpace(remoteName)) return null;

        // The fallback assumes a branch of the same name on the first stored remote; if that ref
        // is missing too, null means no usable upstream.
        var fallback = new BranchUpstream(remoteName, branchName);
        return await _gitEngine.ResolveRefShaAsync(
            repo.CanonicalPath, "refs/remotes/" + fallback.TrackingRef, cancellationToken) is not null
            ? fallback
            : null;
    }

    private async Task RecordHeadAdvancedAsync(string worktreePath)
    {
        var newSha = await _gitEngine.GetHeadShaAsync(worktreePath);
        if (string.IsNullOrEmpty(newSha)) return;

        // Matches the worktree by its exact stored path string, so a path spelled differently
        // finds no row and nothing is recorded.
        var worktree = await _db.Worktrees.FirstOrDefaultAsync(w => w.Path == worktreePath);
        if (worktree is null) return;

        worktree.RecordHeadAdvanced(new Sha(newSha), DateTime.UtcNow);
        await _db.SaveChangesAsync();
    }

    public async Task<bool> IsHeadOnRemoteAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var worktreePath = await RequireWorktreePathAsync(worktreeId, cancellationToken);
        var sha = await _gitEngine.GetHeadShaAsync(worktreePath, cancellationToken);
        // A null or empty HEAD SHA is reported as not on the remote without asking the engine.
        if (string.IsNullOrEmpty(sha)) return false;
        return await _gitEngine.IsCommitOnRemoteAsync(worktreePath, sha, cancellationToken);
    }

    public async Task<bool> IsCommitOnRemoteAsync(Guid worktreeId, string sha, CancellationToken cancellationToken = default)
    {
        // A blank SHA returns false before any lookup, so an unknown worktree id goes unreported
        // in that case.
        if (string.IsNullOrWhiteSpace(sha)) return false;
        var worktreePath = await RequireWorktreePathAsync(worktreeId, cancellationToken);
        return await _gitEngine.IsCommitOnRemoteAsync(worktreePath, sha, cancellationToken);
    }

    /// <summary>
    /// Throws only when the worktree row is missing, not when the repository has no remotes;
    /// callers then receive a null remoteName.
    /// </summary>
    private async Task<(string worktreePath, string? remoteName)> RequireWorktreeAndRemoteAsync(
        Guid worktreeId, CancellationToken cancellationToken)
    {
        var worktree = await _db.Worktrees
            .Where(w => w.Id == worktreeId)
            .Select(w => new { w.Path, w.Repository.RemotesJson })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new InvalidOperationException("Workspace not found. Refresh and try again.");
        return (worktree.Path, GetFirstRemoteName(worktree.RemotesJson));
    }

    /// <summary>
    /// Treats the first entry returned by RemotesJsonHelper.Deserialize as the default remote; an
    /// empty list gives null.
    /// </summary>
    private static string? GetFirstRemoteName(string remotesJson)
        => RemotesJsonHelper.Deserialize(remotesJson).FirstOrDefault()?.Name;

    private Task<string> RequireWorktreePathAsync(Guid worktreeId, CancellationToken cancellationToken)
        => _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
}
