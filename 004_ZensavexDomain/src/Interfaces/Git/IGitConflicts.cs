/*
 * Contract for finishing or abandoning an in-progress merge, rebase, cherry-pick or revert in a
 * worktree, and for resolving its conflicted files. The per-file methods list the conflicted
 * files, read one conflict stage or the working file, write resolved content and mark paths
 * resolved. The continue and abort pairs move the operation on or drop it. GetMergeStateAsync
 * returns a MergeState for the worktree.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces.Git;

public interface IGitConflicts
{
    Task ContinueMergeAsync(string worktreePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Merge, rebase, cherry-pick and revert each have their own continue and abort pair; only
    /// rebase also has a skip.
    /// </summary>
    Task AbortMergeAsync(string worktreePath, CancellationToken cancellationToken = default);
    /// <summary>Also covers the interactive-rebase pause (<c>git rebase --continue</c>).</summary>
    Task RebaseContinueAsync(string worktreePath, CancellationToken cancellationToken = default);
    Task RebaseAbortAsync(string worktreePath, CancellationToken cancellationToken = default);
    Task RebaseSkipAsync(string worktreePath, CancellationToken cancellationToken = default);
    /// <summary><c>--continue</c> for an in-place cherry-pick.</summary>
    Task CherryPickContinueAsync(string worktreePath, CancellationToken cancellationToken = default);
    Task CherryPickAbortAsync(string worktreePath, CancellationToken cancellationToken = default);
    Task RevertContinueAsync(string worktreePath, CancellationToken cancellationToken = default);
    Task RevertAbortAsync(string worktreePath, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ConflictedFile>> GetConflictedFilesAsync(string worktreePath, CancellationToken cancellationToken = default);
    /// <summary>One conflict stage's blob content (<c>git show :N:path</c>).</summary>
    Task<string?> GetConflictStageAsync(string worktreePath, string relativePath, ConflictStage stage, CancellationToken cancellationToken = default);
    /// <summary>The working-tree file (markers included).</summary>
    Task<string?> ReadConflictWorkingFileAsync(string worktreePath, string relativePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Writes the content for one relative path. Marking it resolved is a separate call,
    /// MarkResolvedAsync, which takes a list of paths.
    /// </summary>
    Task WriteResolvedConflictAsync(string worktreePath, string relativePath, string content, CancellationToken cancellationToken = default);
    Task MarkResolvedAsync(string worktreePath, IReadOnlyList<string> relativePaths, CancellationToken cancellationToken = default);
    Task<MergeState> GetMergeStateAsync(string worktreePath, CancellationToken cancellationToken = default);
}
