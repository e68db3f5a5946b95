using Zensavex.Application.Dto;
using Zensavex.Domain.Interfaces.Git;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// The policy for validating and deleting a worktree folder on disk.
/// <see cref="IsOwnedPath"/> may vouch for a folder that has neither a <c>.git</c> marker file nor
/// the shape of a workspace slot; <see cref="PruneWholeRepository"/> chooses a repository-wide
/// <c>git worktree prune</c> over forgetting only the one worktree entry.
/// </summary>
internal sealed record WorktreeRemovalPolicy(Func<string, bool>? IsOwnedPath, bool PruneWholeRepository)
{
    internal static readonly WorktreeRemovalPolicy Default =
        new(IsOwnedPath: null, PruneWholeRepository: true);
}

/// <summary>
/// Removes a worktree folder that is no longer registered: a stale entry, or one whose folder
/// was already deleted by hand.
///
/// The flow is git-first — `git worktree remove`, then `git worktree remove --force` — and only
/// then falls back to deleting the folder directly, which it refuses for anything that is not a
/// folder containing a `.git` *file* (a linked worktree), a workspace slot, or a path the policy
/// vouches for. An already-missing folder just gets its stale entry forgotten.
/// </summary>
internal static class WorktreeRemoval
{
    /// <summary>
    /// 250 ms → 500 ms → 1 s → 2 s → 4 s: about 7.75 s over five retries.
    /// </summary>
    internal static readonly IReadOnlyList<TimeSpan> DefaultRetryDelays =
        Array.AsReadOnly(new[]
        {
            TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4),
        });

    internal static Task<WorktreeDeleteResult> RemoveFromDiskAsync(
        IGitWorktrees gitEngine,
        ILogger logger,
        string repoPath,
        string worktreePath,
        string repositoriesRoot,
        CancellationToken cancellationToken)
        => RemoveFromDiskAsync(gitEngine, logger, repoPath, worktreePath, repositoriesRoot, WorktreeRemovalPolicy.Default, cancellationToken);

    internal static async Task<WorktreeDeleteResult> RemoveFromDiskAsync(
        IGitWorktrees gitEngine,
        ILogger logger,
        string repoPath,
        string worktreePath,
        string repositoriesRoot,
        WorktreeRemovalPolicy policy,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(policy);

        // A folder already gone counts as removed once git's stale record is cleaned up.
        if (!Directory.Exists(worktreePath))
        {
            logger.LogWarning(
                "Worktree path {Path} already missing; pruning stale metadata", worktreePath);
            await ForgetAsync(
                gitEngine, logger, repoPath, worktreePath, policy, cancellationToken);
            return new WorktreeDeleteResult(WorktreeDeleteOutcome.Removed);
        }

        try
        {
            await gitEngine.RemoveWorktreeAsync(repoPath, worktreePath, force: false, cancellationToken);
            return new WorktreeDeleteResult(WorktreeDeleteOutcome.Removed);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            var gitError = ex.Message;
            // A remove that failed because of cancellation stops here rather than escalating to
            // force.
            cancellationToken.ThrowIfCancellationRequested();

            logger.LogWarning(
                "git worktree remove refused {Path} ({Error}); retrying with force", worktreePath, gitError);
            try
            {
                await gitEngine.RemoveWorktreeAsync(repoPath, worktreePath, force: true, cancellationToken);
                return new WorktreeDeleteResult(WorktreeDeleteOutcome.ForceRemoved, gitError);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception forceEx)
            {
                gitError = forceEx.Message;
                cancellationToken.ThrowIfCancellationRequested();

                // The forced removal failed but the folder is gone anyway: only the stale git
                // entry is left to forget.
                if (!Directory.Exists(worktreePath))
                {
                    await ForgetAsync(
                        gitEngine, logger, repoPath, worktreePath, policy, cancellationToken);
                    return new WorktreeDeleteResult(WorktreeDeleteOutcome.ForceRemoved, gitError);
                }

                logger.LogWarning(
                    "git worktree remove --force failed for {Path} ({Error}); deleting the folder directly",
                    worktreePath, gitError);
                // The direct delete runs its own safety checks and may refuse; git's records are
                // still cleaned up either way.
                var (deleted, fsError) = await TryDeleteWorktreeDirectoryAsync(
                    repoPath, worktreePath, repositoriesRoot, policy, cancellationToken);
                // Unlock comes before forgetting so a locked entry does not block its removal.
                await BestEffortUnlockAsync(gitEngine, repoPath, worktreePath, cancellationToken);
                await ForgetAsync(
                    gitEngine, logger, repoPath, worktreePath, policy, cancellationToken);
                if (deleted)
                    return new WorktreeDeleteResult(WorktreeDeleteOutcome.DeletedManually, gitError);

                logger.LogError(
                    "Could not remove worktree folder {Path}. git: {GitError}; fs: {FsError}.",
                    worktreePath, gitError, fsError);
                return new WorktreeDeleteResult(
                    WorktreeDeleteOutcome.FolderRemains, $"{gitError} / {fsError}");
            }
        }
    }

    /// <summary>
    /// The filesystem half of <see cref="RemoveFromDiskAsync"/>'s failure path. Refuses a relative
    /// path, a filesystem root, a folder at or above the repository, and a folder with a `.git`
    /// directory (a repository, not a linked worktree). Without a `.git` file the folder must be an
    /// owned workspace slot or vouched for by the policy. A reparse point is removed as the link it
    /// is instead of deleting its target.
    /// </summary>
    private static async Task<(bool Deleted, string? Error)> TryDeleteWorktreeDirectoryAsync(
        string repoPath,
        string worktreePath,
        string repositoriesRoot,
        WorktreeRemovalPolicy policy,
        CancellationToken cancellationToken)
    {
        string worktreeFull;
        try
        {
            if (!Path.IsPathRooted(worktreePath))
                return (false, "worktree path is not absolute");

            worktreeFull = Path.GetFullPath(worktreePath);
            // A root such as "C:\" or "/" is never deleted.
            if (string.Equals(
                    Path.GetPathRoot(worktreeFull), worktreeFull, StringComparison.Ordinal))
            {
                return (false, "worktree path is a filesystem root");
            }

            var repoFull = Path.GetFullPath(repoPath);
            // The trailing separator stops a sibling like "/work/app2" from matching a worktree at
            // "/work/app".
            var worktreeWithSeparator = worktreeFull.EndsWith(Path.DirectorySeparatorChar)
                ? worktreeFull
                : worktreeFull + Path.DirectorySeparatorChar;
            if (string.Equals(repoFull, worktreeFull, StringComparison.OrdinalIgnoreCase)
                || repoFull.StartsWith(worktreeWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                return (false, "repository path is at or under the worktree path");
            }

            // A *linked* worktree's `.git` is a file; a repository is a folder. This alone
            // prevents deleting the repository.
            var gitMarker = Path.Combine(worktreeFull, ".git");
            if (Directory.Exists(gitMarker))
                return (false, "a repository (.git directory), not a linked worktree");
            // Without a .git file, deletion needs either a verified workspace slot or the policy's
            // own approval; a null IsOwnedPath counts as no approval.
            if (!File.Exists(gitMarker) && !WorkspaceSlots.IsOwnedSlot(repositoriesRoot, worktreeFull)
                && policy.IsOwnedPath?.Invoke(worktreeFull) != true)
            {
                return (false, "no .git worktree marker file");
            }

            // Remove a reparse point as the link it is instead of deleting its target.
            var info = new DirectoryInfo(worktreeFull);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                // Non-recursive delete removes just the link, leaving the folder it points at
                // untouched.
                Directory.Delete(worktreeFull, recursive: false);
                return (true, null);
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }

        return await DeleteFolderAsync(worktreeFull, cancellationToken);
    }

    /// <summary>
    /// The physical folder teardown: one recursive delete, retried on IO and access errors after
    /// each of the given delays, clearing <c>ReadOnly</c> inside the tree from the second attempt on.
    /// Success is "the folder no longer exists", whatever the loop’s final exception.
    /// </summary>
    internal static async Task<(bool Deleted, string? Error)> DeleteFolderAsync(
        string fullPath,
        CancellationToken cancellationToken,
        IReadOnlyList<TimeSpan>? retryDelays = null)
    {
        var delays = retryDelays ?? DefaultRetryDelays;
        for (var attempt = 0; ; attempt++)
        {
            // The first attempt skips the attribute pass; read-only entries are only cleared once
            // a plain delete has failed.
            var clearReadOnly = attempt > 0;
            try
            {
                await Task.Run(() =>
                {
                    if (clearReadOnly) ClearReadOnly(fullPath);
                    Directory.Delete(fullPath, recursive: true);
                });
                return (true, null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A delete that threw but left nothing behind still counts as success.
                if (!Directory.Exists(fullPath)) return (true, null);
                // With five delays there are six attempts in total; the last failure's message is
                // returned.
                if (attempt >= delays.Count) return (false, ex.Message);
                // Cancellation during a wait surfaces as an exception rather than a failed result.
                await Task.Delay(delays[attempt], cancellationToken);
            }
        }
    }

    /// <summary>
    /// Clears <c>ReadOnly</c> from every entry under <paramref name="root"/>, never crossing
    /// reparse points — clearing through a junction could strip attributes from outside the
    /// repository. Errors are swallowed: this is cleanup for the one delete that follows it.
    /// </summary>
    private static void ClearReadOnly(string root)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            // Keep enumeration inside the tree and unable to follow a post-validation reparse swap.
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        try
        {
            foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos("*", options))
            {
                try
                {
                    if ((entry.Attributes & FileAttributes.ReadOnly) != 0)
                    {
                        // Assignment would wipe the Directory attribute on folders.
                        entry.Attributes &= ~FileAttributes.ReadOnly;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    // Teardown only: a failed unlock is ignored, a cancellation is not.
    private static async Task BestEffortUnlockAsync(
        IGitWorktrees gitEngine, string repoPath, string worktreePath, CancellationToken cancellationToken)
    {
        try
        {
            await gitEngine.UnlockWorktreeAsync(repoPath, worktreePath, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // A healthy worktree has no lock to release.
        }
    }

    /// <summary>
    /// Post-removal git bookkeeping: a repository-wide prune, or forgetting only this worktree's
    /// entry, as the policy asks.
    /// </summary>
    private static Task ForgetAsync(
        IGitWorktrees gitEngine,
        ILogger logger,
        string repoPath,
        string worktreePath,
        WorktreeRemovalPolicy policy,
        CancellationToken cancellationToken)
        => policy.PruneWholeRepository
            ? BestEffortPruneAsync(gitEngine, logger, repoPath, cancellationToken)
            : BestEffortForgetEntryAsync(
                gitEngine, logger, repoPath, worktreePath, cancellationToken);

    /// <summary>
    /// Forgets the git entry of one worktree, but only once its folder is proven absent.
    /// </summary>
    private static async Task BestEffortForgetEntryAsync(
        IGitWorktrees gitEngine,
        ILogger logger,
        string repoPath,
        string worktreePath,
        CancellationToken cancellationToken)
    {
        // Only a folder proven absent loses its entry; an unknown or present state keeps it, so a
        // live worktree is never forgotten.
        if (Zensavex.Application.Services.FolderSessions.FolderSessionLayout.Probe(worktreePath)
            != Zensavex.Application.Services.FolderSessions.FolderPathExistence.Absent)
        {
            logger.LogDebug(
                "Worktree folder {Path} is not proven gone; its git entry is kept", worktreePath);
            return;
        }

        try
        {
            // Forcing drops the entry even though the folder is gone; an entry that is already
            // missing just throws and is logged.
            await gitEngine.RemoveWorktreeAsync(repoPath, worktreePath, force: true, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "No worktree entry left for {Path}", worktreePath);
        }
    }

    internal static async Task BestEffortPruneAsync(
        IGitWorktrees gitEngine, ILogger logger, string repoPath, CancellationToken cancellationToken)
    {
        try
        {
            await gitEngine.PruneWorktreesAsync(repoPath, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "git worktree prune failed after worktree removal");
        }
    }
}
